/*
 * Exercises the communication clients against real loopback endpoints that each test stands up
 * itself: a Peer TCP server, a bound UdpClient, or an HttpListener driven by Serve. Each test
 * drives the client under test, then checks both the bytes that reach the far end and the events
 * the client raises. Results that arrive on other threads are polled with Peer.WaitFor, so a
 * missing event fails as a timeout instead of hanging. The WebSocket tests script the upgrade
 * answer and build frames by hand. The HTTP tests check digest answers with DigestMatches. The
 * discovery and debug tests change process-wide state and restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Janus.Comms;
using Janus.Discovery;
using Xunit;

namespace AVSwitchHome.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Every peer in these tests encodes its text as ASCII, so payloads from events are decoded
        /// the same way before comparing.
        /// </summary>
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
                // The last argument becomes the request path, as the GET line checked below shows.
                socket.Initialise("127.0.0.1", peer.Port, 4096, "/events");
                socket.Connect();
                // Accept blocks for up to five seconds for the client's connection, so Connect has
                // to be called before it.
                peer.Accept();

                Assert.StartsWith("GET /events HTTP/1.1\r\n", peer.ReadUntil("\r\n\r\n"));
                peer.Send("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n\r\n");
                // The status event turns true only after the 101 answer, so waiting here keeps the
                // data frame from being sent before the handshake ends.
                Peer.WaitFor(() => connected);

                socket.SendData(Encoding.ASCII.GetBytes("hello"));
                // A masked client frame carrying five bytes is 2 header bytes, a 4-byte mask key
                // and 5 payload bytes: 2 + 4 + 5 = 11.
                byte[] frame = new byte[11];
                peer.Stream.ReadExactly(frame);
                // 0x81 is the FIN bit with the text opcode 1; 0x80 | 5 is the mask bit with a
                // payload length of 5, as WebSocket framing defines them.
                Assert.Equal(new byte[] { 0x81, 0x80 | 5 }, frame.Take(2));
                // Unmasks the payload: payload byte i is XORed with key byte i mod 4, and the key
                // sits at bytes 2 to 5. For example, the last payload byte (frame[10], i = 4) uses
                // key byte frame[2 + 0].
                Assert.Equal("hello", new string(Enumerable.Range(0, 5).Select(i => (char)(frame[6 + i] ^ frame[2 + i % 4])).ToArray()));

                // Server frames go out unmasked: 0x81 for a final text frame, length 2, then the
                // two payload bytes.
                peer.Stream.Write(new byte[] { 0x81, 2, (byte)'h', (byte)'i' });
                Peer.WaitFor(() => received == "hi");
            }
        }

        [Fact]
        public void WebSocketConnectsAgainAfterARefusedUpgradeAndADisconnection()
        {
            using (Peer peer = new Peer())
            {
                WebSocket socket = new WebSocket();
                List<string> received = new List<string>();
                // The list is locked because the event adds to it while WaitFor and the final
                // assertion read it from the test thread.
                socket.onReceivedFromNetwork += data => { lock (received) { received.Add(Ascii(data)); } };
                socket.Initialise("127.0.0.1", peer.Port, 4096, "/events");

                // a disconnection before the answer, with no status listener
                socket.Connect();
                peer.Accept();
                peer.ReadUntil("\r\n\r\n");
                // Disconnect comes while the client is still waiting for the upgrade answer; the
                // later sections check that this leaves the socket able to connect again.
                socket.Disconnect();

                // a refused upgrade closes the connection
                bool closed = false;
                // Using |= keeps the flag true once a DISCONNECTED status is seen, even if later
                // status changes report other states.
                socket.SocketStatusChange += (source, status) => closed |= status == Janus.Comms.Socket.J_SocketStatus.DISCONNECTED;
                socket.Connect();
                peer.Accept();
                peer.ReadUntil("\r\n\r\n");
                peer.Send("HTTP/1.1 404 Not Found\r\n\r\n");
                // ReadByte returns -1 only when the client has closed its end, which shows the 404
                // ended the connection.
                Assert.Equal(-1, peer.Stream.ReadByte());
                Peer.WaitFor(() => closed);

                // the next try asks once, and a frame in the same read as the answer arrives
                socket.Connect();
                peer.Accept();
                peer.ReadUntil("\r\n\r\n");
                // The 101 answer and a frame are written in one call, so the frame can arrive in
                // the same read as the header and still has to be delivered.
                peer.Stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\n\r\n").Concat(new byte[] { 0x81, 2, (byte)'h', (byte)'i' }).ToArray());
                Peer.WaitFor(() => MessageHandlerTests.Has(received, "hi"));
                socket.SendData(Encoding.ASCII.GetBytes("x"));
                // Had the client asked for the upgrade a second time, this byte would be the 'G'
                // of another GET rather than the 0x81 of a data frame.
                Assert.Equal(0x81, peer.Stream.ReadByte());

                // after a disconnection, with no status listener, each frame comes once
                socket.Disconnect();
                socket.Connect();
                peer.Accept();
                peer.ReadUntil("\r\n\r\n");
                peer.Send("HTTP/1.1 101 Switching Protocols\r\n\r\n");
                peer.Stream.Write(new byte[] { 0x81, 2, (byte)'y', (byte)'o' });
                peer.Stream.Write(new byte[] { 0x81, 2, (byte)'g', (byte)'o' });
                Peer.WaitFor(() => MessageHandlerTests.Has(received, "go"));
                lock (received)
                {
                    // The exact list shows that no frame was raised twice across the refused
                    // attempt, the disconnections and the reconnections.
                    Assert.Equal(new[] { "hi", "yo", "go" }, received);
                }
            }
        }

        /// <summary>
        /// Shared by the TCP and TLS tests: with a certificate the peer wraps the connection in
        /// TLS, and with null it stays plain TCP. It checks a round trip, that closing the peer's
        /// stream raises a false status, and that the same client object can connect again to the
        /// same listener.
        /// </summary>
        private static void Exchange(SocketClient client, X509Certificate2 certificate)
        {
            using (Peer peer = new Peer())
            {
                // Starting at null rather than false means the later wait for false can only pass
                // once a real disconnection status has been raised.
                bool? connected = null;
                string received = "";
                client.onConnectionStatusChanged += c => connected = c;
                // Appending keeps the whole reply even if "pong" is delivered in more than one
                // piece.
                client.onReceivedFromNetwork += data => received += Ascii(data);
                client.ConnectTo("127.0.0.1", peer.Port);
                peer.Accept(certificate);
                Peer.WaitFor(() => connected == true);

                client.SendData(Encoding.ASCII.GetBytes("ping"));
                Assert.Equal("ping", peer.ReadUntil("ping"));
                peer.Send("pong");
                Peer.WaitFor(() => received == "pong");

                // Disposing the stream closes the connection from the peer's side.
                peer.Stream.Dispose();
                Peer.WaitFor(() => connected == false);

                // the client connects again after the drop
                client.ConnectTo("127.0.0.1", peer.Port);
                // The listener is still running, so the same Peer accepts the second connection.
                peer.Accept(certificate);
                Peer.WaitFor(() => connected == true);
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
            // Binding to port 0 lets the system pick a free port; the test reads that port back
            // from LocalEndPoint.
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                UDP udp = new UDP();
                string received = null;
                udp.DataRX += (socket, data) => received = Ascii(data);
                udp.ConnectTo("127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port);
                udp.SendData(Encoding.ASCII.GetBytes("hello"));

                // With a timeout, Receive throws after five seconds instead of blocking the test
                // forever.
                peer.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                Assert.Equal("hello", Ascii(peer.Receive(ref from)));
                // Replying to the address the datagram came from checks that the client listens on
                // the endpoint it sent from.
                peer.Send(Encoding.ASCII.GetBytes("back"), 4, from);
                Peer.WaitFor(() => received == "back");
                udp.Dispose();
            }
        }

        /// <summary>Serves each request with the answer function on a listener of its own; returns its URL.</summary>
        private static string Serve(HttpListener listener, Action<HttpListenerContext> answer)
        {
            // HttpListener only accepts prefixes that end in a slash.
            string url = "http://127.0.0.1:" + Peer.FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // The background loop serves one request at a time for as long as the listener runs;
            // the response is closed after the answer function has written to it.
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

        /// <summary>Whether an Authorization header holds the digest answer of user and pass for the method.</summary>
        private static bool DigestMatches(string method, string authorization)
        {
            if (!authorization.StartsWith("Digest "))
            {
                return false;
            }
            // The pattern takes every name=value pair, quoted or not, with each value ending at a
            // quote or comma. For example, realm="r", nc=00000001 gives realm → r and nc →
            // 00000001.
            Dictionary<string, string> field = Regex.Matches(authorization, "(\\w+)=\"?([^\",]*)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            // Digest hashes are compared as lower-case hex MD5 strings.
            Func<string, string> md5 = text => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
            // With qop, the hashed middle part is nonce:nc:cnonce:qop; without qop it is just the
            // nonce, which is the older digest form.
            string qop = field.ContainsKey("qop") ? ":" + field["nc"] + ":" + field["cnonce"] + ":" + field["qop"] : "";
            // The expected response is md5(HA1:nonce[:nc:cnonce:qop]:HA2), where HA1 = md5("user:"
            // + realm + ":pass") and HA2 = md5(method + ":" + uri). The user and password match
            // those given to Initialise.
            return field["response"] == md5(md5("user:" + field["realm"] + ":pass") + ":" + field["nonce"] + qop + ":" + md5(method + ":" + field["uri"]));
        }

        [Fact]
        public void HttpClientAnswersDigestKeepsTheSessionAndPosts()
        {
            // Each request adds one entry: the method, the first word of its Authorization header,
            // and its Cookie header.
            List<string> seen = new List<string>();
            using (HttpListener listener = new HttpListener())
            {
                string url = Serve(listener, context =>
                {
                    string authorization = context.Request.Headers["Authorization"] ?? "";
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // Split(' ')[0] gives the scheme word, such as Digest or Basic, or an empty
                    // string when there was no header.
                    seen.Add(context.Request.HttpMethod + " " + authorization.Split(' ')[0] + " " + context.Request.Headers["Cookie"]);
                    // /data is never challenged, so a request to it passes with any credentials or
                    // none.
                    if (context.Request.Url.AbsolutePath != "/data" && !DigestMatches(context.Request.HttpMethod, authorization))
                    {
                        // a usual challenge: spaces after commas, a padded nonce, a list of qop; /old's has no qop
                        context.Response.StatusCode = 401;
                        context.Response.AddHeader("WWW-Authenticate", context.Request.Url.AbsolutePath == "/login"
                            ? "Digest realm=\"r\", nonce=\"bj0=\", qop=\"auth,auth-int\"" : "Digest realm=\"r\", nonce=\"n\"");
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

                // seen[0] is the first GET, which gets the 401; seen[1] is the retry carrying the
                // digest answer.
                Assert.Equal("welcome", client.GetRequest(url + "login", null));
                Assert.StartsWith("GET Digest", seen[1]);
                Assert.Equal("echo", client.PostRequest(url + "data", "echo"));
                // After the login, the POST to /data carries Basic credentials and the cookie set
                // by /login.
                Assert.Equal("POST Basic session_id=s42", seen[2]);
                // /old's challenge has no qop, so this request only succeeds if the client uses
                // the plain digest form that DigestMatches checks.
                Assert.Equal("again", client.PostRequest(url + "old", "again"));
            }
        }

        [Fact]
        public void HttpClientReportsARefusedConnectionAsMinusOne()
        {
            HTTPClient client = new HTTPClient();
            int code = 0;
            client.onReceivedHttpError += (request, statusCode, content) => code = statusCode;
            // FreePort returns a port whose listener has already stopped, so the connection is
            // refused; the client returns null and reports -1 through the error event.
            Assert.Null(client.GetRequest("http://127.0.0.1:" + Peer.FreePort() + "/", null));
            Assert.Equal(-1, code);
        }

        [Fact]
        public void HttpsClientRefusesACertificateThatNothingTrusts()
        {
            using (Peer peer = new Peer())
            {
                // Accept runs on its own task because the server side of the TLS handshake blocks
                // until the client, running on the test thread, takes part.
                Task.Run(() => peer.Accept(Peer.Certificate()));
                HTTPSClient client = new HTTPSClient();
                int code = 0;
                string content = null;
                client.onReceivedHttpError += (request, statusCode, text) => { code = statusCode; content = text; };
                Assert.Null(client.GetRequest("https://127.0.0.1:" + peer.Port + "/", null));
                Assert.Equal(-1, code);
                // The error text handed to the event has to mention the certificate, which tells
                // this failure apart from a refused connection.
                Assert.Contains("certificate", content);
            }
        }

        [Fact]
        public void UpnpDiscovererFindsTheDeviceThatAnswersItsSearch()
        {
            // The responder plays the device: it receives the search and sends the replies that
            // point to the descriptions.
            using (UdpClient responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (HttpListener listener = new HttpListener())
            {
                // each description is named by its path; partial's lacks the serial number
                string url = Serve(listener, context =>
                {
                    // The friendly name comes from the path, so /den yields "den".
                    string name = context.Request.Url.AbsolutePath.Trim('/');
                    context.Response.OutputStream.Write(Encoding.ASCII.GetBytes(
                        "<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>urn:amp</deviceType>"
                        + "<friendlyName>" + name + "</friendlyName><manufacturer>AudioControl</manufacturer><manufacturerURL>u</manufacturerURL>"
                        + "<modelDescription>d</modelDescription><modelName>D2800</modelName><modelNumber>1</modelNumber>"
                        + (name == "partial" ? "" : "<serialNumber>2</serialNumber>") + "<UDN>uuid:3</UDN></device></root>"));
                });
                // Set so that the discoverer sends its search to the responder; the environment is
                // process-wide, so finally clears it.
                Environment.SetEnvironmentVariable("CRESTRON_UDP_REMOTE", "127.0.0.1:" + ((IPEndPoint)responder.Client.LocalEndPoint).Port);
                UpnpDiscoverer discoverer = new UpnpDiscoverer();
                try
                {
                    List<UpnpDevice> found = new List<UpnpDevice>();
                    discoverer.OnDiscovery += device => { lock (found) { found.Add(device); } };
                    Func<string[]> names = () => { lock (found) { return found.Select(device => device.FriendlyName).ToArray(); } };
                    responder.Client.ReceiveTimeout = 5000;
                    // Reads one M-SEARCH, then sends one unicast reply per path, each with a
                    // LOCATION that points at the description server.
                    Action<string[]> answer = paths =>
                    {
                        IPEndPoint from = null;
                        Assert.StartsWith("M-SEARCH * HTTP/1.1", Ascii(responder.Receive(ref from)));
                        foreach (string path in paths)
                        {
                            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nLOCATION: " + url + path + "\r\n\r\n");
                            responder.Send(reply, reply.Length, from);
                        }
                    };

                    // a description that lacks an element is no discovery
                    discoverer.StartDiscovery("upnp:rootdevice");
                    answer(new[] { "partial", "den" });
                    Peer.WaitFor(() => names().Contains("den"));
                    // Of the two replies, only den counts as found, because partial's description
                    // is incomplete.
                    Assert.Equal(new[] { "den" }, names());
                    Assert.Equal("D2800", found[0].ModelName);
                    Assert.Equal("127.0.0.1", found[0].Ip);

                    // stopped and started again, each answer is one discovery
                    discoverer.StopDiscovery();
                    discoverer.StartDiscovery("upnp:rootdevice");
                    answer(new[] { "den", "other" });
                    Peer.WaitFor(() => names().Contains("other"));
                    // den is found again after the restart, so devices found before StopDiscovery
                    // are not held back as duplicates.
                    Assert.Equal(new[] { "den", "den", "other" }, names());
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
            // The logger is static, so finally sets it back to null.
            Janus.Debug.Debug.DBG.CustomLogger = log.Add;
            Janus.Debug.Debug debug = new Janus.Debug.Debug("Tests.Sub");
            try
            {
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "print", "on" });
                // Turning printing on writes a version line to the logger.
                Assert.Contains(log, line => line.StartsWith("C# Software Version: "));

                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "level", "4" });
                debug.v("verbose line");
                // At level 4 a verbose line is logged, ending with the level letter V before the
                // text.
                Assert.Contains(log, line => line.EndsWith("V verbose line"));

                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "level", "1" });
                debug.i("info line");
                // At level 1 an info line is filtered out.
                Assert.DoesNotContain(log, line => line.Contains("info line"));

                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "subsystems", "-Tests*" });
                debug.e("error line");
                // The pattern -Tests* leaves out the Tests.Sub subsystem, so even an error line is
                // dropped.
                Assert.DoesNotContain(log, line => line.Contains("error line"));

                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "status" });
                Assert.Contains("Debug level: 1", log);
                // The status command reports the current level and subsystem pattern as separate
                // log lines.
                Assert.Contains("Debug subsystem pattern: -Tests*", log);

                // a rolling trace raised to more blocks than it was made with goes on in the blocks it has
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "print", "off" });
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "rolling", "on" });
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "subsystems", "*,rolling_trace_blocks=60" });
                // There is no assertion after the loop; the test passes as long as writing all
                // these lines into the enlarged rolling trace raises nothing.
                for (int i = 0; i < 51000; i++)
                {
                    debug.e("trace line");
                }
            }
            finally
            {
                // Resets every setting the test changed, so later tests start from the defaults.
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "rolling", "off" });
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "subsystems", "*" });
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "level", "0" });
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "print", "off" });
                Janus.Debug.Debug.DBG.CustomLogger = null;
            }
        }
    }
}
