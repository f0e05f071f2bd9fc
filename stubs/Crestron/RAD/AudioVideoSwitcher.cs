// Stand-in for Crestron Home's driver framework (Crestron.RAD.DeviceTypes.AudioVideoSwitcher), the host
// program that loads the driver: it reads the driver's embedded JSON, holds its protocol, makes the
// extenders from the JSON's data, records the connection and writes the driver's log to standard error.
// The members that a driver protocol overrides do nothing here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;

namespace Crestron.RAD.DeviceTypes.AudioVideoSwitcher
{
    public abstract class AAudioVideoSwitcher : IDisposable
    {
        protected AAudioVideoSwitcher()
        {
            string name = GetType().Assembly.GetManifestResourceNames().First(n => n.EndsWith(".json"));
            using (Stream json = GetType().Assembly.GetManifestResourceStream(name))
            {
                DriverData = JsonDocument.Parse(json).RootElement.Clone();
            }
            Port = DriverData.GetProperty("Port").GetInt32();
        }

        protected byte Id { get; set; }

        protected int Port { get; private set; }

        protected JsonElement DriverData { get; private set; }

        public AAudioVideoSwitcherProtocol Protocol { get; protected set; }

        public void Dispose()
        {
            if (Protocol != null)
            {
                Protocol.Dispose();
            }
        }
    }

    public abstract class AAudioVideoSwitcherProtocol
    {
        private readonly Dictionary<string, AudioVideoExtender> _extenders = new Dictionary<string, AudioVideoExtender>();

        protected AAudioVideoSwitcherProtocol(TcpTransport transport, byte id)
        {
            Transport = transport;
        }

        protected TcpTransport Transport { get; private set; }

        public bool EnableLogging { get; set; }

        public bool IsConnected { get; private set; }

        public virtual void Initialize(object driverData)
        {
            foreach (JsonElement extender in ((JsonElement)driverData).GetProperty("Extenders").EnumerateArray())
            {
                string apiIdentifier = extender.GetProperty("ApiIdentifier").GetString();
                _extenders[apiIdentifier] = new AudioVideoExtender(apiIdentifier, extender.GetProperty("Name").GetString());
            }
        }

        public AudioVideoExtender GetExtenderByApiIdentifier(string apiIdentifier)
        {
            AudioVideoExtender extender;
            _extenders.TryGetValue(apiIdentifier, out extender);
            return extender;
        }

        protected void ConnectionChanged(bool connected)
        {
            IsConnected = connected;
        }

        protected void Log(string message)
        {
            // Every message goes to standard error here whatever EnableLogging says, whereas the
            // framework's own Log writes only when EnableLogging is set.
            Console.Error.WriteLine(message);
        }

        public virtual void Dispose()
        {
        }

        public virtual void RouteAudioInput(string inputId, string outputId)
        {
        }

        public virtual void ExtenderSetVolume(AudioVideoExtender extender, uint volume)
        {
        }

        public virtual void ExtenderPowerOn(AudioVideoExtender extender)
        {
        }

        public virtual void ExtenderPowerOff(AudioVideoExtender extender)
        {
        }

        public virtual void ExtenderSetBass(AudioVideoExtender extender, int percentLevel)
        {
        }

        public virtual void ExtenderSetTreble(AudioVideoExtender extender, int percentLevel)
        {
        }

        public virtual void SetUserAttribute(string attributeId, string attributeValue)
        {
        }

        public virtual void SetUserAttribute(string attributeId, bool attributeValue)
        {
        }
    }
}

namespace Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender
{
    public class AudioVideoExtender
    {
        public AudioVideoExtender(string apiIdentifier, string name)
        {
            ApiIdentifier = apiIdentifier;
            Name = name;
        }

        public string ApiIdentifier { get; private set; }

        public string Name { get; private set; }

        public uint VolumePercent { get; set; }

        public int BassPercent { get; set; }

        public int TreblePrecent { get; set; }
    }
}
