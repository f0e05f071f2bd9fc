/*
 * Audio/video switcher driver whose Initialize creates a TCP transport, builds the protocol from
 * the model, driver Id, address text and port, then initializes that protocol with the driver
 * data.
 */
using System.Net;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Janus.Crestron.AudioControl.DirectorSeries;

namespace AVSwitchHome
{
    public class AVSwitchHome : AAudioVideoSwitcher, ITcp, ISerial
    {
        protected AVSwitcher.Models _model;

        protected AVSwitchHome()
            : base()
        {
        }

        public void Initialize(IPAddress ipAddress, int port)
        {
            TcpTransport transport = new TcpTransport();
            Protocol = new AVSwitchHome_Protocol(_model, transport, Id, ipAddress.ToString(), port);
            Protocol.Initialize(DriverData);
        }

        int ITcp.Port
        {
            // The explicit ITcp port forwards to the inherited Port value.
            get { return Port; }
        }
    }
}
