// Stand-in for Unity's main-thread SynchronizationContext (UnityEngine), installed by the Netcode
// stand-in when a NetworkManager is created: an await begun on the main thread continues there, at the
// start of a later frame (Engine.EarlyUpdate), as in Unity. Callbacks posted while the pump runs wait
// for the next frame, so a loop of Task.Yield() runs once a frame; an exception is logged.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        private static readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        private static bool _pumping;
        private static int _pumpThread = -1;

        /// <summary>Makes the calling (main) thread's awaits come back through the frame.</summary>
        public static void Install()
        {
            if (Current is MainThreadContext) return;
            SetSynchronizationContext(new MainThreadContext());
            if (_pumping) return;
            _pumping = true;
            Engine.EarlyUpdate += Pump;
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == _pumpThread || Current is MainThreadContext)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            Exception error = null;
            Post(_ =>
            {
                try { d(state); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            }, null);
            done.Wait();
            if (error != null) throw error;
        }

        public override SynchronizationContext CreateCopy() => this;

        private static void Pump()
        {
            _pumpThread = Thread.CurrentThread.ManagedThreadId;
            if (!(Current is MainThreadContext)) SetSynchronizationContext(new MainThreadContext());
            for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
            {
                try { item.callback(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
