using HeadPoper.Modes;
using UnityEngine;

namespace HeadPoper.Progression
{
    /// <summary>
    /// Keeps the profile saved: after the autosave interval elapses, at the main menu and results
    /// transitions, on app pause and on app exit. While a session is running the longer in-session
    /// interval applies (stats change every shot; the session result itself is written once).
    /// </summary>
    public sealed class ProgressionRunner : MonoBehaviour
    {
        private ProgressionService _service;
        private float _nextSave;
        private float _lastSave;

        public void Configure(ProgressionService service)
        {
            _service = service;
            // The first interval autosave waits a full interval after configuration.
            _nextSave = Time.unscaledTime + service.Settings.autosaveInterval;
            _lastSave = Time.unscaledTime;
            Core.GameEvents.FlowStateChanged += OnFlowStateChanged;
        }

        private void OnFlowStateChanged(Core.Flow.FlowState state)
        {
            if (state == Core.Flow.FlowState.MainMenu || state == Core.Flow.FlowState.Results) _service?.SaveIfDirty();
        }

        private void Update()
        {
            if (_service == null || Time.unscaledTime < _nextSave) return;
            // Mid-session the cadence is stretched: this only bounds what a crash mid-session loses (counters),
            // and session results are saved the instant they land regardless.
            if (ModeManager.Current != null && ModeManager.Current.SessionRunning
                && Time.unscaledTime < _lastSave + _service.Settings.inSessionAutosaveInterval) return;
            _nextSave = Time.unscaledTime + _service.Settings.autosaveInterval;
            // Only a tick with pending changes restarts the in-session clock, so a clean tick does
            // not push back the next mid-session save.
            if (_service.IsDirty) _lastSave = Time.unscaledTime;
            _service.SaveIfDirty();
        }

        private void OnApplicationPause(bool paused) { if (paused) _service?.SaveIfDirty(); }

        private void OnApplicationQuit() { _service?.SaveIfDirty(); }

        private void OnDestroy()
        {
            // Unsubscribed first, because the static event would otherwise keep calling into a
            // destroyed runner.
            Core.GameEvents.FlowStateChanged -= OnFlowStateChanged;
            if (_service == null) return;
            _service.SaveIfDirty();
            // Cleared only if Current still points at this runner's service, so a newer service is
            // left in place.
            if (ReferenceEquals(ProgressionService.Current, _service)) ProgressionService.Current = null;
        }
    }
}
