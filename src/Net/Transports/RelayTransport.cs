using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using HeadPoper.Net.Transports;
using Unity.Collections;
using UnityEngine;

namespace HeadPoper.Net.Transports
{
    public sealed class RelayException : Exception
    {
        public readonly RelayError Error;
        public RelayException(RelayError error, string message, Exception inner = null)
            : base(message, inner)
        {
            Error = error;
        }

        public static string DefaultMessage(RelayError error, string detail = null)
        {
            switch (error)
            {
                case RelayError.RelayUnreachable: return "Couldn't reach the online relay. Check your internet connection.";
                case RelayError.RoomNotFound: return "No game with that code. Check the code, or ask the host to create a new game.";
                case RelayError.RoomFull: return "That game is full.";
                case RelayError.VersionMismatch: return "Version mismatch: " + (detail ?? "update the game so everyone runs the same version.");
                case RelayError.HostLeft: return "The host closed the game.";
                case RelayError.Kicked: return "You were removed from the game.";
                case RelayError.Expired: return "The game expired.";
                case RelayError.Timeout: return "Lost connection to the online relay (timed out).";
                case RelayError.RateLimited: return "Disconnected by the relay: too much traffic.";
                case RelayError.BadToken: return "The relay refused the host connection.";
                case RelayError.Protocol: return "The relay rejected a message" + (detail != null ? ": " + detail : ".");
                case RelayError.ConnectionLost: return "Lost connection to the online relay.";
                default: return detail ?? "Unknown relay error.";
            }
        }
    }

    /// <summary>The relay's welcome, parsed from its JSON control frame.</summary>
    [Serializable]
    internal sealed class RelayWelcome
    {
        public string code;
        public uint clientId;
        public int maxPlayers;
        public int players;
        public RelayIceServer[] iceServers;
    }

    [Serializable]
    internal sealed class RelayIceServer
    {
        public string[] urls;
        public string username;
        public string credential;
    }

    /// <summary>
    /// Background-threaded wrapper around <see cref="ClientWebSocket"/>. Receives on a thread,
    /// parses frames, and queues normalized events for the main thread to drain; sends go through
    /// an outbox that a send loop drains, so the main thread never blocks on the socket.
    /// </summary>
    internal sealed class RelaySocket : IDisposable
    {
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly float _timeOrigin;
        private readonly ConcurrentQueue<(byte[] Data, int Count, bool IsText)> _outbox = new ConcurrentQueue<(byte[] Data, int Count, bool IsText)>();
        private readonly SemaphoreSlim _outSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Continuations run asynchronously, so code awaiting the welcome does not run inline
        /// inside TrySetResult on the receive thread.
        /// </summary>
        private readonly TaskCompletionSource<RelayWelcome> _welcome = new TaskCompletionSource<RelayWelcome>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Monotonic stopwatch (milliseconds since construction).</summary>
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private long _lastReceiveMs;
        private long _lastSendMs;
        /// <summary>
        /// -1 means no ping is outstanding; otherwise it holds the clock time the pending ping was
        /// queued.
        /// </summary>
        private long _pingSentMs = -1;
        /// <summary>
        /// Starts far in the past so the first KeepAlive passes the interval throttle at once;
        /// halving keeps now minus this value from overflowing.
        /// </summary>
        private long _lastPingMs = long.MinValue / 2;
        private int _closed; // 0/1, interlocked
        public int CloseCode { get; private set; }
        public string CloseReason { get; private set; }
        public bool IsOpen => Volatile.Read(ref _closed) == 0 && _ws.State == WebSocketState.Open;
        public RelayWelcome Welcome { get; private set; }
        /// <summary>Most recent measured round trip to the relay SERVER itself (-1 until the first pong).</summary>
        public int RelayRttMs { get; private set; } = -1;

        /// <summary>Parsed inbound frames for the main thread to drain.</summary>
        public readonly ConcurrentQueue<RelayInbound> Inbox = new ConcurrentQueue<RelayInbound>();
        /// <summary>Inbound WebRTC signaling, drained by the NAT-punch client.</summary>
        public readonly ConcurrentQueue<RelayInbound> Signals = new ConcurrentQueue<RelayInbound>();

