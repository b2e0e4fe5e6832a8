/*
 * Tracks one tunnelled request: its socket, id, port, flags and the response bytes gathered so
 * far.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace RainbowTcpTunnelSrv {
  internal enum RequestType {
    Get,
    Post
  }

  internal class RequestItem {
    private readonly ConcurrentQueue<byte> _data = new ConcurrentQueue<byte>();
    /// <summary>
    /// Volatile so a completion set on one thread is seen by others without locking.
    /// </summary>
    public volatile bool Completed = false;

    public CancellationToken CancellationToken { get; set; }

    public DateTime Timestamp { get; set; } = DateTime.Now;

    public RequestType? RequestType { get; set; }
    public Socket Socket { get; set; }
    public ushort RequestId { get; set; }
    public ushort Port { get; set; }
    public bool NACK { get; set; }
    public bool IsControllerConnectionOpen { get; set; }

    public void AddResponseData(byte[] data) {
      // Enqueues byte by byte; GetResponseData returns a copy and leaves the bytes queued.
      data.ToList().ForEach(i => _data.Enqueue(i));
    }

    public byte[] GetResponseData() {
      return _data.ToArray();
    }

    public int GetResponseDataLength() {
      return _data.Count;
    }
  }
}
