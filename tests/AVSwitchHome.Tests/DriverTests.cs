using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using DirectorAmp;
using Janus.Crestron.AudioControl.DirectorSeries;
using Xunit;

namespace AVSwitchHome.Tests
{
    public class DriverTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Start reads back through Port.
        /// </summary>
        private readonly Amplifier _amp = new Amplifier(0);
        private readonly AVSwitchHome_D2800 _driver = new AVSwitchHome_D2800();

        /// <summary>Starts the D2800 driver as Crestron Home does, and waits for its first polls.</summary>
        private AAudioVideoSwitcherProtocol Start()
        {
            _driver.Initialize(IPAddress.Loopback, _amp.Port);
            Peer.WaitFor(() => _driver.Protocol.IsConnected && _amp.Received.Contains("Z8loudness?"));
            return _driver.Protocol;
        }

        public void Dispose()
        {
            _driver.Dispose();
            _amp.Dispose();
        }

        [Fact]
        public void StartConnectsAndFeedsTheTableToTheOutputs()
        {
            // These are set on the amplifier before Start, so the driver can learn them only by
            // reading them from the device.
            _amp.Zones[2].Volume = 30;
            _amp.Zones[2].Bass = -6;
            AAudioVideoSwitcherProtocol protocol = Start();
            Assert.Equal(23, ((ITcp)_driver).Port);
            Peer.WaitFor(() => protocol.GetExtenderByApiIdentifier("OUTPUT#2").VolumePercent == 30);
            // Bass runs from -10 to 10 on the amplifier and from 0 to 100 percent in the driver:
            // -6 gives (-6 + 10) × 5 = 20.
            Assert.Equal(20, protocol.GetExtenderByApiIdentifier("OUTPUT#2").BassPercent);
        }

        [Fact]
        public void RouteSwitchesTheZoneOrItsGroup()
        {
            AAudioVideoSwitcherProtocol protocol = Start();
            // INPUT#2 is the amplifier's second source, DXa, and routing to an output is expected
            // to power its zone on as well.
            protocol.RouteAudioInput("INPUT#2", "OUTPUT#1");
            Peer.WaitFor(() => _amp.Zones[1].Power && _amp.Zones[1].Source == "DXa");

            protocol.SetUserAttribute("Output1Config", "Group 2");
            Peer.WaitFor(() => _amp.Zones[1].Group == 2);
            protocol.RouteAudioInput("INPUT#1", "OUTPUT#1");
            Peer.WaitFor(() => _amp.Received.Contains("GRP2sourceLX") && _amp.Zones[1].Source == "LX");

            // A null input switches the output off.
            protocol.RouteAudioInput(null, "OUTPUT#1");
            Peer.WaitFor(() => !_amp.Zones[1].Power);
        }

        [Fact]
        public void PowerTurnsAnOutputOnAndOff()
        {
            AAudioVideoSwitcherProtocol protocol = Start();
            protocol.ExtenderPowerOn(protocol.GetExtenderByApiIdentifier("OUTPUT#3"));
            Peer.WaitFor(() => _amp.Zones[3].Power);
            protocol.ExtenderPowerOff(protocol.GetExtenderByApiIdentifier("OUTPUT#3"));
            Peer.WaitFor(() => !_amp.Zones[3].Power);
        }

        [Fact]
        public void VolumeIsSetWithinRangeOnly()
        {
            AAudioVideoSwitcherProtocol protocol = Start();
            // 150 is outside 0 to 100, and the last assertion checks that no command carrying it
            // was sent at all.
            protocol.ExtenderSetVolume(protocol.GetExtenderByApiIdentifier("OUTPUT#1"), 150);
            protocol.ExtenderSetVolume(protocol.GetExtenderByApiIdentifier("OUTPUT#1"), 40);
            Peer.WaitFor(() => _amp.Zones[1].Volume == 40);
            // VolumePercent is unsigned, hence 40u.
            Assert.Equal(40u, protocol.GetExtenderByApiIdentifier("OUTPUT#1").VolumePercent);
            Assert.DoesNotContain(_amp.Received, command => command.Contains("150"));
        }

        [Fact]
        public void BassAndTrebleAreScaledFromPercent()
        {
            AAudioVideoSwitcherProtocol protocol = Start();
            // 70 percent maps to 70 / 5 - 10 = 4 on the amplifier's -10 to 10 scale, and maps back
            // to 70 when the driver reads the level.
            protocol.ExtenderSetBass(protocol.GetExtenderByApiIdentifier("OUTPUT#1"), 70);
            protocol.ExtenderSetTreble(protocol.GetExtenderByApiIdentifier("OUTPUT#1"), 70);
            Peer.WaitFor(() => _amp.Zones[1].Bass == 4 && _amp.Zones[1].Treble == 4);
            Assert.Equal(70, protocol.GetExtenderByApiIdentifier("OUTPUT#1").BassPercent);
            Assert.Equal(70, protocol.GetExtenderByApiIdentifier("OUTPUT#1").TreblePrecent);
        }

