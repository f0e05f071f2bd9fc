/*
 * A loopback TCP server that accepts one client at a time for the tests, with optional TLS using a
 * freshly made self-signed certificate. ReadUntil reads byte by byte so nothing past the
 * terminator is consumed, which leaves later bytes for the next read. WaitFor polls a condition
 * every 10 ms and fails the test at a deadline; the tests use it to wait for events raised on
 * other threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Debug's settings and the host's log are static: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AVSwitchHome.Tests
{
    /// <summary>The other end of a test's connection: a TCP server on 127.0.0.1, on a port of its own.</summary>
    internal sealed class Peer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads back.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;

        public Peer()
        {
            _listener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public Stream Stream { get; private set; }

        /// <summary>Waits for the client; with a certificate, speaks TLS with it.</summary>
        public void Accept(X509Certificate2 certificate = null)
        {
            // Gives up after five seconds with a failed assertion rather than blocking the test.
            Task<TcpClient> accept = _listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(5000), "no connection came");
            _client = accept.Result;
            // Reads then fail after five seconds instead of blocking, which ends ReadUntil and
            // Serve's loop.
            _client.ReceiveTimeout = 5000;
            Stream = _client.GetStream();
            if (certificate != null)
            {
                SslStream ssl = new SslStream(Stream);
                // This blocks until the client completes its side of the handshake.
                ssl.AuthenticateAsServer(certificate);
                Stream = ssl;
            }
        }

        public string ReadUntil(string end)
        {
            StringBuilder text = new StringBuilder();
            // Checks the ending after each byte, so ReadUntil("\r\n\r\n") returns the whole
            // header, blank line included.
            while (!text.ToString().EndsWith(end))
            {
                int b = Stream.ReadByte();
                Assert.True(b >= 0, "closed before " + end);
                // Each byte is turned into the char of the same value, which matches ASCII for the
                // text these tests exchange.
                text.Append((char)b);
            }
            return text.ToString();
        }

        public void Send(string text)
        {
            Stream.Write(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>Answers each command line, as an amplifier would, and records it.</summary>
        public List<string> Serve(Func<string, string> answer)
        {
            // Serve accepts the client itself, so the caller must not call Accept first.
            Accept();
            List<string> commands = new List<string>();
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        string command = ReadUntil("\r").TrimEnd('\r');
                        lock (commands)
                        {
                            commands.Add(command);
                        }
                        // Each answer is the command echoed with its carriage return, followed by
                        // the answer function's text for that command.
                        Send(command + "\r" + answer(command));
                    }
                }
                catch (Exception)
                {
                    // the client went
                }
            });
            return commands;
        }

        public void Dispose()
        {
            if (_client != null)
            {
                // Closing the client also closes the stream the tests read and write.
                _client.Dispose();
            }
            _listener.Stop();
        }

        public static X509Certificate2 Certificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Valid from a day before now to a day after, so small clock differences do not
                // make it not yet valid or expired.
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    // Exported and loaded again as PKCS#12, so the returned certificate carries
                    // its private key after the first one is disposed.
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        public static int FreePort()
        {
            // The port is released when the peer is disposed, so nothing is listening on it when
            // the caller uses it.
            using (Peer peer = new Peer())
            {
                return peer.Port;
            }
        }

        /// <summary>Waits, up to a deadline, for an asynchronous result.</summary>
        public static void WaitFor(Func<bool> condition, int ms = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The deadline is checked before each sleep, so a condition that never holds fails
                // within about ms plus one 10 ms poll.
                Assert.True(watch.ElapsedMilliseconds < ms, "timed out");
                Thread.Sleep(10);
            }
        }
    }
}
