// Stand-in of the online relay server: one WebSocket (the host's or a client's), with an outbox that a
// single send loop drains, so frames leave in the order they were queued.
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace RelayStandIn
{
    public sealed class Peer
    {
        public readonly WebSocket Socket;
        public readonly uint Id;          // 0 for the host
        public readonly string Name;
        readonly Channel<(byte[] Data, bool Text, int CloseCode, string CloseReason)> _outbox =
            Channel.CreateUnbounded<(byte[], bool, int, string)>(new UnboundedChannelOptions { SingleReader = true });
        int _closing;

        public Peer(WebSocket socket, uint id, string name)
        {
            Socket = socket;
            Id = id;
            Name = name;
        }

        public void Send(byte[] message) => _outbox.Writer.TryWrite((message, false, 0, null));

        public void SendText(string text) => _outbox.Writer.TryWrite((System.Text.Encoding.UTF8.GetBytes(text), true, 0, null));

        /// <summary>Queues the close after what is already queued; the first close wins.</summary>
        public void Close(int code, string reason)
        {
            if (Interlocked.Exchange(ref _closing, 1) != 0) return;
            _outbox.Writer.TryWrite((null, false, code, reason));
            _outbox.Writer.TryComplete();
        }

        public async Task SendLoop()
        {
            try
            {
                await foreach (var item in _outbox.Reader.ReadAllAsync())
                {
                    if (item.Data == null)
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        if (Socket.State == WebSocketState.Open || Socket.State == WebSocketState.CloseReceived)
                            await Socket.CloseOutputAsync((WebSocketCloseStatus)item.CloseCode, item.CloseReason, cts.Token);
                        return;
                    }
                    if (Socket.State != WebSocketState.Open) continue;
                    await Socket.SendAsync(item.Data, item.Text ? WebSocketMessageType.Text : WebSocketMessageType.Binary,
                        true, CancellationToken.None);
                }
            }
            catch (Exception) { Socket.Abort(); }
        }
    }
}
