using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Janus.Comms;
using Janus.Discovery;
using Xunit;

namespace AVSwitchHome.Tests
{
    public class LibraryTests
    {
        private static string Ascii(byte[] data)
        {
            return Encoding.ASCII.GetString(data);
        }

        [Fact]
        public void WebSocketUpgradesThenSendsMaskedFramesAndReceivesText()
        {
            using (Peer peer = new Peer())
            {
                WebSocket socket = new WebSocket();
                bool connected = false;
                string received = null;
                socket.onConnectionStatusChanged += c => connected = c;
                socket.onReceivedFromNetwork += data => received = Ascii(data);
                socket.Initialise("127.0.0.1", peer.Port, 4096, "/events");
                socket.Connect();
                peer.Accept();

                Assert.StartsWith("GET /events HTTP/1.1\r\n", peer.ReadUntil("\r\n\r\n"));
                peer.Send("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n\r\n");
                Peer.WaitFor(() => connected);

                socket.SendData(Encoding.ASCII.GetBytes("hello"));
                byte[] frame = new byte[11];
                peer.Stream.ReadExactly(frame);
                Assert.Equal(new byte[] { 0x81, 0x80 | 5 }, frame.Take(2));
                Assert.Equal("hello", new string(Enumerable.Range(0, 5).Select(i => (char)(frame[6 + i] ^ frame[2 + i % 4])).ToArray()));

                peer.Stream.Write(new byte[] { 0x81, 2, (byte)'h', (byte)'i' });
                Peer.WaitFor(() => received == "hi");
            }
        }

        private static void Exchange(SocketClient client, X509Certificate2 certificate)
        {
            using (Peer peer = new Peer())
            {
                bool? connected = null;
                string received = "";
                client.onConnectionStatusChanged += c => connected = c;
                client.onReceivedFromNetwork += data => received += Ascii(data);
                client.ConnectTo("127.0.0.1", peer.Port);
                peer.Accept(certificate);
                Peer.WaitFor(() => connected == true);

                client.SendData(Encoding.ASCII.GetBytes("ping"));
                Assert.Equal("ping", peer.ReadUntil("ping"));
                peer.Send("pong");
                Peer.WaitFor(() => received == "pong");

                peer.Dispose();
                Peer.WaitFor(() => connected == false);
            }
        }

        [Fact]
        public void TcpSocketClientSendsReceivesAndSeesThePeerClose()
        {
            Exchange(new TCPSocketClient(), null);
        }

        [Fact]
        public void SslSocketClientSendsAndReceivesOverTls()
        {
            Exchange(new SSLSocketClient(), Peer.Certificate());
        }

        [Fact]
        public void UdpSendsToTheServerAndRaisesItsReply()
        {
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                UDP udp = new UDP();
                string received = null;
                udp.DataRX += (socket, data) => received = Ascii(data);
                udp.ConnectTo("127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port);
                udp.SendData(Encoding.ASCII.GetBytes("hello"));

                peer.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                Assert.Equal("hello", Ascii(peer.Receive(ref from)));
                peer.Send(Encoding.ASCII.GetBytes("back"), 4, from);
                Peer.WaitFor(() => received == "back");
                udp.Dispose();
            }
        }

