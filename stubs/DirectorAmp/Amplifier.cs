// Stand-in for an AudioControl Director D2800 amplifier, a device that can't be had here: a TCP server on
// 127.0.0.1 that keeps zones 1 to 4 (power, source, volume, bass, treble, mute, loudness, group) and answers
// the Director series' text commands as the driver sends them: each line ending in CR is echoed ("cmd\r"),
// then answered, each answer line ending in CR LF. It prints each command it gets.
// Run: dotnet run --project stubs/DirectorAmp -- PORT
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DirectorAmp
{
    public class Amplifier : IDisposable
    {
        public class Zone
        {
            public bool Power;
            public string Source = "LX";
            public int Volume;
            public int Bass;
            public int Treble;
            public bool Mute;
            public bool Loudness;
            public int Group;

            public ref int Level(string name)
            {
                if (name == "vol")
                {
                    return ref Volume;
                }
                if (name == "bass")
                {
                    return ref Bass;
                }
                return ref Treble;
            }
        }

        private static readonly string[] Sources = { "LX", "DXa", "DXb" };

        private readonly TcpListener _listener;
        private readonly object _lock = new object();
        private readonly List<string> _received = new List<string>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public Amplifier(int port)
        {
            for (int zone = 1; zone <= 4; zone++)
            {
                Zones[zone] = new Zone();
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public static void Main(string[] args)
        {
            using (Amplifier amplifier = new Amplifier(int.Parse(args[0])))
            {
                Console.WriteLine("Director D2800 stand-in listening on 127.0.0.1:" + amplifier.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Zones 1 to 4; index 0 is unused.</summary>
        public Zone[] Zones { get; } = new Zone[5];

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>The commands received so far, in order.</summary>
        public string[] Received
        {
            get { lock (_lock) { return _received.ToArray(); } }
        }

        /// <summary>The connections open now.</summary>
        public int Connections
        {
            get { lock (_lock) { return _clients.Count; } }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_lock)
            {
                // switched off: the connections it has open close too
                _clients.ForEach(client => client.Close());
            }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            lock (_lock)
            {
                _clients.Add(client);
            }
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[1024];
                string pending = "";
                try
                {
                    int count;
                    while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        pending += Encoding.ASCII.GetString(buffer, 0, count);
                        int end;
                        while ((end = pending.IndexOf('\r')) >= 0)
                        {
                            string command = pending.Substring(0, end).Trim('\n');
                            pending = pending.Substring(end + 1);
                            Console.WriteLine("<< " + command);
                            string reply;
                            lock (_lock)
                            {
                                _received.Add(command);
                                reply = command + "\r" + string.Concat(Answer(command).Select(line => line + "\r\n"));
                            }
                            byte[] bytes = Encoding.ASCII.GetBytes(reply);
                            await stream.WriteAsync(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // the driver dropped the connection
                }
            }
            lock (_lock)
            {
                _clients.Remove(client);
            }
        }

        private IEnumerable<string> Answer(string command)
        {
            if (command == "SYSTEMstat?")
            {
                return SystemStatus();
            }
            if (command == "MUTE?")
            {
                return new[] { string.Concat(Zones.Skip(1).Select(zone => (zone.Mute ? "1" : "0") + " ")) };
            }
            Match m = Regex.Match(command, @"^(Z|GRP)(\d+)(.+)$");
            if (m.Success)
            {
                int number = int.Parse(m.Groups[2].Value);
                string operation = m.Groups[3].Value;
                IEnumerable<int> zones = m.Groups[1].Value == "Z"
                    ? Enumerable.Range(number, 1).Where(zone => zone >= 1 && zone <= 4)
                    : Enumerable.Range(1, 4).Where(zone => number > 0 && Zones[zone].Group == number);
                List<string> answers = zones.Select(zone => Apply(zone, operation)).ToList();
                if ((m.Groups[1].Value == "GRP" || answers.Count > 0) && !answers.Contains(null))
                {
                    return answers;
                }
            }
            return new[] { "xx" + command + "xx" };
        }

        /// <summary>Applies an operation to a zone; returns its answer, or null for an unknown operation.</summary>
        private string Apply(int number, string operation)
        {
            Zone zone = Zones[number];
            string prefix = "Z" + number;
            Match m;
            if (operation == "on" || operation == "off")
            {
                zone.Power = operation == "on";
                return prefix + operation;
            }
            if (operation == "mute" || operation == "unmute")
            {
                zone.Mute = operation == "mute";
                return prefix + operation;
            }
            if (operation == "loudness?")
            {
                return zone.Loudness ? "on" : "off";
            }
            if ((m = Regex.Match(operation, @"^loudness([01])$")).Success)
            {
                zone.Loudness = m.Groups[1].Value == "1";
                return prefix + operation;
            }
            if ((m = Regex.Match(operation, @"^source(LX|DXa|DXb)$")).Success)
            {
                zone.Source = m.Groups[1].Value;
                return prefix + operation;
            }
            if ((m = Regex.Match(operation, @"^incGRP([0-4])$")).Success)
            {
                zone.Group = int.Parse(m.Groups[1].Value);
                return prefix + "grp" + zone.Group;
            }
            if ((m = Regex.Match(operation, @"^(?:set(vol|bass|treble)(-?\d+)|(vol|bass|treble)([+-]))$")).Success)
            {
                string name = m.Groups[1].Value + m.Groups[3].Value;
                int value = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : zone.Level(name) + (m.Groups[4].Value == "+" ? 1 : -1);
                int min = name == "vol" ? 0 : -10;
                int max = name == "vol" ? 100 : 10;
                zone.Level(name) = Math.Max(min, Math.Min(max, value));
                return prefix + name + zone.Level(name);
            }
            return null;
        }

        private IEnumerable<string> SystemStatus()
        {
            List<string> lines = new List<string>
            {
                "AMPLIFIER NAME: Director D2800",
                "IP ADDRESS: 127.0.0.1",
                "FIRMWARE: stand-in",
                "",
                "ZONES, #, POWER STATE, INPUT, VOLUME, BASS, TREBLE, EQ, GROUP, TEMP, SIG. SENSE",
            };
            for (int number = 1; number <= 4; number++)
            {
                Zone zone = Zones[number];
                int input = Array.IndexOf(Sources, zone.Source) + 1;
                lines.Add(string.Format("Zone {0}, {0}, {1}, MX{2} & {2}, {3}, {4}, {5}, Flat and {6}, {7}, 100 F/Normal, off",
                    number, zone.Power ? "on" : "off", input, zone.Volume, zone.Bass, zone.Treble,
                    zone.Loudness ? 1 : 0, zone.Group));
            }
            return lines;
        }
    }
}
