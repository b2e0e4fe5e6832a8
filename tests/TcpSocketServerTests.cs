using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RainbowTcpTunnelSrv;
using Xunit;

namespace RainbowTcpTunnelSrv.Tests
{
    public class TcpSocketServerTests
    {
        // One method, in order, since the servers share the static link status.
        [Fact]
        public void TunnelsThroughStartAndRefusesRequestsAfterTheLinkWasLost()
        {
            var controller = new TcpListener(IPAddress.Loopback, 0);
            controller.Start();
            int controllerPort = ((IPEndPoint)controller.LocalEndpoint).Port;
            // Without X-Climatix-RequestId, so it goes with the default id.
            string defaultIdRequest = "GET / HTTP/1.1\r\nX-Climatix-Port: " + controllerPort + ";\r\n\r\n";
            byte[] reply = Enumerable.Range(0, 3000).Select(i => (byte)('a' + i % 26)).ToArray();
            Task served = Serve(controller, reply, 0);

            var statuses = new BlockingCollection<TcpSocketChangeStatus>();
            var first = new TcpSocketServer { IpAddress = "127.0.0.1" };
            first.TcpSocketChangeStatus += (sender, e) => statuses.Add(e.TcpSocketStatus);
            int firstPort = FreePort();
            first.Start(firstPort, 0, "TCP", "127.0.0.1", 2);
            try
            {
                byte[] tunnelled = Request(firstPort, "GET / HTTP/1.1\r\nX-Climatix-Port: " + controllerPort + ";\r\nX-Climatix-RequestId: 7;\r\n\r\n");
                Assert.Equal(reply, tunnelled);
                Assert.True(served.Wait(5000));
                WaitFor(statuses, TcpSocketChangeStatus.Running);

                string formatError = null;
                try { ushort.Parse("abc"); } catch (FormatException ex) { formatError = ex.Message; }
                Assert.Equal(formatError, Encoding.ASCII.GetString(Request(firstPort, "GET / HTTP/1.1\r\nX-Climatix-Port: abc;\r\n\r\n")));

                // A body that comes after the headers in a later packet is forwarded with them.
                served = Serve(controller, null, 0);
                Assert.EndsWith("\r\n\r\nbody", Encoding.ASCII.GetString(Request(firstPort,
                    "POST / HTTP/1.1\r\nX-Climatix-Port: " + controllerPort + ";\r\nContent-Length: 4\r\n\r\n", "body")));

                // A client that resets before its reply is sent does not end the server: the
                // requests below still get through.
                served = Serve(controller, reply, 500);
                using (var client = new TcpClient("127.0.0.1", firstPort))
                {
                    byte[] request = Encoding.ASCII.GetBytes(defaultIdRequest);
                    client.GetStream().Write(request, 0, request.Length);
                    Thread.Sleep(200);
                    client.LingerState = new LingerOption(true, 0);
                }
                Assert.True(served.Wait(5000));

                // A reply that comes after the 2 s timeout is not returned to the next request with
                // the same (default) id.
                served = Serve(controller, Encoding.ASCII.GetBytes("late"), 3000);
                Assert.Empty(Request(firstPort, defaultIdRequest));
                Assert.True(served.Wait(5000));
                Thread.Sleep(300);
                served = Serve(controller, Encoding.ASCII.GetBytes("fresh"), 0);
                Assert.Equal("fresh", Encoding.ASCII.GetString(Request(firstPort, defaultIdRequest)));
            }
            finally
            {
                first.Stop();
                controller.Stop();
            }
            // Stop and the end of StartListening each disconnect the link.
            WaitFor(statuses, TcpSocketChangeStatus.Unknown);
            WaitFor(statuses, TcpSocketChangeStatus.Unknown);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", firstPort).Close());

            var second = new TcpSocketServer { IpAddress = "127.0.0.1" };
            second.TcpSocketChangeStatus += (sender, e) => statuses.Add(e.TcpSocketStatus);
            int secondPort = FreePort();
            second.Start(secondPort, 0, "TCP", "127.0.0.1", 10);
            try
            {
                Assert.Equal("Connection with controller has been lost. Please try again later.",
                    Encoding.ASCII.GetString(Request(secondPort, defaultIdRequest)));
                WaitFor(statuses, TcpSocketChangeStatus.Stopped);
            }
            finally
            {
                second.Stop();
            }
        }

        // Plays the controller's web port for one request: reads it, waits delay ms and answers with
        // reply, or with the request itself when reply is null.
        private static Task Serve(TcpListener controller, byte[] reply, int delay)
        {
            return Task.Run(() =>
            {
                using (var client = controller.AcceptTcpClient())
                using (var stream = client.GetStream())
                using (var received = new MemoryStream())
                {
                    stream.CopyTo(received);
                    Thread.Sleep(delay);
                    byte[] answer = reply ?? received.ToArray();
                    stream.Write(answer, 0, answer.Length);
                }
            });
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitFor(BlockingCollection<TcpSocketChangeStatus> statuses, TcpSocketChangeStatus expected)
        {
            Assert.True(statuses.TryTake(out var status, 5000), "no status event");
            Assert.Equal(expected, status);
        }

        // Start returns before the server listens, so the client retries for a while. Each part after
        // the first is sent 200 ms after the one before.
        private static byte[] Request(int port, params string[] parts)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    using (var stream = client.GetStream())
                    using (var received = new MemoryStream())
                    {
                        for (int i = 0; i < parts.Length; i++)
                        {
                            if (i > 0)
                            {
                                Thread.Sleep(200);
                            }
                            byte[] request = Encoding.ASCII.GetBytes(parts[i]);
                            stream.Write(request, 0, request.Length);
                        }
                        stream.CopyTo(received);
                        return received.ToArray();
                    }
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(50);
                }
            }
        }
    }
}
