/*
 * Tunnels TCP requests to a controller reached over a COM transport. StartListening serves one
 * client at a time: it reads an HTTP-style request until the headers and Content-Length body are
 * in, takes the port and request id from X-Climatix headers, and has Send prefix a 14-byte header
 * and pass the result to SendDataRaw. TcpSocketServer_ReceiveRaw gathers reply fragments per
 * request id in the locked _responses list. StartListening polls that list until the reply
 * completes or times out, writes the reply or an error text back, and closes the client.
 * TcpSocketServer_Status maps transport codes to _currentStatus, which gates forwarding, and
 * raises TcpSocketChangeStatus.
 */
using RAINBOWCOMHANDLERLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography;
using System.IO;
using log4net;

namespace RainbowTcpTunnelSrv
{
    public enum TcpSocketChangeStatus
    {
        Stopped = 0,
        Connecting = 1,
        Starting = 2,
        Running = 3,
        Unknown = 4
    }

    public class TcpSocketChangeStatusEventArgs : EventArgs
    {
        public TcpSocketChangeStatus TcpSocketStatus { get; set; }
    }

    public partial class TcpSocketServer
    {
        /// <summary>
        /// StartListening's accept loop runs while IsConnected is true on this object. Send casts
        /// it to IRainbowComTransport2, and Stop and StartListening's finally cast it to
        /// IRainbowComConfiguration2 to disconnect.
        /// </summary>
        private RainbowCommunication _oCom;

        /// <summary>
        /// Shared by TcpSocketServer_ReceiveRaw and StartListening, and every access locks the list
        /// itself. ReceiveRaw adds an entry only under the lock and only when none exists for that
        /// id, so the list holds at most one entry per id and the SingleOrDefault lookups do not
        /// throw.
        /// </summary>
        List<TcpSocketResponse> _responses = new List<TcpSocketResponse>();
        private readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event TcpSocketChangeStatusEventHandler TcpSocketChangeStatus;

        /// <summary>
        /// Static, so one value serves every instance; it stays Stopped, the zero default, until
        /// the first status callback.
        /// </summary>
        private static TcpSocketChangeStatus _currentStatus;

        private int _connectionTries;

        // How long StartListening waits for the controller's reply; Start sets it.
        private int _timeoutSeconds = 10;

        /// <summary>
        /// An empty IpAddress makes StartListening bind to the first address DNS gives for the
        /// local host name.
        /// </summary>
        public String IpAddress { get; set; }
        public int Port { get; set; }
        public int TargetType { get; set; }
        public String TargetInterfaceType { get; set; }
        public String TargetInterfaceParameters { get; set; }

        /// <summary>
        /// _listener is kept between StartListening calls and reused while still bound;
        /// _socketHandler is the client being served, which Stop also closes.
        /// </summary>
        private Socket _listener;
        private Socket _socketHandler;

        // The request length sent to the controller is a 16-bit value that includes the 14-byte info header.
        private const int MaxRequestLength = ushort.MaxValue - SubSystemHeader.HeaderLengthBytes;

