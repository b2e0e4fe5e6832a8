/*
 * Holds one controller reply: its request id, a completion flag and payload fragments in arrival
 * order.
 */
using System.Collections.Generic;

namespace RainbowTcpTunnelSrv
{
    class TcpSocketResponse
    {
        public ushort RequestId { get; set; }
        public bool Completed { get; set; }
        public List<byte[]> Data { get; set; }
    }
}
