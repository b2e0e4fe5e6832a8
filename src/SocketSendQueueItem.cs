/*
 * Carries a chunk of data for a request's socket, with Completed and NACK flags fixed at
 * construction.
 */
namespace RainbowTcpTunnelSrv {
  internal class SocketSendQueueItem {
    public SocketSendQueueItem(RequestItem requestItem, byte[] data, bool completed, bool nack) {
      RequestItem = requestItem;
      Data = data;
      Completed = completed;
      NACK = nack;
    }

    public RequestItem RequestItem { get; }
    public byte[] Data { get; }
    public bool Completed { get; }
    public bool NACK { get; }
  }
}
