// Stand-in for the RainbowComHandler COM server, which can't be had on this machine. It is not the
// controller link: it carries each request straight to a TCP port on the host named by
// InterfaceParameter, which plays the controller's web port, and hands the reply back as raw frames.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using RainbowTcpTunnelSrv;

namespace RAINBOWCOMHANDLERLib
{
    public interface IRainbowComConfiguration
    {
    }

    public interface IRainbowComTransport
    {
    }

    public class RainbowCommunication : IRainbowComConfiguration2, IRainbowComTransport2
    {
        private const int MaxSendData = 1024;

        private volatile bool _connected;

        public event _IRainbowComTransportEvent_StatusEventHandler Status;
        // Declared because the server subscribes to it; the stand-in does not raise it.
        public event _IRainbowComTransportEvent_ReceiveReponseEventHandler ReceiveReponse;
        public event _IRainbowComTransportEvent_ReceiveRawEventHandler ReceiveRaw;

        public string InterfaceType { get; set; }
        // The host where the controller's ports are reached.
        public string InterfaceParameter { get; set; }
        public int TargetType { get; set; }

        /// <summary>
        /// The link is up at once, whether asked for asynchronously or not.
        /// </summary>
        public void Connect(bool Async = true)
        {
            _connected = true;
            Status?.Invoke(2);
        }

        public void Disconnect(bool Force = true)
        {
            _connected = false;
            Status?.Invoke(3);
        }

        public bool IsConnected()
        {
            return _connected;
        }

        public int GetMaxSendData()
        {
            return MaxSendData;
        }

        /// <summary>
        /// Data is a 14-byte header (word 5 the port, word 6 the request id) followed by the request.
        /// The request is relayed on a worker task; Info is not used.
        /// </summary>
        public unsafe void SendDataRaw(int Infolen, ref byte Info, int Datalen, ref byte Data)
        {
            byte[] frame = new byte[Datalen];
            fixed (byte* data = &Data)
            {
                Marshal.Copy((IntPtr)data, frame, 0, Datalen);
            }
            Task.Factory.StartNew(() => Relay(frame));
        }

        /// <summary>
        /// Writes the request to the port, reads the reply until the peer closes and raises ReceiveRaw
        /// once per fragment; word 5 is zero on the last one. Nothing is raised when the port can't be
        /// reached.
        /// </summary>
        private void Relay(byte[] frame)
        {
            SubSystemHeader request = SubSystemHeader.FromBytes(frame);
            byte[] reply;
            try
            {
                using (TcpClient client = new TcpClient(InterfaceParameter, request.Par1))
                using (NetworkStream stream = client.GetStream())
                using (MemoryStream received = new MemoryStream())
                {
                    stream.Write(frame, SubSystemHeader.HeaderLengthBytes, frame.Length - SubSystemHeader.HeaderLengthBytes);
                    client.Client.Shutdown(SocketShutdown.Send);
                    stream.CopyTo(received);
                    reply = received.ToArray();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                return;
            }

            int offset = 0;
            do
            {
                int length = Math.Min(MaxSendData, reply.Length - offset);
                SubSystemHeader header = new SubSystemHeader
                {
                    DataLengthBytes = (ushort)length,
                    SubSystem = SubSystemHeader.SubSystems.TcpTunnel,
                    Req = SubSystemHeader.Requests.TcpTunnel.ReceiveData,
                    Par1 = (ushort)(offset + length < reply.Length ? 1 : 0),
                    Par2 = request.Par2
                };
                object info = new byte[0];
                object data = header.GetBytes().Concat(reply.Skip(offset).Take(length)).ToArray();
                ReceiveRaw?.Invoke(ref info, ref data);
                offset += length;
            }
            while (offset < reply.Length);
        }
    }
}