        /// <summary>Serves each request with the answer function on a listener of its own; returns its URL.</summary>
        private static string Serve(HttpListener listener, Action<HttpListenerContext> answer)
        {
            string url = "http://127.0.0.1:" + Peer.FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    answer(context);
                    context.Response.Close();
                }
            });
            return url;
        }

        [Fact]
        public void HttpClientAnswersDigestKeepsTheSessionAndPosts()
        {
            List<string> seen = new List<string>();
            using (HttpListener listener = new HttpListener())
            {
                string url = Serve(listener, context =>
                {
                    string authorization = context.Request.Headers["Authorization"] ?? "";
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    seen.Add(context.Request.HttpMethod + " " + authorization.Split(' ')[0] + " " + context.Request.Headers["Cookie"]);
                    if (context.Request.Url.AbsolutePath == "/login" && !authorization.StartsWith("Digest"))
                    {
                        context.Response.StatusCode = 401;
                        context.Response.AddHeader("WWW-Authenticate", "Digest realm=\"r\",nonce=\"n\",qop=\"auth\"");
                        return;
                    }
                    if (context.Request.Url.AbsolutePath == "/login")
                    {
                        context.Response.AddHeader("Set-Cookie", "session_id=s42; Path=/");
                        body = "welcome";
                    }
                    context.Response.OutputStream.Write(Encoding.ASCII.GetBytes(body));
                });
                HTTPClient client = new HTTPClient();
                client.Initialise("user", "pass");

                Assert.Equal("welcome", client.GetRequest(url + "login", null));
                Assert.StartsWith("GET Digest", seen[1]);
                Assert.Equal("echo", client.PostRequest(url + "data", "echo"));
                Assert.Equal("POST Basic session_id=s42", seen[2]);
            }
        }

        [Fact]
        public void HttpClientReportsARefusedConnectionAsMinusOne()
        {
            HTTPClient client = new HTTPClient();
            int code = 0;
            client.onReceivedHttpError += (request, statusCode, content) => code = statusCode;
            Assert.Null(client.GetRequest("http://127.0.0.1:" + Peer.FreePort() + "/", null));
            Assert.Equal(-1, code);
        }

        [Fact]
        public void HttpsClientRefusesACertificateThatNothingTrusts()
        {
            using (Peer peer = new Peer())
            {
                Task.Run(() => peer.Accept(Peer.Certificate()));
                HTTPSClient client = new HTTPSClient();
                int code = 0;
                string content = null;
                client.onReceivedHttpError += (request, statusCode, text) => { code = statusCode; content = text; };
                Assert.Null(client.GetRequest("https://127.0.0.1:" + peer.Port + "/", null));
                Assert.Equal(-1, code);
                Assert.Contains("certificate", content);
            }
        }

        [Fact]
        public void UpnpDiscovererFindsTheDeviceThatAnswersItsSearch()
        {
            using (UdpClient responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (HttpListener listener = new HttpListener())
            {
                string url = Serve(listener, context => context.Response.OutputStream.Write(Encoding.ASCII.GetBytes(
                    "<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>urn:amp</deviceType>"
                    + "<friendlyName>Den Amp</friendlyName><manufacturer>AudioControl</manufacturer><manufacturerURL>u</manufacturerURL>"
                    + "<modelDescription>d</modelDescription><modelName>D2800</modelName><modelNumber>1</modelNumber>"
                    + "<serialNumber>2</serialNumber><UDN>uuid:3</UDN></device></root>")));
                Environment.SetEnvironmentVariable("CRESTRON_UDP_REMOTE", "127.0.0.1:" + ((IPEndPoint)responder.Client.LocalEndPoint).Port);
                UpnpDiscoverer discoverer = new UpnpDiscoverer();
                try
                {
                    UpnpDevice found = null;
                    discoverer.OnDiscovery += device => found = device;
                    discoverer.StartDiscovery("upnp:rootdevice");

                    responder.Client.ReceiveTimeout = 5000;
                    IPEndPoint from = null;
                    Assert.StartsWith("M-SEARCH * HTTP/1.1", Ascii(responder.Receive(ref from)));
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nLOCATION: " + url + "description.xml\r\n\r\n");
                    responder.Send(reply, reply.Length, from);

                    Peer.WaitFor(() => found != null);
                    Assert.Equal("Den Amp", found.FriendlyName);
                    Assert.Equal("D2800", found.ModelName);
                    Assert.Equal("127.0.0.1", found.Ip);
                }
                finally
                {
                    discoverer.StopDiscovery();
                    Environment.SetEnvironmentVariable("CRESTRON_UDP_REMOTE", null);
                }
            }
        }

        [Fact]
        public void DebugConsoleCommandsChangeWhatReachesTheLogger()
        {
            List<string> log = new List<string>();
            Janus.Debug.Debug.DBG.CustomLogger = log.Add;
            Janus.Debug.Debug debug = new Janus.Debug.Debug("Tests.Sub");
            try
            {
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "print", "on" });
                Assert.Contains(log, line => line.StartsWith("C# Software Version: "));

                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "level", "4" });
                debug.v("verbose line");
                Assert.Contains(log, line => line.EndsWith("V verbose line"));

                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "level", "1" });
                debug.i("info line");
                Assert.DoesNotContain(log, line => line.Contains("info line"));

                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "subsystems", "-Tests*" });
                debug.e("error line");
                Assert.DoesNotContain(log, line => line.Contains("error line"));

                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "status" });
                Assert.Contains("Debug level: 1", log);
                Assert.Contains("Debug subsystem pattern: -Tests*", log);
            }
            finally
            {
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "subsystems", "*" });
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "level", "0" });
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "print", "off" });
                Janus.Debug.Debug.DBG.CustomLogger = null;
            }
        }
    }
}
