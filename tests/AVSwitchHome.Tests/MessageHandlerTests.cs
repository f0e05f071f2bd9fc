/*
 * Runs the amplifier switcher against a scripted Peer. The switcher connects, sends status
 * queries, parses the replies, and reports the results through its output callbacks, which
 * Switcher records as strings such as "D1,1" or "A6,3,25". The second test drives the message
 * handler directly and checks that a message still unanswered is sent again before the next one
 * goes out. Has reads the call list under the same lock the callbacks use, and LibraryTests uses
 * it too.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Janus.Comms;
using Janus.Crestron.AudioControl.DirectorSeries;
using Janus.MessageHandler;
using Xunit;

namespace AVSwitchHome.Tests
{
    public class MessageHandlerTests
    {
        /// <summary>An AVSwitcher with its callbacks set as the protocol sets them, each call recorded.</summary>
        internal static AVSwitcher Switcher(List<string> calls)
        {
            AVSwitcher switcher = new AVSwitcher();
            switcher.StrOutCallbackFn = (join, text) => { };
            switcher.DigitalOutCallbackFn = (join, value) => { lock (calls) { calls.Add("D" + join + "," + value); } };
            switcher.AnalogOutArrayCallbackFn = (join, index, value) => { lock (calls) { calls.Add("A" + join + "," + index + "," + value); } };
            switcher.DigitalOutArrayCallbackFn = (join, index, value) => { };
            return switcher;
        }

        internal static bool Has(List<string> calls, string call)
        {
            lock (calls)
            {
                return calls.Contains(call);
            }
        }

        [Fact]
        public void AVSwitcherTalksToTheAmplifierThroughTheHandler()
        {
            List<string> calls = new List<string>();
            using (Peer peer = new Peer())
            using (AVSwitcher switcher = Switcher(calls))
            {
                switcher.init("127.0.0.1", peer.Port, 1, (int)AVSwitcher.Models.D2800);
                peer.Accept();
                // D1,1 is recorded once the connection is up, and D1,0 once it drops.
                Peer.WaitFor(() => Has(calls, "D1,1"));

                Assert.Equal("SYSTEMstat?\r", peer.ReadUntil("\r"));
                // Like Peer.Serve, the reply opens by echoing the command, then gives the status
                // table with one row per zone.
                string table = "SYSTEMstat?\rAMPLIFIER NAME: Den\r\nIP ADDRESS: 127.0.0.1\r\n\r\n"
                    + "ZONES, #, POWER STATE, INPUT, VOLUME, BASS, TREBLE, EQ, GROUP, TEMP, SIG. SENSE\r\n";
                for (int zone = 1; zone <= 4; zone++)
                {
                    table += "Zone " + zone + ", " + zone + ", on, MX1 & 1, " + (10 * zone) + ", " + (zone - 5) + ", " + (5 - zone) + ", Flat and 0, 0, 100 F/Normal, off\r\n";
                }
                peer.Send(table);
                Assert.Equal("MUTE?\r", peer.ReadUntil("\r"));
                for (int zone = 1; zone <= 4; zone++)
                {
                    // Bass and treble are reported shifted by 10: zone 2 has bass -3 and treble 3,
                    // so A7,2,7 and A8,2,13 are recorded.
                    Assert.True(Has(calls, "A6," + zone + "," + (10 * zone)));
                    Assert.True(Has(calls, "A7," + zone + "," + (zone + 5)));
                    Assert.True(Has(calls, "A8," + zone + "," + (15 - zone)));
                }

                // The volume reply is split across two sends with a pause between them, so
                // "Z3vol25" has to be put back together from two reads.
                peer.Send("MUTE?\rZ3v");
                Thread.Sleep(100);
                peer.Send("ol25\r\n");
                Assert.Equal("Z1loudness?\r", peer.ReadUntil("\r"));
                // Exactly one A6,3,25 shows the split reply was parsed once.
                Assert.Single(calls, "A6,3,25");

                peer.Dispose();
                Peer.WaitFor(() => Has(calls, "D1,0"));
            }
        }

        [Fact]
        public void AnUnansweredMessageIsSentAgainThenGivenUp()
        {
            using (Peer peer = new Peer())
            {
                CrestronSharpMsgHandler handler = new CrestronSharpMsgHandler(new AVSwitcher());
                TCPSocketClient client = new TCPSocketClient();
                client.Initialise("127.0.0.1", peer.Port, 1024);
                handler.Initialize(client);
                // With nobody answering, this item, whose last argument is 1, is sent twice, while
                // the next, whose last argument is 0, is sent once.
                handler.AddMessage(new MessageItem("first\r", "T", 300, 1));
                handler.AddMessage(new MessageItem("second\r", "T", 300, 0));
                handler.OpenComms();
                peer.Accept();

                Assert.Equal("first\r", peer.ReadUntil("\r"));
                Assert.Equal("first\r", peer.ReadUntil("\r"));
                Assert.Equal("second\r", peer.ReadUntil("\r"));
                handler.CloseComms();
            }
        }
    }
}
