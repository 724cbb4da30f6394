/*
 * Hosts one instance of the sample's VoIPSDKTest class, created and called through reflection, and
 * plays the server end of its TCP link on loopback port 18520. The constructor sends Console
 * output into a synchronized buffer, so WaitFor and Count can poll what the sample printed from
 * any thread. The server socket is taken late: the first ReadRequest accepts it, and Send,
 * ReadClosed and CloseConnection need it to be taken already. Dispose disconnects the sample,
 * closes both sockets and gives the Console back so the next test can use the port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// The tests share port 18520 and the Console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleCSharpSample.Tests
{
    // One sample instance, driven by reflection as Test() drives it, with a TcpListener on
    // 127.0.0.1:18520 playing the SIP stack server and the sample's Console output captured.
    sealed class SampleHarness : IDisposable
    {
        /// <summary>
        /// The true argument makes GetType throw when the type cannot be found instead of returning
        /// null.
        /// </summary>
        static readonly Type sampletype = Assembly.Load("SimpleCSharpSample").GetType("VoIPSDK_Test.VoIPSDKTest", true);

        /// <summary>
        /// The true flag allows a non-public parameterless constructor.
        /// </summary>
        readonly object sample = Activator.CreateInstance(sampletype, true);
        /// <summary>
        /// Kept before SetOut replaces it, so Dispose can put it back.
        /// </summary>
        readonly TextWriter consoleout = Console.Out;
        readonly StringWriter captured = new StringWriter();
        readonly TextWriter synced;
        readonly TcpListener listener;
        Socket server;

        public SampleHarness(bool listen = true)
        {
            // The wrapper's methods lock on the wrapper itself, which is why Output locks on
            // synced to read a buffer the sample is writing.
            synced = TextWriter.Synchronized(captured);
            Console.SetOut(synced);
            // With listen false nothing listens, so the sample's connect fails.
            if (listen)
            {
                listener = new TcpListener(IPAddress.Loopback, 18520);
                listener.Start();
            }
        }

        public object Invoke(string method, params object[] args)
        {
            return sampletype.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(sample, args);
        }

        public object Field(string name)
        {
            return sampletype.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sample);
        }

        public string State => Field("state").ToString();

        public string Output
        {
            get { lock (synced) return captured.ToString(); }
        }

        // Takes the sample's next connection; the one before it is closed.
        public void Accept()
        {
            server?.Close();
            // Waits up to 5,000,000 microseconds, that is five seconds, for a pending connection.
            Assert.True(listener.Server.Poll(5000000, SelectMode.SelectRead), "the sample did not connect");
            server = listener.AcceptSocket();
            // 5000 ms, so a request that never comes throws instead of hanging the test.
            server.ReceiveTimeout = 5000;
        }

        // Reads one framed request, exactly as the sample sent it.
        public string ReadRequest()
        {
            if (server == null)
                Accept();
            string got = string.Empty;
            byte[] buff = new byte[4096];
            // Keeps reading because a request can come in pieces; bytes past it that arrive in the
            // same read are returned with it, not kept.
            while (!got.EndsWith("EOFCOMMAND\r\n"))
            {
                int n = server.Receive(buff);
                Assert.True(n > 0, "connection closed after: " + got);
                got += Encoding.ASCII.GetString(buff, 0, n);
            }
            return got;
        }

        // True when the sample closed the connection before sending anything more.
        public bool ReadClosed()
        {
            return server.Receive(new byte[4096]) == 0;
        }

        public void Send(string data)
        {
            server.Send(Encoding.ASCII.GetBytes(data));
        }

        public void CloseConnection()
        {
            server.Close();
        }

        public void WaitFor(string text, int count = 1)
        {
            // Up to 250 polls 20 ms apart, about five seconds in all.
            for (int i = 0; i < 250 && Count(text) < count; i++)
                Thread.Sleep(20);
            Assert.True(Count(text) >= count, "not shown " + count + " time(s): " + text + "\n" + Output);
        }

        public int Count(string text)
        {
            string output = Output;
            int n = 0;
            // Searching again from pos + 1 counts matches that overlap: "aa" in "aaa" counts 2.
            for (int pos = output.IndexOf(text, StringComparison.Ordinal); pos >= 0; pos = output.IndexOf(text, pos + 1, StringComparison.Ordinal))
                n++;
            return n;
        }

        /// <summary>
        /// Framed("API_Dtmf", "-1", "12#") gives
        /// BOFCOMMANDBOFLINEfunction=API_DtmfEOFLINEBOFLINEparam1=-1EOFLINEBOFLINEparam2=12#EOFLINEEOFCOMMAND
        /// plus CRLF.
        /// </summary>
        public static string Framed(string function, params string[] args)
        {
            string msg = "BOFCOMMANDBOFLINEfunction=" + function + "EOFLINE";
            for (int i = 0; i < args.Length; i++)
                msg += "BOFLINEparam" + (i + 1) + "=" + args[i] + "EOFLINE";
            return msg + "EOFCOMMAND\r\n";
        }

        public void Dispose()
        {
            try
            {
                // Errors are swallowed so the sockets still close and the Console is still
                // restored.
                Invoke("TCPDisconnect");
            }
            catch (Exception)
            {
            }
            server?.Close();
            listener?.Stop();
            Console.SetOut(consoleout);
        }
    }
}