        /// <summary>
        /// Blocks the caller. Each pass accepts, forwards and answers one client before the next
        /// Accept, and the loop ends when the COM link reports disconnected or an exception reaches
        /// the outer catch. Nothing is rethrown, and the finally closes the listener and
        /// disconnects the link, so returning means the server is down.
        /// </summary>
        public void StartListening()
        {
            // Runs before the loop condition, which calls IsConnected on _oCom.
            InitCom(true);
            byte[] bufferData = new byte[0];

            IPAddress serverIP;
            if (!String.IsNullOrEmpty(IpAddress))
            {
                serverIP = IPAddress.Parse(IpAddress);
            }
            else
            {
                IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
                // The first entry may be IPv4 or IPv6 depending on how the name resolves, and the
                // socket's address family follows whichever it is.
                serverIP = ipHostInfo.AddressList[0];
            }

            // Establish the local endpoint for the socket.  
            IPEndPoint localEndPoint = new IPEndPoint(serverIP, Port);

            try
            {
                // Create a TCP/IP socket.  
                if (_listener == null || !_listener.IsBound)
                {
                    _listener = new Socket(serverIP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                    // Bind the socket to the local endpoint and listen for incoming connections.  
                    _listener.Bind(localEndPoint);
                    _listener.Listen(5);
                }
                _socketHandler = null;

                // Start listening for connections.  
                while (_oCom.IsConnected())
                {
                    // Program is suspended while waiting for an incoming connection.  
                    string data = "";
                    bufferData = new byte[0];
                    _logger.Info("Waiting for a client request...");
                    // Blocks until a client connects; Stop closing the listener makes this throw,
                    // which ends the loop through the outer catch.
                    _socketHandler = _listener.Accept();
                    byte[] chunkData;
                    int bytesRec;
                    //get request as bytes from client
                    do
                    {
                        chunkData = new byte[1024];
                        // Returns 0 once the peer closes. The chunk is cut to the bytes actually
                        // read, e.g. 300 of 1024, so only received bytes are appended.
                        bytesRec = _socketHandler.Receive(chunkData);
                        if (bytesRec < 1024) //if less than buffer size - resize
                        {
                            Array.Resize(ref chunkData, bytesRec);
                        }

                        // Reading stops when the peer closes, when the headers and the
                        // Content-Length body after their blank line are in, or once the buffer
                        // passes MaxRequestLength, which is rejected below.
                        Array.Resize(ref bufferData, bufferData.Length + chunkData.Length);
                        System.Buffer.BlockCopy(chunkData, 0, bufferData, bufferData.Length - chunkData.Length, chunkData.Length);
                        // ASCII decoding gives one char per byte, so the string indices used in
                        // RequestLength match byte counts. Bytes above 127 become '?' in this text
                        // only; bufferData keeps them as sent.
                        data += Encoding.ASCII.GetString(chunkData, 0, bytesRec);
                    }
                    while (bytesRec != 0 && bufferData.Length <= MaxRequestLength && bufferData.Length < RequestLength(data));

                    _logger.InfoFormat("Text received : {0}", data);

                    //if no data were received, the text is empty
                    if (data.Length > 0)
                    {
                        // Send data to controller and Send response back to the client.
                        byte[] response = new byte[0];
                        try
                        {
                            // The read loop stops once the buffer passes the limit, so an
                            // oversized request lands here. With the 14-byte header the limit is
                            // 65535 - 14 = 65521 bytes, the most that keeps Send's 16-bit length
                            // word from wrapping.
                            if (bufferData.Length > MaxRequestLength)
                            {
                                throw new Exception(String.Format("Request exceeds the maximum length of {0} bytes.", MaxRequestLength));
                            }

                            ushort port = 80;
                            // The header must come after the request line (index above 0). Its
                            // value runs from after the colon to the first ';', trimmed, so
                            // 'X-Climatix-Port: 8080;' gives 8080. A value that is not a number
                            // from 0 to 65535 makes Parse throw, and the catch returns that
                            // message to the client. Without the header the port is 80.
                            if (data.IndexOf("X-Climatix-Port:", StringComparison.OrdinalIgnoreCase) > 0)
                            {
                                port = ushort.Parse(data.Substring(data.IndexOf("X-Climatix-Port:", StringComparison.OrdinalIgnoreCase) + "X-Climatix-Port:".Length).Split(";".ToCharArray()).First().Trim());
                            }

                            // Parsed the same way and defaulting to 1234. Send writes it into the
                            // header and TcpSocketServer_ReceiveRaw files the reply under it,
                            // which is how the wait below finds this request's reply.
                            ushort requestId = 1234;
                            if (data.IndexOf("X-Climatix-RequestId:", StringComparison.OrdinalIgnoreCase) > 0)
                            {
                                requestId = ushort.Parse(data.Substring(data.IndexOf("X-Climatix-RequestId:", StringComparison.OrdinalIgnoreCase) + "X-Climatix-RequestId:".Length).Split(";".ToCharArray()).First().Trim());
                            }

                            _logger.Info("Forwarding data to controller...");
                            // Forwarding needs the last transport status to have mapped to
                            // Running; otherwise the client gets the lost-connection text.
                            if (_currentStatus == RainbowTcpTunnelSrv.TcpSocketChangeStatus.Running)
                            {
                                // Replies left from earlier requests are dropped, so a late one is
                                // not taken for this one. Error text Send returns goes back to the
                                // client; the reply comes only through ReceiveRaw.
                                lock (_responses) _responses.Clear();
                                // Send returns nothing on success and the error text otherwise;
                                // that text is thrown so the catch answers the client with it.
                                response = Send(bufferData, port, requestId);
                                if (response.Length > 0)
                                {
                                    throw new Exception(Encoding.ASCII.GetString(response));
                                }

                                //Response from controller is asynchronous

                                // Create a token source
                                CancellationTokenSource cts = new CancellationTokenSource();
                                // Hand token to task
                                Task t = Task.Factory.StartNew((state) =>
                                {
                                    // cts.Token reaches the lambda as its state object, not as the
                                    // task's cancellation token, so the loop checks it itself.
                                    var cancellationToken = (CancellationToken)state;
                                    // Polls every 10 ms for a completed reply with this id, until
                                    // cancelled after the reply timeout (10 s unless Start sets it).
                                    while (!cancellationToken.IsCancellationRequested)
                                    {
                                        TcpSocketResponse responseFragment;
                                        lock (_responses) responseFragment = _responses.SingleOrDefault(r => r.RequestId == requestId);
                                        if(responseFragment !=null && responseFragment.Completed){
                                            break;
                                        }
                                        System.Threading.Thread.Sleep(10);
                                    }
                                }, cts.Token);

                                // Waits _timeoutSeconds * 1000 ms, e.g. 10000 ms for the default.
                                // On timeout the cancel stops the polling task, and whatever has
                                // arrived is still used below.
                                if (!t.Wait(_timeoutSeconds * 1000, cts.Token))
                                {
                                    _logger.Warn("The timeout interval elapsed.");
                                    cts.Cancel();
                                }

                                // Response received from controller
                                lock (_responses)
                                {
                                    // Takes the entry whether it is complete, partial after a
                                    // timeout, or absent; if absent, response stays empty and the
                                    // client gets zero bytes. Fragments are joined in arrival
                                    // order and the entry is removed.
                                    var responseData = _responses.SingleOrDefault(r => r.RequestId == requestId);
                                    if (responseData != null)
                                    {
                                        response = responseData.Data.SelectMany(ba => ba).ToArray();
                                        _responses.Remove(responseData);
                                    }
                                }
                                _logger.InfoFormat("Response from controller: {0}", Encoding.ASCII.GetString(response, 0, response.Length));
                                _logger.Info("Forwarding data to client...");
                                bufferData = new byte[0];
                            }
                            else
                            {
                                throw new Exception("Connection with controller has been lost. Please try again later.");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex.Message);
                            // Any failure above, such as a Send error, a bad header or an
                            // oversized request, reaches the client as ASCII message text.
                            response = Encoding.ASCII.GetBytes(ex.Message);
                        }
                        finally
                        {
                            // Every accepted client with data gets exactly one send and is then
                            // closed; a client that has gone away does not end the loop.
                            try
                            {
                                _socketHandler.Send(response);
                                _socketHandler.Shutdown(SocketShutdown.Both);
                            }
                            catch (SocketException ex)
                            {
                                _logger.Error(ex.Message);
                            }
                            _socketHandler.Close();
                            _logger.Info("SocketHandler has been closed.");
                        }
                    }
                    else
                    {
                        // An empty request is only closed.
                        _logger.Warn("Invalid request");
                        _socketHandler.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                // Runs on every exit, so the listener is released and the COM link dropped each
                // time StartListening returns.
                if (_listener != null)
                {
                    if (_listener.IsBound)
                        _listener.Close();
                }
                if (_oCom != null)
                    ((IRainbowComConfiguration2)_oCom).Disconnect(true);
            }
        }

        /// <summary>
        /// Closing the client and listener sockets makes a pending Receive or Accept in
        /// StartListening fail. That ends its loop, and its finally disconnects the COM link again.
        /// </summary>
        public void Stop()
        {
            _logger.Warn("TcpSocketServer.Stop has been invoked.");
            if (_socketHandler != null)
            {
                if (_listener.Connected)
                {
                    _listener.Disconnect(false);
                }
                _socketHandler.Close();
                _logger.Warn("TcpSocketServer Handler has been stopped.");
            }
            if (_listener != null)
            {
                if (_listener.Connected)
                {
                    _listener.Disconnect(false);
                }
                _listener.Close();
                _logger.Warn("TcpSocketServer Listener has been stopped.");
            }
            if (_oCom != null)
            {
                ((IRainbowComConfiguration2)_oCom).Disconnect(true);
                _logger.Warn("COM Handler has been disconnected.");
            }
        }

        /// <summary>
        /// Builds the tunnel frame, a 14-byte little-endian header followed by the request bytes,
        /// and sends it with SendDataRaw. Returns an empty array on success or the ASCII text of
        /// any exception, so a non-empty result means failure.
        /// </summary>
        private byte[] Send(byte[] utfBytes, ushort port, ushort requestId)
        {
            byte[] response = new byte[0];
            try
            {
                _logger.Info("Getting MaxSendData...");
                int maxsenddata = ((IRainbowComTransport2)_oCom).GetMaxSendData();
                _logger.InfoFormat("MaxSendData={0}", maxsenddata);
                // The info argument is a buffer of GetMaxSendData bytes left at zero, and the
                // header travels at the front of the data argument. A size of 0 makes
                // sourceBytes[0] throw, which comes back as error text.
                byte[] sourceBytes = new byte[maxsenddata];

                #region info bytes start calculation
                // Seven 16-bit words, making 14 header bytes. The first is the total length, e.g.
                // a 100-byte request gives 114. The subsystem matches the one checked in
                // ReceiveRaw.
                List<ushort> infoData = new List<ushort>() { 
                   (ushort)(SubSystemHeader.HeaderLengthBytes + utfBytes.Length) //request length
                   ,SubSystemHeader.SubSystems.TcpTunnel
                   ,24
                   ,SubSystemHeader.Requests.TcpTunnel.EstablishConnectionAndSendData
                   ,SubSystemHeader.Targets.All
                   , port //port
                   ,requestId
                };

                byte[] SourceInfoDataBytes = new byte[SubSystemHeader.HeaderLengthBytes];
                for (int i = 0; i < infoData.Count(); i++)
                {
                    // Each word goes low byte first. For example, 114 (0x0072) becomes 0x72, 0x00
                    // and port 8080 (0x1F90) becomes 0x90, 0x1F; the seven words fill the 14
                    // bytes.
                    SourceInfoDataBytes[i * 2] = (byte)infoData[i];
                    SourceInfoDataBytes[i*2+1] = (byte)(infoData[i] >> 8); 
                }
                #endregion

                byte[] sourceData = SourceInfoDataBytes.Concat(utfBytes).ToArray();

                //Send request
                _logger.Info("Sending request...");
                ((IRainbowComTransport2)_oCom).SendDataRaw(sourceBytes.Length, ref sourceBytes[0], sourceData.Length, ref sourceData[0]);
            }
            catch (Exception ex)
            {
                byte[] exceptionBytes = Encoding.ASCII.GetBytes(ex.Message);
                Array.Resize(ref response, exceptionBytes.Length);
                Array.Copy(exceptionBytes, response, exceptionBytes.Length);
            }
            return response;
        }
        /// <summary>
        /// The headers end with a blank line, and a Content-Length body follows it; until the blank
        /// line is in, the length is not known.
        /// </summary>
        private static int RequestLength(string data)
        {
            // Returns int.MaxValue until the blank line arrives, which keeps StartListening's read
            // loop going.
            int headerEnd = data.IndexOf("\r\n\r\n", StringComparison.OrdinalIgnoreCase);
            if (headerEnd <= -1)
            {
                return int.MaxValue;
            }
            int contentLength = 0;
            // Searched only inside the header block; a missing or unparsable value leaves
            // contentLength at 0.
            int lengthIndex = data.IndexOf("\r\nContent-Length:", 0, headerEnd, StringComparison.OrdinalIgnoreCase);
            if (lengthIndex > -1)
            {
                int.TryParse(data.Substring(lengthIndex + "\r\nContent-Length:".Length).Split("\r".ToCharArray()).First().Trim(), out contentLength);
            }
            // The 4 counts the blank line itself, and the cap keeps the sum from overflowing int.
            // Example: headers ending at index 150 with Content-Length: 20 give 150 + 4 + 20 = 174
            // bytes.
            return headerEnd + 4 + Math.Min(contentLength, MaxRequestLength);
        }
        /// <summary>
        /// Empty body; replies are taken from raw frames in TcpSocketServer_ReceiveRaw.
        /// </summary>
        private void TcpSocketServer_ReceiveReponse(int subsystem, int request, ref object data)
        {

        }
        /// <summary>
        /// Code 0 gives Stopped, 3 gives Unknown, and any other code gives Running. The exception
        /// is a 2 while the current status is Unknown, which leaves the args at their default,
        /// Stopped. So after a disconnect (3), a later 2 yields Stopped but a later 1 yields
        /// Running.
        /// </summary>
        private void TcpSocketServer_Status(int status)
        {
            TcpSocketChangeStatusEventArgs args = new TcpSocketChangeStatusEventArgs();
            // Connect Status
            if (status == 0)
            {
                args.TcpSocketStatus = RainbowTcpTunnelSrv.TcpSocketChangeStatus.Stopped;
                _logger.Warn(String.Format("Connection cannot be established after {0} tries. Please try again later by reconnecting.", _connectionTries));
            }
            // Connect Status Established
            else if (status == 2)
            {
                if (_currentStatus != RainbowTcpTunnelSrv.TcpSocketChangeStatus.Unknown)
                {
                    args.TcpSocketStatus = RainbowTcpTunnelSrv.TcpSocketChangeStatus.Running;
                }
            }
            // Disconnect Status
            else if (status == 3)
            {
                args.TcpSocketStatus = RainbowTcpTunnelSrv.TcpSocketChangeStatus.Unknown;
                _logger.Warn("Application has been most probably stopped. If yes, please re-start it and try again.");
            }
            else
            {
                args.TcpSocketStatus = RainbowTcpTunnelSrv.TcpSocketChangeStatus.Running;
            }

            _currentStatus = args.TcpSocketStatus;

            // Raised on a pool task so the transport callback returns without waiting for
            // subscribers.
            Task.Factory.StartNew(() => OnTcpSocketChangeStatus(args));
        }

        /// <summary>
        /// Parses reply frames whose header mirrors Send's: bytes 2-3 hold the subsystem and bytes
        /// 12-13 the request id, low byte first, so id 1234 arrives as 0xD2, 0x04. Frames shorter
        /// than the header and other subsystems are ignored.
        /// </summary>
        private void TcpSocketServer_ReceiveRaw(ref object infoObj, ref object dataObj)
        {
            if(((byte[])dataObj).Length < SubSystemHeader.HeaderLengthBytes){
                return;
            }
            var subsystem = (ushort)(((byte[])dataObj)[3] << 8 | ((byte[])dataObj)[2]);
            if (subsystem != SubSystemHeader.SubSystems.TcpTunnel)
            {
                return;
            }
            var requestId = (ushort)(((byte[])dataObj)[13] << 8 | ((byte[])dataObj)[12]);
            // Bytes 10 and 11 are read high byte first, and a zero value marks the final fragment.
            bool completed = (((byte[])dataObj)[10] << 8 | ((byte[])dataObj)[11]) == 0;
            lock (_responses)
            {
                // Fragments are appended in arrival order and Completed takes the latest
                // fragment's flag. An entry for an id nobody waits on stays until StartListening
                // clears the list before its next request.
                var response = _responses.SingleOrDefault(r => r.RequestId == requestId);
                if (response == null)
                {
                    response = new TcpSocketResponse() { RequestId = requestId, Completed = completed, Data = new List<byte[]>() };
                    _responses.Add(response);
                }
                byte[] data = new byte[((byte[])dataObj).Length - SubSystemHeader.HeaderLengthBytes];
                Array.Copy((byte[])dataObj, SubSystemHeader.HeaderLengthBytes, data, 0, ((byte[])dataObj).Length - SubSystemHeader.HeaderLengthBytes);
                response.Data.Add(data);
                response.Completed = completed;
            }
        }

        /// <summary>
        /// Copying to a local first keeps an unsubscribe between the null check and the call from
        /// nulling the handler. BeginInvoke runs it asynchronously, and
        /// EndTcpSocketChangeAsyncEvent completes the call.
        /// </summary>
        protected virtual void OnTcpSocketChangeStatus(TcpSocketChangeStatusEventArgs e)
        {
            var receiver = TcpSocketChangeStatus;
            if (receiver != null)
                receiver.BeginInvoke(this, e, EndTcpSocketChangeAsyncEvent, null);
        }
        private void EndTcpSocketChangeAsyncEvent(IAsyncResult iar)
        {
            // Recovers the delegate from the AsyncResult so EndInvoke can be called on it.
            // EndInvoke rethrows any handler exception, which is logged here without its details.
            var ar = (System.Runtime.Remoting.Messaging.AsyncResult)iar;
            var invokedMethod = (TcpSocketChangeStatusEventHandler)ar.AsyncDelegate;

            try
            {
                invokedMethod.EndInvoke(iar);
            }
            catch
            {
                _logger.Error("Error by ending the async event listener!");
            }
        }
    }
}