        public RelaySocket()
        {
            // No websocket-level keepalive: KeepAlive sends app-level pings instead.
            _ws.Options.KeepAliveInterval = TimeSpan.Zero;
            _timeOrigin = Time.realtimeSinceStartup;
        }

        /// <summary>Milliseconds since the relay last talked to us; also a main-thread read.</summary>
        public long MillisSinceReceive => _clock.ElapsedMilliseconds - Interlocked.Read(ref _lastReceiveMs);
        public long MillisSinceSend => _clock.ElapsedMilliseconds - Interlocked.Read(ref _lastSendMs);

        /// <summary>
        /// Connect and wait for the relay's welcome. Throws <see cref="RelayException"/> with
        /// a player-readable message on timeout or refusal.
        /// </summary>
        public async Task<RelayWelcome> ConnectAsync(Uri uri, float timeoutSeconds)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, _cts.Token))
            {
                try
                {
                    await _ws.ConnectAsync(uri, linked.Token).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // The socket is released before the exception leaves.
                    Dispose();
                    void Fail()
                    {
                        // A cancelled timeout source means the connect ran out of time; any other
                        // failure reports its own message.
                        string why = timeout.IsCancellationRequested ? "timed out" : e.GetBaseException().Message;
                        throw new RelayException(
                            RelayError.RelayUnreachable,
                            RelayException.DefaultMessage(RelayError.RelayUnreachable) + " (" + why + ")", e);
                    }
                    Fail();
                }
                // Stamped at connect so MillisSinceReceive counts from now, not from construction.
                Interlocked.Exchange(ref _lastReceiveMs, _clock.ElapsedMilliseconds);
                _ = Task.Run(ReceiveLoop);
                _ = Task.Run(SendLoop);

                // The relay is expected to answer well inside the connect timeout; if not, the WebSocket is dead.
                var welcomeOrTimeout = await Task.WhenAny(
                    _welcome.Task,
                    Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), _cts.Token)).ConfigureAwait(false);
                // The status check rejects a welcome task that finished faulted.
                if (welcomeOrTimeout == _welcome.Task && _welcome.Task.Status == TaskStatus.RanToCompletion)
                {
                    Welcome = _welcome.Task.Result;
                    return Welcome;
                }
                // When the socket closes before the welcome, the relay-specific error from
                // MarkClosed is thrown instead of the generic timeout.
                if (_welcome.Task.IsFaulted) throw _welcome.Task.Exception.GetBaseException();
                Dispose();
                throw new RelayException(RelayError.Timeout, "The online relay didn't answer in time.");
            }
        }

        /// <summary>Queue a frame for sending; safe to call from any thread, never blocks.</summary>
        public void Send(byte[] data, int count)
        {
            // Frames sent after close are dropped silently.
            if (Volatile.Read(ref _closed) != 0) return;
            // The array is queued by reference; the caller must not change it until the send loop
            // has sent it.
            _outbox.Enqueue((data, count, false));
            _outSignal.Release();
        }

        /// <summary>
        /// App-layer ping so the relay's idle clock never runs on a player who is actually
        /// connected but not moving much. Called from BOTH ends, independently: a host doing
        /// nothing but standing in a tutorial sends nothing for minutes, and the relay would
        /// hang up on it. Websocket-level keepalives don't count as activity server-side.
        /// </summary>
        public void KeepAlive(float intervalSeconds)
        {
            if (Volatile.Read(ref _closed) != 0) return;
            long now = _clock.ElapsedMilliseconds;
            long pending = Interlocked.Read(ref _pingSentMs);
            // A pong that never comes back inside 3 intervals means the path is dead; stop
            // re-stamping so the clock knows this is talking rather than being talked at.
            if (pending >= 0 && now - pending < intervalSeconds * 3000f) return;
            // Also throttle FRESH attempts: a fast loop could otherwise restamp `pending`
            // i-times faster than the timeout above can ever clear it.
            if (now - _lastPingMs < intervalSeconds * 1000f) return;
            _lastPingMs = now;
            // Stamp AT enqueue: the round trip we want is socket-in -> socket-back, and
            // the pong comes back through the same loop we just queued into.
            Interlocked.Exchange(ref _pingSentMs, now);
            _outbox.Enqueue((new[] { (byte)'p', (byte)'i', (byte)'n', (byte)'g' }, 4, true)); // "ping"
            _outSignal.Release();
        }

        private async Task SendLoop()
        {
            var token = _cts.Token;
            try
            {

                while (!token.IsCancellationRequested)
                {
                    // One release may find several queued items, and a later release may find the
                    // queue empty; both are harmless.
                    await _outSignal.WaitAsync(token).ConfigureAwait(false);
                    while (_outbox.TryDequeue(out var item))
                    {
                        await _ws.SendAsync(new ArraySegment<byte>(item.Data, 0, item.Count),
                            item.IsText ? WebSocketMessageType.Text : WebSocketMessageType.Binary,
                            true, token).ConfigureAwait(false);
                        // Only binary frames count as sends, so pings never reset MillisSinceSend.
                        if (!item.IsText) Interlocked.Exchange(ref _lastSendMs, _clock.ElapsedMilliseconds);
                    }
                }
            }
            catch (OperationCanceledException) { /* shutting down */ }
            catch (Exception e)
            {
                MarkClosed(1006, "send failed: " + e.GetBaseException().Message);
            }
        }

        private async Task ReceiveLoop()
        {
            // Messages larger than 16 KB arrive in several reads and are joined in the stream.
            var buffer = new byte[16 * 1024];
            var message = new System.IO.MemoryStream();
            var token = _cts.Token;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        MarkClosed(result.CloseStatus.HasValue ? (int)result.CloseStatus.Value : 1005,
                            result.CloseStatusDescription);
                        try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); }
                        catch { /* best effort */ }
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;

                    Interlocked.Exchange(ref _lastReceiveMs, _clock.ElapsedMilliseconds);
                    int length = (int)message.Length;
                    // GetBuffer returns the stream's whole backing array, which can be longer than
                    // the message, so length is passed alongside it.
                    var bytes = message.GetBuffer();
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // The only text frame is the pong: one round trip = now - then.
                        long sent = Interlocked.Exchange(ref _pingSentMs, -1);
                        // Swapping in -1 consumes the pending stamp, so a second pong without a
                        // new ping leaves RelayRttMs unchanged.
                        if (sent >= 0) RelayRttMs = (int)(_clock.ElapsedMilliseconds - sent);
                    }
                    else
                    {
                        // Puts receive times on the Time.realtimeSinceStartup scale captured at
                        // construction, without reading Unity's Time from this background thread.
                        float now = _timeOrigin + _clock.ElapsedMilliseconds / 1000f;
                        if (!RelayProtocol.ForEachFrame(bytes, length, (o, len) => Deliver(bytes, o, len, now)))
                            Debug.LogWarning("[Relay] Dropped a malformed message from the relay.");
                    }
                    // Truncating keeps the stream's capacity for the next message.
                    message.SetLength(0);
                }
            }
            catch (OperationCanceledException) { /* shutting down */ }
            catch (Exception e)
            {
                MarkClosed(1006, e.GetBaseException().Message);
            }
            finally
            {
                // Runs on every exit, including cancellation, so a loop that ends always leaves
                // the socket marked closed.
                MarkClosed(1006, "connection closed");
            }
        }

        private void Deliver(byte[] buf, int offset, int length, float now)
        {
            byte type = buf[offset];
            uint peerId = RelayProtocol.ReadId(buf, offset);
            // The first 5 bytes of each frame are the type byte and the id read by ReadId. The
            // payload is copied because the receive buffer is reused for the next message.
            var payload = new byte[length - RelayProtocol.Header];
            Buffer.BlockCopy(buf, offset + RelayProtocol.Header, payload, 0, payload.Length);

            // Only the first type 4 frame is taken as the welcome; later type 4 frames go to Inbox
            // like any other.
            if (type == RelayProtocol.Welcome && !_welcome.Task.IsCompleted)
            {
                // The one pre-welcome frame: never enqueue it.
                RelayWelcome welcome = null;
                try { welcome = JsonUtility.FromJson<RelayWelcome>(System.Text.Encoding.UTF8.GetString(payload)); }
                catch { /* not JSON -> not a welcome */ }
                // If the payload is not JSON or parses to null, a welcome holding only the frame's
                // id is used.
                _welcome.TrySetResult(
                welcome ?? new RelayWelcome
                {
                    clientId = peerId
                });
                return;
            }

            var frame = new RelayInbound { Type = type, Id = peerId, Payload = payload, ReceiveTime = now };
            // Type 6 frames are signaling and go only to Signals; everything else goes to Inbox.
            if (type == RelayProtocol.Signal) Signals.Enqueue(frame);
            else Inbox.Enqueue(frame);
        }

        private void MarkClosed(int code, string reason)
        {
            // Only the first close is recorded; later calls, including the finally in ReceiveLoop,
            // keep its code and reason.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            CloseCode = code;
            CloseReason = string.IsNullOrEmpty(reason) ? "connection closed" : reason;
            var error = RelayProtocol.ErrorFor(code);
            // Has no effect once the welcome has arrived; before that it makes ConnectAsync throw
            // this error.
            _welcome.TrySetException(
                new RelayException(error, Describe(error, CloseReason)));
            // Sentinel frame so the main thread notices the close.
            Inbox.Enqueue(new RelayInbound { Type = RelayInbound.ClosedType, Id = 0 });
            _cts.Cancel();
        }

        public static string Describe(RelayError error, string reason)
        {
            switch (error)
            {
                case RelayError.VersionMismatch:
                    // A reason such as "version mismatch: X" becomes "Version mismatch: X.";
                    // without the prefix the whole reason is used.
                    return "Version mismatch: " + (reason.StartsWith("version mismatch: ", StringComparison.Ordinal) ? reason.Substring("version mismatch: ".Length) : reason) + ".";
                case RelayError.RoomNotFound:
                    // These reasons are compared exactly; any other reason gets the default text.
                    if (reason == "room not open yet") return "That game isn't open yet. Try again in a moment.";
                    if (reason == "room closed") return "That game has ended.";
                    return RelayException.DefaultMessage(error);
                case RelayError.ConnectionLost:
                    return RelayException.DefaultMessage(error) + " (" + reason + ")";
                default:
                    return RelayException.DefaultMessage(error, reason);
            }
        }

        /// <summary>Polite close; returns immediately, a background task finishes the close and disposes.</summary>
        public void Close()
        {
            // Already closed: there is nothing to say to the relay, only resources to release.
            if (Volatile.Read(ref _closed) != 0) { Dispose(); return; }
            // Setting the flag first makes Send and KeepAlive stop queueing and keeps MarkClosed
            // from overwriting code 1000.
            Interlocked.Exchange(ref _closed, 1);
            CloseCode = 1000;
            CloseReason = "closed locally";
            _ = Task.Run(async () =>
            {
                try
                {
                    // The polite close is given at most 1000 ms before the socket is aborted.
                    using (var cts = new CancellationTokenSource(1000))
                        await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token).ConfigureAwait(false);
                }
                catch { /* best effort */ }
                Dispose();
            });
        }

        public void Dispose()
        {
            // Can run more than once; each step swallows errors from an already cancelled or
            // disposed object.
            Interlocked.Exchange(ref _closed, 1);
            try { _cts.Cancel(); } catch { }
            try { _ws.Abort(); } catch { }
            try { _ws.Dispose(); } catch { }
        }
    }

    [Serializable]
    internal sealed class SignalMessage
    {
        public string t;     // "offer" | "answer" | "c" (candidate) | "done"
        public string sdp;
        public string c;       // candidate
        public string mid;
        public int idx = -1;
        public string p;       // who it's for ("h" | client id)
    }
}
