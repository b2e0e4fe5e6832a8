using RAINBOWCOMHANDLERLib;
using System;
using System.Threading;

namespace RainbowTcpTunnelSrv
{
    public partial class TcpSocketServer : ITcpSocketServer
    {
        /// <summary>
        /// The entry point of COM clients: takes the local port, the controller link's settings and
        /// the reply timeout, and serves on a background thread so that the caller goes on.
        /// </summary>
        public void Start(Int32 localPort, Int32 targetType, String interfaceType, String interfaceParameters, Int32 timeoutSeconds)
        {
            Port = localPort;
            TargetType = targetType;
            TargetInterfaceType = interfaceType;
            TargetInterfaceParameters = interfaceParameters;
            _timeoutSeconds = timeoutSeconds;
            new Thread(StartListening) { IsBackground = true }.Start();
        }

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
