/*
 * Pairs a request with its encoded bytes for the controller queue; Retries starts at -1, not zero.
 */
namespace RainbowTcpTunnelSrv {
  internal class RequestToControllerQueueItem {
    public RequestItem RequestItem { get; }
    public byte[] RequestBytes { get; }

    public int Retries { get; set; } = -1;

    public RequestToControllerQueueItem(RequestItem requestItem, byte[] requestBytes) {
      RequestItem = requestItem;
      RequestBytes = requestBytes;
    }
  }
}
