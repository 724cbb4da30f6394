/*
 * Runs a console walkthrough that drives a SIP stack server listening on the local loopback
 * address over one TCP socket. Main creates a VoIPSDKTest and calls Test, which waits for a key
 * before each of Start, Configure, Call, Hangup and Stop. Each API wrapper builds a request line
 * through APIRequest and queues it with TCPSend. Replies and notifications arrive asynchronously
 * in TCPReceiveCallback, which splits the byte stream at CRLF and passes each line to
 * ProcessReceived; that method parses the fields and moves the shared state through SetState,
 * which prints each change. The socket, receive buffer, error counter and state are instance
 * fields shared by the main thread and the socket callback threads, so Start must connect before
 * any other request can succeed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace VoIPSDK_Test
{
	/// <summary>
	/// Entry point class; it only creates the test object and runs its interactive sequence once.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// Any exception thrown while creating the test object or running Test is printed here,
			// so the program ends with a message instead of an unhandled exception.
			try
			{
				Console.WriteLine("Simple SIP Client Example");

				Console.WriteLine("Create instance...");
				VoIPSDKTest vs = new VoIPSDKTest();

				vs.Test();
				
				Console.WriteLine("App Finished.");
			}
			catch(Exception ex)
			{
				Console.WriteLine("ERROR: " + ex.ToString());
			}
		}
	}
	
	/// <summary>
	/// Holds the connection, the receive accumulator and the tracked stack state, and exposes one
	/// wrapper per server API function on top of a single request builder.
	/// </summary>
	class VoIPSDKTest
	{
		//Test some API calls
        private string parameters = @"
serveraddress=voip.sipserver.example
username=YOUR_USERNAME
password=YOUR_PASSWORD
loglevel=5
";
		
		/// <summary>
		/// The values are declared in lifecycle order because the code compares them with &lt; and
		/// &gt;=; for example Hangup treats every value from eCallInit upward as "in a call", and
		/// Stop treats every value from eStarted upward as "started".
		/// </summary>
		enum EState
		{
			/// <summary>
			/// eUnknown is the only value with an explicit number; StateToString takes it to mean
			/// "report the current state".
			/// </summary>
			eUnknown=0,
			eNone,
			eStopped,
			eStarted,
			eConfigured,
			eRegistering,
			eRegistered,
			eCallInit,
			eCallRingingIncoming,
			eCallRingingOutgoing,
			eCallConnected,
			eCallFinished
		}
		/// <summary>
		/// Starts below eStarted and only reaches eStarted when a START notification arrives, so
		/// Stop skips API_Stop if that notification was never received.
		/// </summary>
		EState state=EState.eNone;

        /// <summary>
        /// False selects the framed BOFCOMMAND/BOFLINE request format in APIRequest; true selects
        /// the single comma-separated line.
        /// </summary>
        private static bool requestmodesimple = false;

		//TCP subscriber
        int tcpsubserrors = 0;
        /// <summary>
        /// Set by TCPDisconnect before the socket is closed, so the receive or send that then fails
        /// does not start a reconnect.
        /// </summary>
        bool tcpdisconnecting=false;
        /// <summary>
        /// One receive can deliver at most this many bytes, so a long notification may arrive
        /// across several callbacks and is joined in receivedall.
        /// </summary>
        private const int tcprecvbuffsize = 1024;
        byte[] tcprecvbuff = new byte[tcprecvbuffsize];
        /// <summary>
        /// Created unsignaled; TCPConnectCallback sets it whether the connect succeeds or fails,
        /// which is what releases the waiting TCPConnect.
        /// </summary>
        ManualResetEvent tcpconnectDone = new ManualResetEvent(false);
        private Socket tcpclient;
		/// <summary>
		/// Text received but not yet ended by CRLF stays here between callbacks; complete lines are
		/// cut from its front as they are processed.
		/// </summary>
		string receivedall=string.Empty; 	//to join data received in several callbacks
		
		/// <summary>
		/// Each step waits for a key and then sleeps briefly so that the notifications printed by
		/// the socket callback thread appear before the next prompt.
		/// </summary>
		public void Test()
		{
			try
			{
				Log("Test Begin.");
				
				string lline = "\r\n*********";
				string rline = "*********\r\n";
								
				Log(lline + "Press Enter to Start" + rline);
				// ReadKey returns on any key, not only Enter, despite the prompt wording.
				Console.ReadKey();
				//Start sip stack server example
				Start();
				Thread.Sleep(1500);

				Log(lline + "Press Enter to Configure" + rline);
				Console.ReadKey();
				//Configure server example
				Configure(parameters);
				Thread.Sleep(1500);


                Log(lline + "Press Enter to Call" + rline);
                Console.ReadKey();
                // Call sends this target as param2, with "-1" as param1.
                Call("testivr3");
                Thread.Sleep(1500);

                
                Log(lline + "Press Enter to Hangup" + rline);
                Console.ReadKey();
                Hangup();
                Thread.Sleep(1500);
                
                
                //Stop sip stack server example
                Log(lline + "Press Enter to Stop" + rline);
				Console.ReadKey();
                Stop();
				
				Log("Test Finished.");
				// Any exception from a step skips the remaining steps and is reported by the catch
				// below.
				return;
			}
			catch(Exception ex)
			{
				Log("ERROR: " + ex.ToString());
			}
		}
		
		/// <summary>
		/// Passing the message as the argument of "{0}" keeps braces inside it from being read as
		/// format items.
		/// </summary>
		void Log(string msg)
		{
			Console.WriteLine("{0}", msg);
		}

        //API
        // START
        bool Start()
        {
            // TCPConnect blocks until the connect attempt finishes and returns false if the socket
            // did not connect, in which case nothing is sent.
            if (!TCPConnect())
                return false;
            //Wait to be connected
            tcpconnectDone.WaitOne();
            // The state does not change here; it becomes eStarted only when the server's START
            // notification is handled by ProcessReceived.
            APIRequest("API_Start");

            return true;
        }
        /// <summary>
        /// A true result means only that the request was queued; the state moves to eConfigured
        /// only if it was exactly eStarted at that moment.
        /// </summary>
        bool Configure(string parameters)
        {
            if (APIRequest("API_SetParameters", parameters))
            {
                if (state == EState.eStarted)
                    SetState(EState.eConfigured);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Only a state below eRegistering (eUnknown, eNone, eStopped, eStarted or eConfigured) is
        /// raised to eRegistering, so a registered or in-call state is not lowered.
        /// </summary>
        bool Register()
        {
            if (APIRequest("API_Register"))
            {
                if (state < EState.eRegistering)
                    SetState(EState.eRegistering);
                return true;
            }

            return false;
        }
        /// <summary>
        /// In framed mode this sends function=API_Call, param1=-1 and param2 set to the target,
        /// then sets eCallInit as soon as the request is queued, before any server reply.
        /// </summary>
        bool Call(string callto)
        {
            if (APIRequest("API_Call", "-1", callto))
            {
                SetState(EState.eCallInit);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The warning does not stop the request; API_Accept is sent in every state.
        /// </summary>
        bool Accept()
        {
            if (state != EState.eCallRingingIncoming)
            {
                Log("WARNING: no incoming call in progress");
            }

            return APIRequest("API_Accept");
        }
        /// <summary>
        /// eCallFinished is set only if the state is already a call state; SetState ignores the
        /// call when the state is already eCallFinished.
        /// </summary>
        bool Hangup()
        {
            if (APIRequest("API_Hangup"))
            {
                if (state >= EState.eCallInit)
                    SetState(EState.eCallFinished);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The tones go in param2 after the same "-1" first parameter that Call uses.
        /// </summary>
        bool SendDtmf(string dtmf)
        {
            return APIRequest("API_Dtmf", "-1", dtmf);
        }
        /// <summary>
        /// The recipient and message go in param2 and param3 after "-1".
        /// </summary>
        bool SendChat(string to, string message)
        {
            if (APIRequest("API_SendChat", "-1", to, message))
            {
                SetState(EState.eCallInit);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The socket is closed in every case, but API_Stop is sent only once a START notification
        /// has raised the state to eStarted or beyond.
        /// </summary>
        void Stop()
        {
            if (state >= EState.eStarted)
                APIRequest("API_Stop");

            TCPDisconnect();
        }
        
        
        
        //SIP STACK SERVER API COMMUNICATION 
        bool APIRequest(string command, string param1, string param2, string param3, string param4, string param5,string param6)
        {

            // Every path returns false on failure; a true result means only that TCPSend queued
            // the bytes.
            try
            {
                string msgout;

                // The check reads command.Length, so a null command throws and is caught below,
                // which also returns false.
                if (command.Length < 1)
                {
                    Log("WARNING: nothing to send");
                    return false;
                }
                // Before Start has created the socket, tcpclient is null, so this check throws and
                // the catch below turns that into false.
                if (!TCPIsConnected())
                {
                    Log("ERROR: not connected when try to send " + command);
                    return false;
                }
                // A command that already contains BOFCOMMAND and has empty first three parameters
                // is treated as a pre-framed request and sent as is, with only CRLF added.
                if (command.IndexOf("BOFCOMMAND") >= 0 && param1.Length < 1 && param2.Length < 1 && param3.Length < 1)
                {
                    //do not process json server commands if set as so
                    msgout = command + "\r\n"; //must alwasy end wit EOFCOMMAND
                    return TCPSend(msgout);
                }

                // Example: command API_Call with "-1" and "testivr3" gives
                // "API_Call,-1,testivr3,,,," followed by CRLF, because the four empty parameters
                // still add their commas.
                if (requestmodesimple)
                {
                    //Simple request mode
                    msgout = command + "," + param1 + "," + param2 + "," + param3 + "," + param4 + "," + param5 + "," + param6;
                    // CRLF ends a request, so an embedded CRLF would split it into two; replacing
                    // it with the word CRLF keeps the request on one line.
                    if (msgout.IndexOf("\r\n") >= 0)
                    {
                        msgout = msgout.Replace("\r\n", "CRLF");
                    }
                    msgout += "\r\n"; //must alwasy end with CRLF
                    return TCPSend(msgout);
                }


                //Request with JSON result that can come on several lines
                msgout = "BOFCOMMAND";
                // Each field is wrapped as BOFLINE name=value EOFLINE and the whole request sits
                // between BOFCOMMAND and EOFCOMMAND, so values may contain line breaks.
                msgout += "BOFLINE";
                msgout += "function=";
                msgout += command;
                msgout += "EOFLINE";
                // Empty parameters are left out entirely, so a parameter cannot be sent as an
                // empty value; the fields that are sent keep their own numbers, for example param3
                // stays param3 even when param2 is empty.
                if (param1.Length > 0)
                {
                    msgout += "BOFLINE";
                    msgout += "param1=";
                    msgout += param1;
                    msgout += "EOFLINE";
                }
                if (param2.Length > 0)
                {
                    msgout += "BOFLINE";
                    msgout += "param2=";
                    msgout += param2;
                    msgout += "EOFLINE";
                }
                if (param3.Length > 0)
                {
                    msgout += "BOFLINE";
                    msgout += "param3=";
                    msgout += param3;
                    msgout += "EOFLINE";
                }
                if (param4.Length > 0)
                {
                    msgout += "BOFLINE";
                    msgout += "param4=";
                    msgout += param4;
                    msgout += "EOFLINE";
                }
                if (param5.Length > 0)
                {
                    msgout += "BOFLINE";
                    msgout += "param5=";
                    msgout += param5;
                    msgout += "EOFLINE";
                }
                if (param6.Length > 0)
                {
                    msgout += "BOFLINE";
                    msgout += "param6=";
                    msgout += param6;
                    msgout += "EOFLINE";
                }
                msgout += "EOFCOMMAND";
                // The framed request still needs a final CRLF because the line ending is what ends
                // each message on the socket.
                msgout += "\r\n"; //must alwasy end with CRLF
                return TCPSend(msgout);
            }
            catch (Exception ex)
            {
                // Any exception while building or sending the request ends here and is turned into
                // false.
                Console.WriteLine("ERROR on TCP connect " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// This and the shorter overloads below pad the missing parameters with empty strings,
        /// which the framed format then omits.
        /// </summary>
        bool APIRequest(string command, string param1, string param2, string param3, string param4, string param5)
        {
            return APIRequest(command, param1, param2, param3, param4, param5, "");
        }

        bool APIRequest(string command, string param1, string param2, string param3, string param4)
        {
            return APIRequest(command, param1, param2, param3, param4, "", "");
        }

        bool APIRequest(string command, string param1, string param2, string param3)
        {
            return APIRequest(command, param1, param2, param3, "", "", "");
        }

        bool APIRequest(string command, string param1, string param2)
        {
            return APIRequest(command, param1, param2, "", "", "", "");
        }

        bool APIRequest(string command, string param1)
        {
            return APIRequest(command, param1, "", "", "", "", "");
        }

        bool APIRequest(string command)
        {
            return APIRequest(command,"","","","","","");
        }

        //SIP ENGINE SERVER PROCESSING
        void ProcessReceived(string received)
        {
            // Receives one line with its CRLF already removed by TCPReceiveCallback.
            if (received.Length < 1)
                return;

            // Everything from the first ",NEOL" onward is dropped; a line without it is kept whole
            // because the flag is true.
            if (received.IndexOf(",NEOL") >= 0)
                received = StrGetUntill(received, ",NEOL", true); //cut at the end

            // Lines longer than 70 characters are logged as their first 65 characters plus "...";
            // a line of exactly 70 is printed whole.
            if (received.Length > 70)
                Log("\ttcp client read: " + received.Substring(0, 65) + "...");
            else
                Log("\ttcp client read: " + received);


            // With the flag false, a line without "WPNOTIFICATION," becomes empty and is ignored;
            // for one that has it, only the text after the marker is kept.
            received = StrGetAfter(received, "WPNOTIFICATION,", false);
            if (received.Length < 1)
                return;


            // Each notification type must appear at position 0 of the remaining text; a word
            // appearing later in the line does not match.
            if (received.IndexOf("START") == 0)
            {
                // START only raises the state, so a START arriving while registered or in a call
                // does not move it back.
                if (state < EState.eStarted)
                    SetState(EState.eStarted);
            }
            else if (received.IndexOf("STATUS") == 0)
            {
                received = StrGetAfter(received, "STATUS,", false);
                // StrGetUntill with false returns an empty string when no comma is found, so
                // without this added comma the last field, reasoncode, would always be empty.
                received += ","; //add last , to simplify bellow

                // Fields are cut one at a time from the front; for "0,In
                // Call,1001,srv,2,1002,200," this yields level 0, event "In Call", user 1001,
                // server srv, state "2", callto 1002 and reason 200. A non-numeric level becomes
                // -1, and missing trailing fields become empty strings.
                int level = StrToIntDef(StrGetUntill(received, ",", false), -1);
                received = StrGetAfter(received, ",", false);

                string eventtext = StrGetUntill(received, ",", false);
                received = StrGetAfter(received, ",", false);

                string user = StrGetUntill(received, ",", false);
                received = StrGetAfter(received, ",", false);

                string server = StrGetUntill(received, ",", false);
                received = StrGetAfter(received, ",", false);

                string stateString = StrGetUntill(received, ",", false);
                received = StrGetAfter(received, ",", false);

                string callto = StrGetUntill(received, ",", false);
                received = StrGetAfter(received, ",", false);

                string reasoncode = StrGetUntill(received, ",", false);

                // Events containing "Deletable" are dropped before they are displayed.
                if (eventtext.IndexOf("Deletable") >= 0)
                    return;

                // With callto empty the label is just the user; with a different callto it becomes
                // "user/callto", so in the example above it is "1001/1002".
                if (callto.Length < 1)
                    callto = user;
                else if (callto != user)
                    callto = user + "/" + callto;

                DisplayEvent(eventtext);

                // Events with a level above zero are shown but never change the state; levels 0
                // and -1 go on to the matching below.
                if (level > 0)
                {
                    return;
                }

                
                // "Ready" events are only displayed and do not change the state here.
                if (eventtext.IndexOf("Ready") >= 0)
                {
                    //already processed by Call or Start
                    return;
                }

                // Order matters because matching is by substring. "Registering", "Registered" and
                // "Register Failed" must come before "Register". Likewise "Call Finished" and
                // "In Call" must precede the catch-all "Call", which comes after the call tests.
                if (eventtext.IndexOf("STOP") >= 0)
                    SetState(EState.eStopped);
                else if (eventtext.IndexOf("Registering") >= 0)
                    SetState(EState.eRegistering);
                else if (eventtext.IndexOf("Registered") >= 0)
                    SetState(EState.eRegistered);
                else if (eventtext.IndexOf("Register Failed") >= 0)
                    return;
                else if (eventtext.IndexOf("Register") >= 0)
                    SetState(EState.eRegistering);
                else if (eventtext.IndexOf("Accept") >= 0)
                    return;
                else if (eventtext.IndexOf("Starting Call") >= 0)
                    SetState(EState.eCallInit);
                else if (eventtext.IndexOf("CallDisconnect") >= 0)
                    SetState(EState.eCallFinished);
                else if (eventtext.IndexOf("Call Initiated") >= 0)
                    SetState(EState.eCallInit);
                else if (eventtext.IndexOf("Call Finished") >= 0)
                    SetState(EState.eCallFinished);
                else if (eventtext.IndexOf("Calling") >= 0)
                    SetState(EState.eCallInit);
                else if (eventtext.IndexOf("Ringing") >= 0)
                {
                    // A state field of "2" is read as an incoming ring and adds a line naming the
                    // caller; any other value, including an empty one, is taken as outgoing.
                    if (stateString == "2")
                    {
                        SetState(EState.eCallRingingIncoming);
                        DisplayEvent("Incoming call from " + callto + " ...");
                    }
                    else
                    {
                        SetState(EState.eCallRingingOutgoing);
                    }
                }
                else if (eventtext.IndexOf("Incoming") >= 0)
                    SetState(EState.eCallRingingIncoming);
                else if (eventtext.IndexOf("In Call") >= 0 || eventtext.IndexOf("Speaking") >= 0)
                {
                    //Call connected
                    SetState(EState.eCallConnected);
                }
                else if (eventtext.IndexOf("Hangup") >= 0)
                    SetState(EState.eCallFinished);
                else if (eventtext.IndexOf("Call") >= 0)
                    SetState(EState.eCallInit);
                else if (eventtext.IndexOf("Chat") >= 0)
                {
                }
            }
            else if (received.IndexOf("EVENT") == 0)
            {
                // Only the text after "EVENT," is displayed, and a trailing " [ep: " part is
                // removed when present; without it the text is kept whole.
                received = StrGetAfter(received, "EVENT,", false);
                if (received.IndexOf(" [ep: ") >= 0)
                    received = StrGetUntill(received, " [ep: ", true); //cut at the end

                DisplayEvent(received);
            }
            else if (received.IndexOf("CHATREPORT") == 0)
            {
                // CHATREPORT and CHATCOMPOSING must be tested before CHAT, since both also start
                // with "CHAT" and would otherwise be shown as messages.
                return; //silent
            }
            else if (received.IndexOf("CHATCOMPOSING") == 0)
            {
                return; //silent
            }
            else if (received.IndexOf("CHAT") == 0)
            {
                // Only the first comma after the sender is cut, so commas inside the message are
                // kept: "CHAT,0,1001,hi, there" gives sender 1001 and text "hi, there".
                received = StrGetAfter(received, "CHAT,", false);
                int level = StrToIntDef(StrGetUntill(received, ",", false), -1);
                received = StrGetAfter(received, ",", false);
                string sender = StrGetUntill(received, ",", false);
                string text = StrGetAfter(received, ",", true);
                
                DisplayEvent("Message from " + sender + ": " + text);
                Log("IM RECEIVED FROM " + sender + ": " + text);

                //Can respond, using this.SendChat("user", "Response");
            }
        }
        /// <summary>
        /// Prints the text in upper case between blank lines, so events stand out among the send
        /// and read log lines.
        /// </summary>
        void DisplayEvent(string eventtext)
        {
            Log("\r\n" + eventtext.ToUpper() + "\r\n");
        }

        /// <summary>
        /// Returning on an unchanged state keeps repeated notifications, such as two "Registered"
        /// events, from printing the same message twice.
        /// </summary>
        void SetState(EState newstate)
        {
            if (newstate == state)
                return;

            EState oldstate = state;
            state = newstate;

            switch (newstate)
            {
                case EState.eStopped:
                    // The stopped message appears only when leaving eStarted or a later state, not
                    // when stopping from eNone or eUnknown.
                    if (oldstate >= EState.eStarted)
                        DisplayEvent("sip stack stopped.");
                    break;
                case EState.eStarted:
                    DisplayEvent("sip stack started.");
                    break;
                case EState.eConfigured:
                    DisplayEvent("sip stack configured.");
                    break;
                case EState.eRegistering:
                    DisplayEvent("registering...");
                    break;
                case EState.eRegistered:
                    DisplayEvent("registered.");
                    break;
                case EState.eCallInit:
                    DisplayEvent("calling...");
                    break;
                case EState.eCallRingingOutgoing:
                    DisplayEvent("ringing...");
                    break;
                case EState.eCallRingingIncoming:
                    DisplayEvent("incoming call...");
                    break;
                case EState.eCallConnected:
                    DisplayEvent("call connected. speaking.");
                    break;
                case EState.eCallFinished:
                    DisplayEvent("call finished.");
                    break;
            }
            return;
        }

        /// <summary>
        /// Passing eUnknown returns the text for the current state; every other value is described
        /// as given, and values outside the enum also give "Unknown".
        /// </summary>
        string StateToString(EState state_in)
        {
            if (state_in == EState.eUnknown)
                state_in = state;

            switch (state_in)
            {
                case EState.eUnknown:
                    return "Unknown";
                case EState.eNone:
                    return "Not Initialized";
                case EState.eStopped:
                    return "Stopped";
                case EState.eStarted:
                    return "Started";
                case EState.eConfigured:
                    return "Configured";
                case EState.eRegistering:
                    return "Registering...";
                case EState.eRegistered:
                    return "Registered";
                case EState.eCallInit:
                    return "Call In Progress...";
                case EState.eCallRingingIncoming:
                    return "Incoming Call...";
                case EState.eCallRingingOutgoing:
                    return "Ringing...";
                case EState.eCallConnected:
                    return "Call Connected";
                case EState.eCallFinished:
                    return "Call Finished";
                default:
                    return "Unknown";
            }
        }

        //<<TCP client>>//
        //TCP socket client that connects to sip stack server
        // You can write your own TCP socket client, that is no needed to be in C#, can be in any other 
        // language. Just be sure that alwasy leaes data to be readed, to not block the socket. See TCPReceiveCallback 
        // callback where we need to continue receiving data if other notficiation from server should come.
        public bool TCPConnect()
        {
            //Socket server listens on 127.0.0.1 
            try
            {
                // Connects only to the fixed loopback address and port below; there is no other
                // configuration of the endpoint.
                Log("TCP connect to VoIPSDK...");
                IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, 18520);

                //Begin to connect asynchronously
                tcpclient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // The socket is passed as the async state so the callback ends the connect on the
                // same socket object.
                tcpclient.BeginConnect(remoteEP, new AsyncCallback(TCPConnectCallback), tcpclient);
                // This blocks until the connect callback sets the event, which it does whether
                // EndConnect succeeds or throws.
                tcpconnectDone.WaitOne();

                // Connected is true only if EndConnect succeeded in the callback; a failed connect
                // returns false here.
                return tcpclient.Connected;
            }
            catch (Exception ex)
            {
                Log("ERROR: Cannot connect to VoIPSDK " + ex.ToString());
                // Connect errors count toward the same limit as receive and send errors, which the
                // reconnect paths use to decide whether to try again.
                tcpsubserrors++;
            }
            return false;
        }
        private bool TCPIsConnected()
        {
            // Connected reports the result of the socket's last operation, not a live check of the
            // peer.
            return tcpclient.Connected;
        }

        private void TCPDisconnect()
        {
            Log("TCP disconnect from VoIPSDK...");
            // The flag must be set before closing, because closing makes the pending receive
            // finish with an error or zero bytes, which would otherwise trigger a reconnect.
            tcpdisconnecting = true;
            TCPDisconnectInner();
        }

        /// <summary>
        /// Shutdown and Close each have their own empty catch, so a failed Shutdown, for example on
        /// a socket that never connected, still lets Close run.
        /// </summary>
        private void TCPDisconnectInner()
        {
            try
            {
                tcpclient.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }

            try
            {
                tcpclient.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the connect attempt completes; both the success and
        /// failure paths set the event, so TCPConnect never waits forever.
        /// </summary>
        private void TCPConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket client = (Socket)ar.AsyncState;

                // Complete the connection.  
                client.EndConnect(ar);

                Log("TCP connected to " + client.RemoteEndPoint.ToString());

                // Clearing the accumulator drops any partial line from an earlier connection so it
                // is not joined to new data.
                receivedall = string.Empty;
                // The first receive is posted before the waiting thread is released, so
                // notifications that arrive right after connecting are read.
                TCPReceive();

                tcpconnectDone.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR on TCP connect " + ex.ToString());
                tcpconnectDone.Set();
            }
        }

        private void TCPReceive()
        {
        	try
            {
                tcpclient.BeginReceive(tcprecvbuff, 0, tcprecvbuffsize, SocketFlags.None, new AsyncCallback(TCPReceiveCallback), null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR on init TCP read " + ex.ToString());

                // The counter is raised before the comparison, so at most nine reconnects follow
                // consecutive errors; a successful read or send resets it to zero.
                if (++tcpsubserrors < 10)
                {
                    //try to reconnect
                    Console.WriteLine("Try to reconnect (" + tcpsubserrors + ") ...");
                    TCPDisconnectInner();
                    TCPConnect();
                }
            }
		}
        
		/// <summary>
		/// Runs on a thread-pool thread for each completed receive and always posts the next
		/// receive while data keeps arriving.
		/// </summary>
		private void TCPReceiveCallback(IAsyncResult ar)
		{
            try
            {
                // A result of zero bytes means the server closed the connection, which falls
                // through to the reconnect logic below.
                int bytesRead = tcpclient.EndReceive(ar);
                if (bytesRead > 0)
                {
                    // ASCII decoding turns any byte above 127 into '?'.
                    string svdata = Encoding.ASCII.GetString(tcprecvbuff, 0, bytesRead);

                    receivedall += svdata;

                    //There can be several notifications received at same time
                    //Using \r\n is the most simple method to split messages when comunicating with
                    //the sip SDK Server. You can change \r\n with some other json parsing.
                    int len;
                    // At most 1000 lines are handled per read; lines left over stay in receivedall
                    // until the next read arrives.
                    for (int i = 0; i < 1000; i++)//To lock maximum in a socket
                    {
                        if (receivedall.Length < 1)
                            break;

                        len = receivedall.IndexOf("\r\n"); //we must have \r\n at the end of each messaged received
                        if (len >= 0)
                        {
                            //There are one or more messages separated by \r\n
                            string onemsg = StrGetUntill(receivedall, "\r\n", false); //get until first \r\n 

                            ProcessReceived(onemsg);

                            // Example: "A\r\nB\r\nC" processes A and B and leaves "C" to be
                            // completed by a later read.
                            receivedall = StrGetAfter(receivedall, "\r\n", true); //cut until first  \r\n
                        }
                        else
                        {
                            //else - Not all messages received, wait next read callback
                            break;
                        }
                    }


                    //always post a read, to not let the receive window of the socket cloase and block everything.
                    tcpclient.BeginReceive(tcprecvbuff, 0, tcprecvbuffsize, SocketFlags.None,
                        new AsyncCallback(TCPReceiveCallback), null);

                    // Reaching this point counts as success, so the error count starts again from
                    // zero.
                    tcpsubserrors = 0;
                    return;
                }
                else
                {
                    //disconnect
                    Log("TCP Disconnected. ");
                }
            }
			catch(Exception ex)
            {
				Log("ERROR on TCP read " + ex.ToString());
			}

			// Both a zero-byte read and an exception reach here; a reconnect is tried only if the
			// disconnect was not requested.
			if(!tcpdisconnecting)
			{
			    if (++tcpsubserrors < 10)
			    {
			        //try to reconnect
			        Log("Try to reconnect (" + tcpsubserrors + ") ...");
			        TCPDisconnectInner();
			        TCPConnect();
			    }
			}
		}

        private bool TCPSend(string data)
        {
            try
            {
                // Uses the same 65-character truncation for lines over 70 characters as the read
                // log.
                if (data.Length > 70)
                    Log("\ttcp client send: " + data.Substring(0, 65) + "...");
                else
                    Log("\ttcp client send: " + data);

                if (!TCPIsConnected())
                {
                    Log("ERROR TCP not connected on send");
                    return false;
                }

                // Convert the data to byte array.  
                byte[] byteData = Encoding.ASCII.GetBytes(data);

                // The send is only queued; true does not mean the server received the bytes, and
                // failures are seen later in TCPSendCallback.
                tcpclient.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(TCPSendCallback), tcpclient);
                return true;
            }
            catch (Exception ex)
            {
                Log("ERROR on TCP send " + ex.ToString());
                // A synchronous send failure uses the same reconnect rule as the receive path,
                // unless a disconnect was requested.
                if (!tcpdisconnecting)
                {
                    if (++tcpsubserrors < 10)
                    {
                        //try to reconnect
                        Log("Try to reconnect (" + tcpsubserrors + ") ...");
                        TCPDisconnectInner();
                        TCPConnect();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Completes the queued send; success resets the error count, and failure may reconnect
        /// under the same limit as the other paths.
        /// </summary>
        private void TCPSendCallback(IAsyncResult ar)
        {
            try
            {
                tcpclient.EndSend(ar);
                tcpsubserrors = 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR on TCP send " + ex.ToString());
                if (!tcpdisconnecting && ++tcpsubserrors < 10)
                {
                    //try to reconnect
                    Console.WriteLine("Try to reconnect (" + tcpsubserrors + ") ...");
                    TCPDisconnectInner();
                    TCPConnect();
                }
            }
        }
        
        //UTILS STRING
		string StrGetAfter(string msgin, string after, bool retallasdefault)
		{
            // An empty input or empty delimiter returns the input unchanged whatever the flag;
            // otherwise the text after the first match is returned, e.g. "STATUS,0,x" after ","
            // gives "0,x".
            if (msgin.Length < 1 || after.Length < 1)
                return msgin;

            int pos = msgin.IndexOf(after);
			// When the delimiter is missing, the flag chooses between the whole input and an empty
			// string.
			if(pos<0)
            {
                if (retallasdefault) {
					return msgin;
				}
				else {
					return "";
				}
			}
			else {
				return msgin.Substring(pos + after.Length);
			}
		}

		/// <summary>
		/// Returns the text before the first match of the delimiter, e.g. "0,In Call," until ","
		/// gives "0"; empty input or empty delimiter returns the input unchanged.
		/// </summary>
		string StrGetUntill(string msgin, string untill, bool retallasdefault)
		{
            if (msgin.Length < 1 || untill.Length < 1)
                return msgin;

            int pos = msgin.IndexOf(untill);
			// When the delimiter is missing, the flag chooses between the whole input and an empty
			// string.
			if(pos<0)
            {
			    if(retallasdefault) {		
				    return msgin; 
			    }
			    else {		
				    return ""; 
			    }
            }
            else {		
				return msgin.Substring(0, pos); 
			}
		}

        /// <summary>
        /// Returns the parsed value, or the default when TryParse fails, for example "" or "x"
        /// gives def.
        /// </summary>
        int StrToIntDef(string str, int def)
        {
            int ires = 0;
            if (int.TryParse(str, out ires))
            {
                return ires;
            }
            return def;
        }
		
	}

}
