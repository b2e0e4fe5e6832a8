/*
 * Socket helpers for liveness and the remote port.
 */
using System;
using System.Net.Sockets;

namespace RainbowTcpTunnelSrv {
  internal static class SocketExtensions {
    public static bool IsConnected(this Socket socket) {
      try {
        // Readable with no bytes pending means the peer closed; any exception counts as
        // disconnected.
        return !(socket.Poll(1, SelectMode.SelectRead) && (socket.Available == 0));
      }
      catch (Exception) {
        return false;
      }
    }

    public static UInt16 GetPort(this Socket socket) => Convert.ToUInt16(((System.Net.IPEndPoint) socket.RemoteEndPoint).Port);
  }
}
