using RAINBOWCOMHANDLERLib;

namespace RainbowTcpTunnelSrv
{
    public partial class TcpSocketServer
    {
        /// <summary>
        /// Creates the COM link once, with the target settings and the event handlers. With connect
        /// set it counts the try and connects synchronously, so the link is up when this returns.
        /// </summary>
        private void InitCom(bool connect)
        {
            if (_oCom == null)
            {
                _oCom = new RainbowCommunication();
                _oCom.InterfaceType = TargetInterfaceType;
                _oCom.InterfaceParameter = TargetInterfaceParameters;
                _oCom.TargetType = TargetType;
                _oCom.Status += TcpSocketServer_Status;
                _oCom.ReceiveReponse += TcpSocketServer_ReceiveReponse;
                _oCom.ReceiveRaw += TcpSocketServer_ReceiveRaw;
            }
            if (connect)
            {
                _connectionTries++;
                _oCom.Connect(false);
            }
        }
    }
}
