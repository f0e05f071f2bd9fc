using System;
using System.Text;

namespace Janus.Discovery
{
    internal class UpnpDiscoverer : Discoverer<UpnpDevice>
    {
        private Comms.UDP udp = new Comms.UDP();
        /// <summary>
        /// Passes a type name string, so the Debug(string) constructor is chosen and log lines are
        /// filtered under the generic base type's full name.
        /// </summary>
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(Discoverer<UpnpDevice>).FullName);
        private Comms.HTTPClient httpFetch = new Comms.HTTPClient();
        private bool _discoveryOn;
        private string _serviceType;
        private Timer.AsyncTimer _PollingTimer;



        public UpnpDiscoverer()
        {

        }

        public override void StartDiscovery()
        {
            StartDiscovery("");
        }

        /// <summary>
        /// Handlers are removed before being added so that repeated calls do not subscribe twice;
        /// searching begins only from OnConnectionChange, not here. An empty service type leaves
        /// the ST header empty.
        /// </summary>
        public void StartDiscovery(string serviceType)
        {
            DBG.i("Starting discovery");
            _serviceType = serviceType;
            udp.DataRX -= new Comms.Socket.J_SocketRXEventHandler(DataReceive);
            udp.SocketStatusChange -= new Comms.Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);
            udp.DataRX += new Comms.Socket.J_SocketRXEventHandler(DataReceive);
            udp.SocketStatusChange += new Comms.Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);
            udp.ConnectTo("239.255.255.250", 1900);
        }

        private void OnConnectionChange(Comms.Socket socket, Comms.Socket.J_SocketStatus status)
        {
            if (status == Comms.Socket.J_SocketStatus.CONNECTED)
            {
                _discoveryOn = true;
                MSearch();
            }
            else if (status == Comms.Socket.J_SocketStatus.DISCONNECTED)
            {
                _discoveryOn = false;
                if (_PollingTimer != null)
                {
                    _PollingTimer.Stop();
                    _PollingTimer = null;
                }
            }
        }

        public bool DiscoveryOn
        {
            get { return _discoveryOn; }
        }

        public override void StopDiscovery()
        {
            DBG.i("Stopping discovery");
            udp.Disconnect();
        }

        private void MSearch()
        {
            DBG.d("Sending M-SEARCH");

            // MX:3 lets devices delay their replies by up to three seconds; each header ends with
            // CRLF and a blank line ends the request.
            string msg = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nST: " + _serviceType + "\r\nMAN:\"ssdp:discover\"\r\nMX:3\r\n\r\n";
            byte[] data = System.Text.Encoding.ASCII.GetBytes(msg);
            udp.SendData(data);

            // Stops the previous timer before creating a new one, so only one polling timer is
            // live; the timer callback returns here and repeats the cycle.
            if (_PollingTimer != null)
                _PollingTimer.Stop();
            StartNewPollTimer();
        }

        private void StartNewPollTimer()
        {
            _PollingTimer = new Timer.AsyncTimer("DiscoveryPollingTimer");
            _PollingTimer.Callback = new Timer.TimerCallback(TimerCalledBack);
            _PollingTimer.Start(10000);
        }

        private void TimerCalledBack(Timer.AsyncTimer from)
        {
            MSearch();
        }


        /// <summary>
        /// Ignores anything that is not a "200 OK" reply. The header name is located in a
        /// lower-cased copy, whose indexes match the original for ASCII text, and 9 is the length
        /// of "location:".
        /// </summary>
        private void DataReceive(Comms.Socket socket, byte[] theData)
        {
            string msg = System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length);
            
            if (msg.Contains("HTTP/1.1 200 OK"))
            {
                int locationStart = msg.ToLower().IndexOf("location:");
                DBG.d("DataReceive: " + msg);
                if (-1 != locationStart)
                {
                    string location = msg.Substring(locationStart + 9).TrimStart();
                    DBG.d("location: " + location);
                    int locationEnd = location.IndexOf("\r\n");
                    if (-1 != locationEnd)
                    {
                        location = location.Substring(0, locationEnd).Trim();
                    }

                    if (location.Length > 7)
                    {
                        string returnAddress = location.Substring(7);
                        if (-1 != returnAddress.IndexOf(":"))
                        {
                            returnAddress = returnAddress.Substring(0, returnAddress.IndexOf(":"));

                            string xml = null;
                            try
                            {
                                xml = httpFetch.GetRequest(location, null);
                            }
                            catch
                            {
                                DBG.w(string.Format("Unable to GET uPnP device at location: {0}", location));
                            }

                            if (xml != null)
                            {
                                DBG.d("Returning: " + returnAddress);

                                UpnpDevice returnDevice = null;

                                // Any missing element throws, and the catch discards the device,
                                // so only descriptions with every listed field are reported.
                                try
                                {
                                    Janus.Xml.Element root = Janus.Xml.Element.Parse(xml);
                                    Janus.Xml.Element device = root.GetElement("device");
                                    returnDevice = new UpnpDevice();
                                    returnDevice.DeviceType = device.GetElement("deviceType").GetValueAsString();
                                    returnDevice.FriendlyName = device.GetElement("friendlyName").GetValueAsString();
                                    returnDevice.Manufacturer = device.GetElement("manufacturer").GetValueAsString();
                                    returnDevice.ManufacturerUrl = device.GetElement("manufacturerURL").GetValueAsString();
                                    returnDevice.ModelDescription = device.GetElement("modelDescription").GetValueAsString();
                                    returnDevice.ModelName = device.GetElement("modelName").GetValueAsString();
                                    returnDevice.ModelNumber = device.GetElement("modelNumber").GetValueAsString();
                                    returnDevice.SerialNumber = device.GetElement("serialNumber").GetValueAsString();
                                    returnDevice.Udn = device.GetElement("UDN").GetValueAsString();
                                    returnDevice.Ip = returnAddress;

                                    DBG.i("Found " + returnDevice.Manufacturer + " " + returnDevice.ModelName);
                                }
                                catch
                                {
                                    returnDevice = null;
                                }

                                if (returnDevice != null)
                                    RaiseDiscovery(returnDevice);                                   
                            }
                        }
                    }
                }
            }
        }


    }
}
