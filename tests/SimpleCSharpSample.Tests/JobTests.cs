/*
 * Drives the sample through SampleHarness and checks, for each API wrapper, the exact framed
 * request it writes to the socket, the text it prints and the state it ends in. Each test builds
 * its own harness in a using block, so the listener on the port and the captured Console are
 * released before the next test starts. Started() is the common opening: it calls Start, takes the
 * API_Start request and answers with a START notification, so a test begins in eStarted.
 * Notifications go in as raw WPNOTIFICATION lines ending in CRLF, and the tests wait on the
 * upper-cased text the sample prints for them.
 */
using System.Threading.Tasks;
using Xunit;

namespace SimpleCSharpSample.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The request must be read before START is sent, because ReadRequest is what accepts the
        /// sample's connection; without it Send would have no socket.
        /// </summary>
        static SampleHarness Started()
        {
            SampleHarness h = new SampleHarness();
            Assert.True((bool)h.Invoke("Start"));
            h.ReadRequest();
            h.Send("WPNOTIFICATION,START\r\n");
            h.WaitFor("SIP STACK STARTED.");
            return h;
        }

        [Fact]
        public void Start_connects_sends_API_Start_and_shows_started()
        {
            using (SampleHarness h = new SampleHarness())
            {
                Assert.True((bool)h.Invoke("Start"));
                // A request with no parameters is only the function line between BOFCOMMAND and
                // EOFCOMMAND, followed by CRLF.
                Assert.Equal("BOFCOMMANDBOFLINEfunction=API_StartEOFLINEEOFCOMMAND\r\n", h.ReadRequest());
                h.Send("WPNOTIFICATION,START\r\n");
                h.WaitFor("SIP STACK STARTED.");
                Assert.Equal("eStarted", h.State);
            }
        }

        [Fact]
        public async Task Start_without_server_returns_false_and_reports_the_error()
        {
            using (SampleHarness h = new SampleHarness(listen: false))
            {
                // Runs on another task so that a connect that hangs fails the test after five
                // seconds instead of blocking it; WhenAny returning the start task itself shows it
                // finished first.
                Task<object> start = Task.Run(() => h.Invoke("Start"));
                Assert.Same(start, await Task.WhenAny(start, Task.Delay(5000)));
                Assert.False((bool)await start);
                h.WaitFor("ERROR on TCP connect");
            }
        }

        [Fact]
        public void Configure_sends_parameters_and_is_configured_only_once_started()
        {
            using (SampleHarness h = new SampleHarness())
            {
                // Reuses the sample's own parameters field, so the expected framed text matches
                // whatever it holds.
                string parameters = (string)h.Field("parameters");
                h.Invoke("Start");
                h.ReadRequest();
                // Before START arrives the sample still sends API_SetParameters and returns true,
                // but stays in eNone; CONFIGURED is expected only once the stack has reported
                // started.
                Assert.True((bool)h.Invoke("Configure", parameters));
                Assert.Equal(SampleHarness.Framed("API_SetParameters", parameters), h.ReadRequest());
                Assert.Equal("eNone", h.State);

                h.Send("WPNOTIFICATION,START\r\n");
                h.WaitFor("SIP STACK STARTED.");
                h.Invoke("Configure", parameters);
                h.ReadRequest();
                h.WaitFor("SIP STACK CONFIGURED.");
                // Both notifications go out in one send, so the sample has to split them at their
                // CRLF endings.
                h.Send("WPNOTIFICATION,STATUS,-1,Registering...,me,srv,,,\r\nWPNOTIFICATION,STATUS,-1,Registered.,me,srv,,,\r\n");
                h.WaitFor("\r\nREGISTERED.\r\n", 2);
                Assert.Equal("eRegistered", h.State);
            }
        }

        [Fact]
        public void Call_sends_API_Call_and_follows_ringing()
        {
            using (SampleHarness h = Started())
            {
                Assert.True((bool)h.Invoke("Call", "testivr3"));
                // The call is framed with param1 -1 and param2 the callee. CALLING... is printed
                // before any notification arrives, and Ringing with state 1 then gives
                // eCallRingingOutgoing.
                Assert.Equal("BOFCOMMANDBOFLINEfunction=API_CallEOFLINEBOFLINEparam1=-1EOFLINEBOFLINEparam2=testivr3EOFLINEEOFCOMMAND\r\n", h.ReadRequest());
                h.WaitFor("CALLING...");
                h.Send("WPNOTIFICATION,STATUS,-1,Ringing,testivr3,srv,1,testivr3,\r\n");
                h.WaitFor("RINGING...");
                Assert.Equal("eCallRingingOutgoing", h.State);
            }
        }

        [Fact]
        public void Hangup_after_call_shows_finished()
        {
            using (SampleHarness h = Started())
            {
                h.Invoke("Call", "testivr3");
                h.ReadRequest();
                Assert.True((bool)h.Invoke("Hangup"));
                Assert.Equal(SampleHarness.Framed("API_Hangup"), h.ReadRequest());
                h.WaitFor("CALL FINISHED.");
            }
        }

        [Fact]
        public void Stop_sends_API_Stop_only_once_started_and_always_disconnects()
        {
            using (SampleHarness h = Started())
            {
                h.Invoke("Stop");
                Assert.Equal(SampleHarness.Framed("API_Stop"), h.ReadRequest());
                Assert.True(h.ReadClosed());
            }
            using (SampleHarness h = new SampleHarness())
            {
                h.Invoke("Start");
                h.ReadRequest();
                h.Invoke("Stop");
                Assert.True(h.ReadClosed());
            }
        }

        [Fact]
        public void Notifications_follow_their_rules()
        {
            using (SampleHarness h = Started())
            {
                // A level above 0 is shown but changes no state.
                h.Send("WPNOTIFICATION,STATUS,1,Registered.,me,srv,,,\r\nWPNOTIFICATION,EVENT,mark1\r\n");
                // Waiting on the EVENT sent behind the STATUS relies on lines being handled in
                // order, so the state check comes after the STATUS was seen.
                h.WaitFor("\r\nMARK1\r\n");
                Assert.Equal("eStarted", h.State);

                // Register Failed, In Call and Incoming Call reach their own branches, not Register
                // and Call.
                h.Send("WPNOTIFICATION,STATUS,-1,Registered.,me,srv,,,\r\nWPNOTIFICATION,STATUS,0,Register Failed,me,srv,,,\r\n");
                // Registered. at level -1 gives eRegistered without printing REGISTERING..., and
                // Register Failed at level 0 is shown but keeps that state.
                h.WaitFor("REGISTER FAILED");
                Assert.Equal(0, h.Count("REGISTERING..."));
                Assert.Equal("eRegistered", h.State);

                // Ringing with state 2 is taken as incoming, unlike the state 1 in the Call test.
                h.Send("WPNOTIFICATION,STATUS,-1,Ringing,alice,srv,2,,\r\n");
                h.WaitFor("INCOMING CALL FROM ALICE ...");
                Assert.Equal("eCallRingingIncoming", h.State);
                h.Send("WPNOTIFICATION,STATUS,0,In Call,alice,srv,,,\r\n");
                h.WaitFor("CALL CONNECTED. SPEAKING.");
                h.Send("WPNOTIFICATION,STATUS,0,Incoming Call,carol,srv,,,\r\n");
                h.WaitFor("INCOMING CALL...", 2);

                // The bracketed part of this EVENT is not expected in the output; only DTMF SENT
                // is counted.
                h.Send("WPNOTIFICATION,EVENT,Dtmf sent [ep: 3]\r\n");
                // The comma inside the chat body must stay part of the message text.
                h.Send("WPNOTIFICATION,CHAT,0,bob,hi, there\r\n");
                // CHATREPORT and CHATCOMPOSING must add no MESSAGE FROM line; the count below
                // stays 1.
                h.Send("WPNOTIFICATION,CHATREPORT,0,bob,ok\r\nWPNOTIFICATION,CHATCOMPOSING,0,bob\r\n");
                // Text after NEOL is dropped: CUT HERE is shown and DROPPED never is.
                h.Send("WPNOTIFICATION,EVENT,cut here,NEOL,dropped\r\n");
                // A notification split across two sends, with a pause so they arrive as separate
                // reads, must be joined and shown once as SPLIT.
                h.Send("WPNOTIFICATION,EVENT,sp");
                System.Threading.Thread.Sleep(200);
                h.Send("lit\r\nWPNOTIFICATION,EVENT,one\r\nWPNOTIFICATION,EVENT,two\r\n");
                // TWO is the last line sent, so once it shows every earlier line has been handled
                // and the counts below are final.
                h.WaitFor("\r\nTWO\r\n");

                // The counts are exact, so a line shown twice fails just like one not shown.
                Assert.Equal(1, h.Count("\r\nDTMF SENT\r\n"));
                Assert.Equal(1, h.Count("MESSAGE FROM BOB: HI, THERE"));
                Assert.Equal(1, h.Count("MESSAGE FROM"));
                Assert.Equal(1, h.Count("\r\nCUT HERE\r\n"));
                Assert.Equal(0, h.Count("DROPPED"));
                Assert.Equal(1, h.Count("\r\nSPLIT\r\n"));
                Assert.Equal(1, h.Count("\r\nONE\r\n"));
                Assert.Equal(1, h.Count("\r\nTWO\r\n"));
            }
        }

        [Fact]
        public void Reconnects_when_the_server_drops_the_link()
        {
            using (SampleHarness h = Started())
            {
                // Closing the server end makes the sample see the link drop; it connects again by
                // itself, and Accept takes that new connection.
                h.CloseConnection();
                h.WaitFor("TCP Disconnected.");
                h.Accept();
                // Two connect messages: the one from Started() and the one after the reconnect.
                h.WaitFor("TCP connected to", 2);
                h.Invoke("Register");
                Assert.Equal(SampleHarness.Framed("API_Register"), h.ReadRequest());
            }
        }

        [Fact]
        public void Other_API_wrappers_send_their_requests_and_keep_their_state_rules()
        {
            using (SampleHarness h = Started())
            {
                // Register moves the state to eRegistering as soon as it is sent.
                Assert.True((bool)h.Invoke("Register"));
                Assert.Equal(SampleHarness.Framed("API_Register"), h.ReadRequest());
                Assert.Equal("eRegistering", h.State);

                // With no incoming call, Accept still sends API_Accept and returns true, but
                // prints a warning.
                Assert.True((bool)h.Invoke("Accept"));
                Assert.Equal(SampleHarness.Framed("API_Accept"), h.ReadRequest());
                h.WaitFor("WARNING: no incoming call in progress");

                Assert.True((bool)h.Invoke("SendDtmf", "12#"));
                Assert.Equal(SampleHarness.Framed("API_Dtmf", "-1", "12#"), h.ReadRequest());

                // The comma in the chat text is safe inside the framed param3 and is sent as it
                // stands.
                Assert.True((bool)h.Invoke("SendChat", "bob", "hi, there"));
                Assert.Equal(SampleHarness.Framed("API_SendChat", "-1", "bob", "hi, there"), h.ReadRequest());
                Assert.Equal("eCallInit", h.State);
            }
        }
    }
}
