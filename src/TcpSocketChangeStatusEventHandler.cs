/*
 * Declares the handler signature for TcpSocketServer's status-change event.
 */
namespace RainbowTcpTunnelSrv
{
    public delegate void TcpSocketChangeStatusEventHandler(object sender, TcpSocketChangeStatusEventArgs e);
}
