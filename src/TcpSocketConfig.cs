/*
 * Plain settings holder for the listening endpoint and the controller target, matching
 * TcpSocketServer's same-named properties.
 */
using System;

namespace RainbowTcpTunnelSrv
{
    public class TcpSocketConfig
    {
        public string IpAddress { get; set; }
        public int Port { get; set; }

        public int TargetType { get; set; }
        public String TargetInterfaceType { get; set; }
        public String TargetInterfaceParameters { get; set; }
    }
}
