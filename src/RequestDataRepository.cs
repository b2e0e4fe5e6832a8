/*
 * Keeps state shared between threads: a FIFO of data to write to sockets, a FIFO of requests bound
 * for the controller, and live requests keyed by 16-bit id. With UseQueue set, socket requests run
 * one at a time in arrival order. A caller enqueues its request, polls CanProcessRequestFromSocket
 * until it returns true, then calls RemoveRequestFromSocket to free the slot. With UseQueue off
 * these three calls pass straight through.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace RainbowTcpTunnelSrv {
  internal class RequestDataRepository {
    private readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly ConcurrentQueue<SocketSendQueueItem> _socketSendQueue;
    private readonly ConcurrentQueue<RequestToControllerQueueItem> _requestToControllerQueue;
    private readonly ConcurrentDictionary<UInt16, RequestItem> _requestItems;
    private readonly List<RequestItem> _queuedRequestsFromSocket;
    /// <summary>
    /// Guards both the list and _activeRequest so the head check and the activation happen as one
    /// step.
    /// </summary>
    private readonly object _requestQueueLock = new object();
    private RequestItem _activeRequest;

    public bool UseQueue { get; set; }

    //--------------------------------------------------------------------------

    public RequestDataRepository() {
      // Sizes the dictionary for concurrent writers and an initial 101 entries; it still grows
      // past that.
      int concurrencyLevel = 2 * Environment.ProcessorCount;
      int capacity = 100 + 1;
      _requestItems = new ConcurrentDictionary<UInt16, RequestItem>(concurrencyLevel, capacity);

      _queuedRequestsFromSocket = new List<RequestItem>();

      _socketSendQueue = new ConcurrentQueue<SocketSendQueueItem>();
      _requestToControllerQueue = new ConcurrentQueue<RequestToControllerQueueItem>();
    }

    //--------------------------------------------------------------------------

    public void EnqueueSocketSendData(SocketSendQueueItem item) {
      _socketSendQueue.Enqueue(item);
    }

    public bool DequeueSocketSendData(out SocketSendQueueItem item) {
      return _socketSendQueue.TryDequeue(out item);
    }

    //--------------------------------------------------------------------------

    public void EnqueueRequestToController(RequestToControllerQueueItem item) {
      _requestToControllerQueue.Enqueue(item);
    }

    public bool DequeueRequestToController(out RequestToControllerQueueItem item) {
      return _requestToControllerQueue.TryDequeue(out item);
    }

    //----------------------------------------------------------------------------

    public void EnqueueRequestFromSocket(RequestItem requestItem) {
      if(!UseQueue) return;
      lock(_requestQueueLock) _queuedRequestsFromSocket.Add(requestItem);
    }

    public int NumOfQueuedRequestsFromSocket {
      get {
        return _queuedRequestsFromSocket.Count;
      }
    }

    public bool CanProcessRequestFromSocket(RequestItem requestItem) {
      if(!UseQueue) return true;
      lock(_requestQueueLock) {
        // Example: with [A, B] queued and none active, B is refused while A is accepted and made
        // active; B keeps being refused until A is removed.
        if((_activeRequest == null) && (_queuedRequestsFromSocket.Count > 0) && ReferenceEquals(_queuedRequestsFromSocket[0], requestItem)) {
          _activeRequest = requestItem;
          return true;
        }
        return false;
      }
    }

    public bool RemoveRequestFromSocket(RequestItem requestItem) {
      if(!UseQueue) return true;
      lock(_requestQueueLock) {
        // A request that is not the head can also be dropped; false means it was not queued, as on
        // a second removal.
        if(_queuedRequestsFromSocket.Contains(requestItem)) {
          _queuedRequestsFromSocket.Remove(requestItem);
          if(ReferenceEquals(_activeRequest, requestItem)) {
            _activeRequest = null;
          }
          return true;
        }
        return false;
      }
    }

    //----------------------------------------------------------------------------

    public RequestItem GetRequestItem(ushort requestId) {
      _requestItems.TryGetValue(requestId, out var requestItem);
      return requestItem;
    }

    public void AddRequestItem(RequestItem requestItem) {
      _logger.Info($"RequestId: {requestItem.RequestId}");
      // Indexer assignment replaces any item already stored under the same id.
      _requestItems[requestItem.RequestId] = requestItem;
    }

    /// <summary>
    /// Copies the values into a list so callers iterate a snapshot while other threads add or
    /// remove items.
    /// </summary>
    public IEnumerable<RequestItem> GetAllRequestItems() => _requestItems.Values.ToList();

    public RequestItem RemoveRequestItem(ushort requestId, string context) {
      _logger.Info($"RequestId: {requestId} ({context})");
      // Yields null when the id is absent; context only labels the log entry.
      _requestItems.TryRemove(requestId, out RequestItem requestItem);
      return requestItem;
    }
  }
}
