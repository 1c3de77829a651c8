// Stand-in for Unity's InputSystem class (UnityEngine.InputSystem): real, state events are queued and
// applied in order once per frame at its start (the engine's EarlyUpdate), so a key reads as pressed
// this frame on exactly the frame it went down. The player's Keyboard and Mouse exist from the start.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static readonly object _lock = new object();
        private static readonly List<InputDevice> _devices = new List<InputDevice>();
        private static readonly List<(InputDevice device, object state)> _queue = new List<(InputDevice, object)>();
        private static bool _started;

        /// <summary>Input updates so far; buttons compare their press and release against it.</summary>
        internal static int UpdateCount { get; private set; }

        /// <summary>Bumped when a device is added, so actions look their controls up again.</summary>
        internal static int DevicesVersion { get; private set; }

        internal static IReadOnlyList<InputDevice> Devices
        {
            get { Start(); return _devices; }
        }

        /// <summary>Hooks the frame and adds the player's keyboard and mouse, once.</summary>
        internal static void Start()
        {
            if (_started) return;
            _started = true;
            Engine.EarlyUpdate += Update;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            Start();
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            if (!string.IsNullOrEmpty(name)) device.name = name;
            _devices.Add(device);
            DevicesVersion++;
            device.MakeCurrent();
            return device;
        }

        /// <summary>Queues a device's whole new state; it applies at the start of the next frame.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state) where TState : struct
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.Accepts(state)) throw new ArgumentException($"{typeof(TState).Name} is not a state of {device.GetType().Name} '{device.name}'", nameof(state));
            Start();
            lock (_lock) _queue.Add((device, state));
        }

        private static void Update()
        {
            UpdateCount++;
            foreach (var device in _devices) device.BeginUpdate();
            (InputDevice device, object state)[] events;
            lock (_lock)
            {
                events = _queue.ToArray();
                _queue.Clear();
            }
            foreach (var e in events) e.device.Apply(e.state);
            ScriptedInput.AfterInputUpdate();
        }
    }
}