        [Fact]
        public void SupportRunsADebugCommandIntoTheHostLog()
        {
            AAudioVideoSwitcherProtocol protocol = Start();
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            // Console.Error is swapped for a StringWriter to catch the driver's log, and the
            // finally puts it back so that a throw does not leave later tests writing into this
            // writer.
            Console.SetError(log);
            try
            {
                protocol.SetUserAttribute("Support", "debug status");
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Contains("Debug level: ", log.ToString());
        }

        [Fact]
        public void DisposeClosesTheConnection()
        {
            Start();
            // The driver is disposed here and again by the class's Dispose, so a second Dispose
            // must do no harm.
            _driver.Dispose();
            Peer.WaitFor(() => _amp.Connections == 0);
        }

        [Fact]
        public void TheDriverConnectsAgainWhenTheAmplifierComesBack()
        {
            AAudioVideoSwitcherProtocol protocol = Start();
            int port = _amp.Port;
            // Disposing the amplifier also closes the driver's connection; the class's Dispose
            // disposes it a second time later.
            _amp.Dispose();
            Peer.WaitFor(() => !protocol.IsConnected);
            // A new amplifier on the same port, with fresh zone state, stands for the device
            // coming back.
            using (Amplifier amp = new Amplifier(port))
            {
                // The limit here, 10000, is the largest in the file, because the driver has to
                // find the new listener and reconnect by itself.
                Peer.WaitFor(() => protocol.IsConnected, 10000);
                protocol.ExtenderSetVolume(protocol.GetExtenderByApiIdentifier("OUTPUT#1"), 40);
                Peer.WaitFor(() => amp.Zones[1].Volume == 40);
            }
        }

        [Fact]
        public void AnAddressThatIsNotIPv4MakesNoConnection()
        {
            // Right after Initialize with IPv6 loopback, the driver is not connected and the
            // amplifier, which listens on IPv4 loopback, has no connection.
            _driver.Initialize(IPAddress.IPv6Loopback, _amp.Port);
            Assert.False(_driver.Protocol.IsConnected);
            Assert.Equal(0, _amp.Connections);
        }
    }

    public class AVSwitcherRuleTests
    {
        /// <summary>An AVSwitcher of the given model that has no amplifier.</summary>
        private static AVSwitcher Unconnected(List<string> calls, AVSwitcher.Models model)
        {
            AVSwitcher switcher = MessageHandlerTests.Switcher(calls);
            // An address that is not an IP address, with port 0, leaves the switcher without an
            // amplifier, so only the answers a test feeds it reach the calls list.
            switcher.init("no address", 0, 1, (int)model);
            return switcher;
        }

        [Fact]
        public void AnswersUpdateVolumeBassAndTreble()
        {
            List<string> calls = new List<string>();
            using (AVSwitcher switcher = Unconnected(calls, AVSwitcher.Models.D2800))
            {
                switcher.OnCompleteMessageReceived("Z1vol40", "");
                switcher.OnCompleteMessageReceived("Z1bass-3", "");
                switcher.OnCompleteMessageReceived("Z1treble2", "");
                // Each answer is recorded with its zone: volume 40 as it came, and bass -3 and
                // treble 2 shifted up by 10 to 7 and 12.
                Assert.Equal(new[] { "A6,1,40", "A7,1,7", "A8,1,12" }, calls);
            }
        }

        [Fact]
        public void AVolumeReportDuringTheThrottleIsHeldUntilTheTargetTimer()
        {
            List<string> calls = new List<string>();
            using (AVSwitcher switcher = Unconnected(calls, AVSwitcher.Models.D2800))
            {
                // The set value is recorded at once; the zone's report of 30 that arrives right
                // after it is held back, and is expected to be recorded within the 6000 limit.
                switcher.setVolume(1, 40, "Z");
                switcher.OnCompleteMessageReceived("Z1vol30", "");
                Assert.Equal(new[] { "A6,1,40" }, calls);
                Peer.WaitFor(() => MessageHandlerTests.Has(calls, "A6,1,30"), 6000);

                // the next held report is another zone's: zone 1's old target is not applied again
                switcher.setVolume(2, 50, "Z");
                switcher.OnCompleteMessageReceived("Z2vol20", "");
                Peer.WaitFor(() => MessageHandlerTests.Has(calls, "A6,2,20"), 6000);
                // Held reports are recorded from a timer rather than from this thread, so the list
                // is read under a lock on it.
                lock (calls)
                {
                    Assert.Equal(new[] { "A6,1,40", "A6,1,30", "A6,2,50", "A6,2,20" }, calls);
                }
            }
        }

        [Fact]
        public void TheM4800NumbersItsDigitalZonesAndSources()
        {
            using (Peer peer = new Peer())
            using (AVSwitcher switcher = MessageHandlerTests.Switcher(new List<string>()))
            {
                switcher.init("127.0.0.1", peer.Port, 1, (int)AVSwitcher.Models.M4800);
                // The peer answers SYSTEMstat? with a ZONES header and one placeholder line for
                // each of maxZones zones, and answers every other command with a single
                // placeholder line.
                List<string> commands = peer.Serve(command => command == "SYSTEMstat?"
                    ? "ZONES\r\n" + string.Concat(Enumerable.Repeat("-\r\n", switcher.maxZones)) : "-\r\n");
                switcher.setPower(9, 1, "Z");
                switcher.setPower(10, 0, "Z");
                switcher.setPower(5, 1, "Z");
                switcher.setSource(9, 10, "Z");
                switcher.setSource(1, 3, "Z");
                Peer.WaitFor(() => MessageHandlerTests.Has(commands, "Z1sourceMX3"));
                lock (commands)
                {
                    // After the first ten commands the peer received, the five calls are expected
                    // to give only four commands, with zones and sources in the M4800's renamed
                    // forms, such as Z5, DXOa and MX3.
                    Assert.Equal(new[] { "Z5on", "Z6off", "DXOasourceDXb", "Z1sourceMX3" }, commands.Skip(10));
                }
            }
        }
    }
}
