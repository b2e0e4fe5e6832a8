using System;
using log4net.Config;
using RainbowTcpTunnelSrv;

namespace TunnelHost
{
    /// <summary>
    /// Does the part of a COM client: starts the tunnel, prints its status changes and stops it on Enter.
    /// Arguments: listen address, local port, target type, interface type, interface parameter, timeout seconds.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            var server = new TcpSocketServer { IpAddress = args[0] };
            server.TcpSocketChangeStatus += (sender, e) => Console.WriteLine("Status: {0}", e.TcpSocketStatus);
            server.Start(int.Parse(args[1]), int.Parse(args[2]), args[3], args[4], int.Parse(args[5]));
            Console.WriteLine("Listening on {0}:{1}; press Enter to stop.", args[0], args[1]);
            Console.ReadLine();
            server.Stop();
        }
    }
}
