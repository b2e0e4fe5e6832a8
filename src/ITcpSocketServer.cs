/*
 * Declares a COM-visible dual interface letting COM clients start the server on a local port and
 * later stop it.
 */
using System;
using System.Runtime.InteropServices;

namespace RainbowTcpTunnelSrv {
  [ComVisible(true)]
  [Guid("20C4339B-EDD6-46E4-AA4E-C86181B30737")]
  [InterfaceType(ComInterfaceType.InterfaceIsDual)]
  public interface ITcpSocketServer {
    void Start(Int32 localPort, Int32 targetType, String interfaceType, String interfaceParameters, Int32 timeoutSeconds);
    void Stop();
  }
}
