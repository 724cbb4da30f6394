// STAND-IN, not the real SIP stack server: a plain stand-in that plays its part on 127.0.0.1:18520 so
// that the sample can be started and used here. It does no SIP. It reads the sample's API requests and
// answers each with the WPNOTIFICATION lines an engine would send, and sends each line typed on its
// console to the client as a notification (for an incoming call, a chat message or an EVENT).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace SipStackServer
{
	class Program
	{
		static Socket client;
		static object sendlock = new object();
		static string username = string.Empty;
		static string serveraddress = string.Empty;

		static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 18520);
			listener.Start();
			Log("SIP stack server stand-in listening on 127.0.0.1:18520");
			new Thread(ReadConsole) { IsBackground = true }.Start();

			//One client at a time; back to accept when it goes
			while (true)
			{
				client = listener.AcceptSocket();
				Log("Client connected.");
				Serve();
				client.Close();
				Log("Client gone.");
			}
		}

		static void Log(string msg)
		{
			Console.WriteLine("{0}", msg);
		}

		static void ReadConsole()
		{
			string line;
			while ((line = Console.ReadLine()) != null)
				Notify(line);
		}

		static void Serve()
		{
			byte[] buff = new byte[4096];
			string receivedall = string.Empty;
			try
			{
				int bytesRead;
				while ((bytesRead = client.Receive(buff)) > 0)
				{
					receivedall += Encoding.ASCII.GetString(buff, 0, bytesRead);
					while (true)
					{
						// A framed request may hold line breaks in its params: it ends only at EOFCOMMAND and CRLF
						string end = receivedall.StartsWith("BOFCOMMAND", StringComparison.Ordinal) ? "EOFCOMMAND\r\n" : "\r\n";
						int len = receivedall.IndexOf(end, StringComparison.Ordinal);
						if (len < 0)
							break;
						string request = receivedall.Substring(0, len);
						receivedall = receivedall.Substring(len + end.Length);
						if (end == "\r\n")
							Answer(request.Replace("CRLF", "\r\n").Split(','));
						else
							Answer(ParseFramed(request));
					}
				}
			}
			catch (Exception ex)
			{
				Log("ERROR on read " + ex.Message);
			}
		}

		//function and param1..param6 out of BOFLINE...EOFLINE
		static string[] ParseFramed(string request)
		{
			string[] fields = new string[7];
			foreach (string line in request.Split("BOFLINE"))
			{
				int pos = line.IndexOf("EOFLINE", StringComparison.Ordinal);
				int eq = line.IndexOf('=');
				if (pos < 0 || eq < 0 || eq > pos)
					continue;
				string key = line.Substring(0, eq);
				string value = line.Substring(eq + 1, pos - eq - 1);
				if (key == "function")
					fields[0] = value;
				else if (key.StartsWith("param") && int.TryParse(key.Substring(5), out int n) && n >= 1 && n <= 6)
					fields[n] = value;
			}
			return fields;
		}

		static void Answer(string[] request)
		{
			string[] p = new string[7];
			for (int i = 0; i < 7; i++)
				p[i] = i < request.Length && request[i] != null ? request[i] : string.Empty;
			Log("Request: " + p[0] + "(" + string.Join(", ", p, 1, 6).TrimEnd(',', ' ') + ")");

			switch (p[0])
			{
				case "API_Start":
					Reply("START");
					break;
				case "API_SetParameters":
					username = Setting(p[1], "username");
					serveraddress = Setting(p[1], "serveraddress");
					//An engine registers once configured
					goto case "API_Register";
				case "API_Register":
					Reply(Status("-1", "Registering...", username, "", ""));
					Reply(Status("-1", "Registered.", username, "", ""));
					break;
				case "API_Call":
					Reply(Status(p[1], "Ringing", p[2], "1", p[2]));
					Reply(Status(p[1], "In Call", p[2], "1", p[2]));
					break;
				case "API_Accept":
					Reply(Status("-1", "In Call", username, "", ""));
					break;
				case "API_Hangup":
					Reply(Status("-1", "Call Finished", username, "", ""));
					break;
				case "API_Dtmf":
					Reply("EVENT,DTMF sent on line " + p[1] + ": " + p[2]);
					break;
				case "API_SendChat":
					Reply("CHATREPORT," + p[1] + "," + p[2] + ",Sent");
					break;
				case "API_Stop":
					Reply(Status("-1", "STOP", username, "", ""));
					break;
			}
		}

		//STATUS,level,eventtext,user,server,state,callto,reasoncode
		static string Status(string level, string eventtext, string user, string state, string callto)
		{
			return "STATUS," + level + "," + eventtext + "," + user + "," + serveraddress + "," + state + "," + callto + ",";
		}

		static string Setting(string block, string name)
		{
			foreach (string line in block.Split('\n'))
			{
				if (line.StartsWith(name + "=", StringComparison.Ordinal))
					return line.Substring(name.Length + 1).Trim();
			}
			return string.Empty;
		}

		//What an engine reports after the far side acts comes after a short pause,
		//so the sample's own state change for its request comes first
		static void Reply(string notification)
		{
			Thread.Sleep(300);
			Notify(notification);
		}

		static void Notify(string notification)
		{
			lock (sendlock)
			{
				try
				{
					client.Send(Encoding.ASCII.GetBytes("WPNOTIFICATION," + notification + "\r\n"));
					Log("Sent: " + notification);
				}
				catch (Exception ex)
				{
					Log("ERROR: no client to send to (" + ex.Message + ")");
				}
			}
		}
	}
}
