// Stand-in of the online relay server (plain): rooms by join code and a byte router between a room's host
// and its clients, written from src/Net/Transports/RelayProtocol.cs and its callers. Listens on 127.0.0.1 only.
//
//   dotnet Relay.dll [--port N] [--room-ttl SECONDS]
//
// --port 0 (the default) takes a free port. The first line printed is "[relay] listening on http://127.0.0.1:PORT".
//   POST /rooms {version, maxPlayers}        -> {code, hostToken, maxPlayers}
//   GET  /rooms/{code}                       -> {code, open, players, maxPlayers, version} or 404
//   WS   /rooms/{code}/ws?role=host&token=T&v=VERSION&proto=1
//   WS   /rooms/{code}/ws?role=client&name=N&v=VERSION&proto=1
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RelayStandIn
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            int port = 0;
            double ttl = 4 * 3600;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--room-ttl") ttl = double.Parse(args[++i], CultureInfo.InvariantCulture);
            }

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
            var app = builder.Build();
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.Zero });
            var rooms = new Rooms(TimeSpan.FromSeconds(ttl));

            app.MapPost("/rooms", async (HttpContext ctx) =>
            {
                string version = null;
                int maxPlayers = 8;
                try
                {
                    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                    if (doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String) version = v.GetString();
                    if (doc.RootElement.TryGetProperty("maxPlayers", out var m) && m.ValueKind == JsonValueKind.Number) maxPlayers = m.GetInt32();
                }
                catch (JsonException) { }
                if (string.IsNullOrEmpty(version)) return Results.Json(new { error = "version required" }, statusCode: 400);
                var room = rooms.Create(version, maxPlayers);
                return Results.Json(new { code = room.Code, hostToken = room.HostToken, maxPlayers = room.MaxPlayers });
            });

            app.MapGet("/rooms/{code}", (string code) =>
            {
                var info = rooms.Info(code.ToUpperInvariant());
                return info == null ? Results.Json(new { error = "room not found" }, statusCode: 404) : Results.Json(info);
            });

            app.Map("/rooms/{code}/ws", async (HttpContext ctx, string code) =>
            {
                if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                var q = ctx.Request.Query;
                code = code.ToUpperInvariant();
                var peer = rooms.Enter(ws, code, q["role"], q["token"], q["name"], q["v"], q["proto"], out int closeCode, out string reason);
                if (peer == null)
                {
                    Rooms.Log($"room {code}: refused {q["role"]} ({closeCode} {reason})");
                    var refused = new Peer(ws, 0, null);
                    refused.Close(closeCode, reason);
                    await refused.SendLoop();
                    await Drain(ws);
                    return;
                }
                var sending = peer.SendLoop();
                await Receive(rooms, code, peer);
                rooms.Leave(code, peer);
                peer.Close(1000, "");
                await sending;
                await Drain(ws);
            });

            await app.StartAsync();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Console.WriteLine("[relay] listening on " + address);
            using var sweep = new Timer(_ => rooms.Sweep(), null, 1000, 1000);
            await app.WaitForShutdownAsync();
            return 0;
        }

        /// <summary>Reads whole messages: "ping" is answered "pong", binary messages are forwarded.</summary>
        static async Task Receive(Rooms rooms, string code, Peer peer)
        {
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (peer.Socket.State == WebSocketState.Open)
                {
                    var result = await peer.Socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                    if (message.Length > Protocol.MaxMessageBytes) { peer.Close(Protocol.CloseTooBig, "message too big"); return; }
                    if (!result.EndOfMessage) continue;
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        if (Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length) == "ping") peer.SendText("pong");
                    }
                    else if (!rooms.Forward(code, peer, message.GetBuffer(), (int)message.Length))
                    {
                        peer.Close(Protocol.CloseBadRequest, "malformed message");
                        return;
                    }
                    message.SetLength(0);
                }
            }
            catch (WebSocketException) { }
        }

        /// <summary>After our close frame, waits a little for the other side's, then lets the socket go.</summary>
        static async Task Drain(WebSocket ws)
        {
            var buffer = new byte[1024];
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                while (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseSent)
                    if ((await ws.ReceiveAsync(buffer, cts.Token)).MessageType == WebSocketMessageType.Close) break;
            }
            catch (Exception) { }
        }
    }
}
