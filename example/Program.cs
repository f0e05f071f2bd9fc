// The host's part: does what Crestron Home does with the driver and no more. It creates the D2800 driver,
// starts it with the address and port given, then calls it for each command typed, one a line.
// Run: dotnet run --project example -- ADDRESS PORT
using System;
using System.Net;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Printed at start and for any line that matches no command, including a known command
        /// with the wrong number of words or an unknown output.
        /// </summary>
        private const string Usage = "commands: route INPUT#n|- OUTPUT#n | power OUTPUT#n on|off | volume OUTPUT#n V | "
            + "bass OUTPUT#n PERCENT | treble OUTPUT#n PERCENT | attr ID VALUE... | log on|off | show | quit";

        public static void Main(string[] args)
        {
            AVSwitchHome.AVSwitchHome_D2800 driver = new AVSwitchHome.AVSwitchHome_D2800();
            // args[0] must parse as an IP address and args[1] as an int, or the parse throws
            // before the driver starts.
            driver.Initialize(IPAddress.Parse(args[0]), int.Parse(args[1]));
            AAudioVideoSwitcherProtocol protocol = driver.Protocol;
            Console.WriteLine(Usage);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries keeps runs of spaces from making empty words; a blank line
                // gives no words, so command is "" and Usage is printed.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string command = words.Length > 0 ? words[0] : "";
                // The lookup happens only for exactly three words; otherwise output stays null, so
                // power, volume, bass and treble with any other word count fall through to Usage.
                AudioVideoExtender output = words.Length == 3 ? protocol.GetExtenderByApiIdentifier(words[1]) : null;
                // route's first identifier is its input, looked up as output is
                if (command == "route" && words.Length == 3 && (words[1] == "-" || output != null)
                    && protocol.GetExtenderByApiIdentifier(words[2]) != null)
                {
                    // A "-" is passed on as null in place of an input identifier.
                    protocol.RouteAudioInput(words[1] == "-" ? null : words[1], words[2]);
                }
                else if (command == "power" && output != null)
                {
                    // Any word other than "on", such as "off" or a typo, powers the output off.
                    if (words[2] == "on")
                    {
                        protocol.ExtenderPowerOn(output);
                    }
                    else
                    {
                        protocol.ExtenderPowerOff(output);
                    }
                }
                else if (command == "volume" && output != null)
                {
                    // uint.Parse throws on a negative or non-numeric value, and nothing here
                    // catches it, so the program ends.
                    protocol.ExtenderSetVolume(output, uint.Parse(words[2]));
                }
                else if (command == "bass" && output != null)
                {
                    protocol.ExtenderSetBass(output, int.Parse(words[2]));
                }
                else if (command == "treble" && output != null)
                {
                    protocol.ExtenderSetTreble(output, int.Parse(words[2]));
                }
                else if (command == "attr" && words.Length > 2)
                {
                    // Words from the third on are joined with single spaces and outer quotes are
                    // trimmed, so attr X "a   b" sets the value a b.
                    protocol.SetUserAttribute(words[1], string.Join(" ", words, 2, words.Length - 2).Trim('"'));
                }
                else if (command == "log" && words.Length == 2)
                {
                    // Any word other than "on" turns logging off.
                    protocol.EnableLogging = words[1] == "on";
                }
                else if (command == "show")
                {
                    Console.WriteLine((protocol.IsConnected ? "connected" : "not connected") + ", port " + ((ITcp)driver).Port);
                    AudioVideoExtender extender;
                    // Tries OUTPUT#1, OUTPUT#2 and so on, stopping at the first number with no
                    // extender.
                    for (int n = 1; (extender = protocol.GetExtenderByApiIdentifier("OUTPUT#" + n)) != null; n++)
                    {
                        Console.WriteLine(extender.ApiIdentifier + " " + extender.Name + ": volume " + extender.VolumePercent
                            + "%, bass " + extender.BassPercent + "%, treble " + extender.TreblePrecent + "%");
                    }
                }
                else if (command == "quit")
                {
                    // Disposed here because return skips the Dispose after the loop.
                    driver.Dispose();
                    return;
                }
                else
                {
                    Console.WriteLine(Usage);
                }
            }
            // Reached when input ends and ReadLine returns null.
            driver.Dispose();
        }
    }
}
