/*
 * Handles the player's side of base building in the defense mode: placing towers in build mode,
 * inspecting and managing a looked-at tower, and repairs. Each Update first checks Active and
 * resets everything if the run isn't live. Otherwise build mode runs repair-all, slot selection
 * and the placement ghost, and normal mode runs look targeting with the hold-E panel. Actual
 * building, upgrading, selling and repairing are handed to the DefenseMode passed to Configure.
 * Gate and Ungate stop the weapon from firing while build mode or the panel is up.
 */
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HeadPoper.Modes.Defense
{
    /// <summary>
    /// The base kit: build/place mode (tab toggles), the look target (hold E for the panel), pad
    /// ghosts, and repair. Lives on the player so build mode and the panel can hold firing.
    /// Everything it does is gated on Active: only during an alive, in-session defense run.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    public sealed class DefenseBuilder : MonoBehaviour
    {
        DefenseMode _mode;
        ModeManager _modes;
        PlayerRig _rig;

        GameObject _ghost;
        string _ghostId;
        LineRenderer _ring;
        Material _ok;
        Material _bad;
        /// <summary>
        /// Seconds E has been held on the current look tower, in unscaled time.
        /// </summary>
        float _holdE;
        /// <summary>
        /// Seconds F has been held in build mode, in unscaled time.
        /// </summary>
        float _holdF;
        /// <summary>
        /// Set by Gate so that Ungate only rewrites the weapon state once after a gate, not every
        /// frame.
        /// </summary>
        bool _gated;

        const float HoldSeconds = 0.25f;
        const float RepairAllHold = 0.6f;

        public bool BuildMode { get; private set; }
        public int Selected { get; private set; }
        public int GhostPad { get; private set; } = -1;
        public bool GhostOk { get; private set; }
        public DefenseTower LookTower { get; private set; }
        public bool PanelOpen { get; private set; }
        public float RepairAllProgress => Mathf.Clamp01(_holdF / RepairAllHold);
        public float HoldProgress => Mathf.Clamp01(_holdE / HoldSeconds);
        /// <summary>
        /// Selected indexes DefenseSettings.towers directly.
        /// </summary>
        public TowerDef SelectedDef => _mode.Settings.towers[Selected];

        /// <summary>Tests drive the look target and ghost with these instead of a physics hit.</summary>
        public Ray? ScriptRay { get; set; }
        /// <summary>
        /// DebugHoldE acts as a held E key, and DebugRepair as a single F press that clears itself
        /// once used.
        /// </summary>
        public bool DebugHoldE { get; set; }
        public bool DebugRepair { get; set; }

        /// <summary>
        /// Until this runs, _modes is null, Active stays false and Update only performs its reset
        /// path.
        /// </summary>
        public void Configure(DefenseMode mode, ModeManager modes, PlayerRig rig)
        {
            _mode = mode;
            _modes = modes;
            _rig = rig;
            // One material per ghost state.
            _ok = DefenseWorld.Materials.CreateAlphaBlended(null, new Color(0.30f, 1f, 0.40f, 0.45f));
            _bad = DefenseWorld.Materials.CreateAlphaBlended(null, new Color(1f, 0.25f, 0.20f, 0.45f));

            var ring = new GameObject("GhostRing");
            ring.transform.SetParent(transform, false);
            _ring = ring.AddComponent<LineRenderer>();
            // 65 positions with loop set; DefenseTower.DrawRing fills them for the ghost's range
            // circle.
            _ring.positionCount = 65;
            _ring.loop = true;
            _ring.widthMultiplier = 0.08f;
            _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ring.enabled = false;
        }

        /// <summary>
        /// Build input requires this defense mode to be current and allow building, no pause or
        /// session end, a locked cursor and a live player.
        /// </summary>
        bool Active =>
            _modes != null && _modes.CurrentMode == _mode && _mode.CanBuild && !_modes.IsPaused
            && !_modes.SessionEnded && CursorLock.IsLocked && _rig.Health != null && !_rig.Health.IsDead;

        /// <summary>Turns build mode on or off; leaving it hides the ghost.</summary>
        public void SetBuildMode(bool on)
        {
            BuildMode = on;
            if (!on) HideGhost();
        }

        /// <summary>Slot indexes follow DefenseSettings.towers; locked towers can't be selected.</summary>
        public void Select(int index)
        {
            var settings = _mode.Settings;
            // Out-of-range and locked indexes are ignored, and Selected keeps its previous value.
            if (index < 0 || index >= settings.towers.Length) return;
            if (!settings.IsTowerUnlocked(settings.towers[index])) return;
            Selected = index;
        }

        void Update()
        {
            if (!Active)
            {
                // Leaving the active state drops build mode and the look target and resets the F
                // timer, so nothing resumes half-held.
                if (BuildMode) SetBuildMode(false);
                ClearLook();
                _holdF = 0f;
                Ungate();
                return;
            }

            var kb = Keyboard.current;
            var mouse = Mouse.current;

            // G breaks out of the build break into the next wave.
            if (kb != null && _mode.Phase == DefensePhase.Build && kb.gKey.wasPressedThisFrame)
                _mode.Ready();

            // Tab or B toggles build mode.
            if (kb != null && (kb.tabKey.wasPressedThisFrame || kb.bKey.wasPressedThisFrame))
                SetBuildMode(!BuildMode);

            if (BuildMode)
            {
                ClearLook();
                var holdingF = kb != null && kb.fKey.isPressed;
                // Repair-all needs at least two damaged towers; while F is held with fewer, the
                // timer neither grows nor resets.
                if (holdingF && _mode.DamagedCount() >= 2)
                {
                    var before = _holdF;
                    _holdF += Time.unscaledDeltaTime;
                    // Fires only on the frame the hold crosses 0.6 s, so holding longer doesn't
                    // repeat the repair; releasing F resets the timer.
                    if (before < RepairAllHold && _holdF >= RepairAllHold)
                        _mode.RepairAll();
                }
                else if (!holdingF) _holdF = 0f;

                // Digit keys 1 to 5 map to slots 0 to 4.
                if (kb != null)
                    for (var i = 0; i < 5; i++)
                        if (kb[Key.Digit1 + i].wasPressedThisFrame) Select(i);
                if (mouse != null)
                {
                    var scroll = mouse.scroll.ReadValue().y;
                    // Scrolling up selects the previous slot, and scrolling down selects the next.
                    if (Mathf.Abs(scroll) > 0.1f) Cycle(scroll > 0f ? -1 : 1);
                }

                UpdateGhost();
                // UpdateGhost ran just before, so the click uses this frame's pad and GhostOk.
                if (mouse != null && mouse.leftButton.wasPressedThisFrame && GhostPad >= 0 && GhostOk)
                    _mode.TryBuild(GhostPad, SelectedDef);
                // Right-click leaves build mode, which also hides the ghost.
                if (mouse != null && mouse.rightButton.wasPressedThisFrame)
                    SetBuildMode(false);
            }
            else
            {
                UpdateLook(kb, mouse);
            }

            // Build mode and the open panel hold the gun.
            if (BuildMode || PanelOpen) Gate();
            else Ungate();
        }

        /// <summary>Station order, skipping anything build-locked.</summary>
        void Cycle(int direction)
        {
            var settings = _mode.Settings;
            for (var step = 1; step <= settings.towers.Length; step++)
            {
                // Adding four times the slot count keeps the modulo non-negative when direction is
                // −1; for example, with 5 slots and Selected 0 it gives (0 − 1 + 20) % 5 = 4.
                var index = (Selected + direction * step + settings.towers.Length * 4) % settings.towers.Length;
                // If no other slot is unlocked, the search ends back on the current slot.
                if (settings.IsTowerUnlocked(settings.towers[index])) { Selected = index; break; }
            }
        }

        /// <summary>
        /// A scripted ray replaces the camera ray when set.
        /// </summary>
        Ray LookRay => ScriptRay ?? new Ray(_rig.Camera.transform.position, _rig.Camera.transform.forward);

        void UpdateGhost()
        {
            var ray = LookRay;
            var layout = _mode.Layout;
            var pad = -1;
            var best = float.MaxValue;
            // Without a world hit, the aim point is 60 units along the ray, and only the cone test
            // below can pick a pad.
            var aim = ray.origin + ray.direction * 60f;
            if (Physics.Raycast(ray, out var hit, 60f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                aim = hit.point;
            for (var i = 0; i < layout.pads.Count; i++)
            {
                var point = layout.pads[i].position;
                // The ray's hit point wins, or else the pad sitting in a ~7 degree cone.
                float score;
                // Pads within 3.5 units of the hit score their distance, which is always below any
                // cone score of 3.5 plus angle; for example, a pad 2 units from the hit beats a
                // pad 1 degree off the ray (score 4.5).
                if (hit.collider != null && LanePath.Flat(point, aim) < 3.5f)
                    score = LanePath.Flat(point, aim);
                else
                {
                    // The cone test aims at a point half a unit above the pad and ignores pads
                    // farther than 45 units.
                    var to = point + Vector3.up * 0.5f - ray.origin;
                    var angle = Vector3.Angle(ray.direction, to);
                    if (angle > 7f || to.magnitude > 45f) continue;
                    score = 3.5f + angle;
                }
                if (score < best) { best = score; pad = i; }
            }

            GhostPad = pad;
            if (pad < 0)
            {
                HideGhost();
                return;
            }

            var def = SelectedDef;
            // The ghost is valid only on an empty pad with enough scrap and an unlocked tower.
            GhostOk = _mode.Towers[pad] == null && _mode.Scrap >= _mode.BuildCost(def) && _mode.Settings.IsTowerUnlocked(def);

            // The ghost model is rebuilt only when there is none or the selected tower changed.
            if (_ghost == null || _ghostId != def.id)
            {
                HideGhost();
                _ghost = DefenseWorld.Art.BuildTower(def.id, 1, transform, DefenseWorld.Materials);
                _ghostId = def.id;
                // Colliders are removed so the ghost can't catch the look or placement raycasts.
                foreach (var col in _ghost.GetComponentsInChildren<Collider>()) Destroy(col);
            }
            var buildPad = layout.pads[pad];
            _ghost.SetActive(true);
            _ghost.transform.SetPositionAndRotation(buildPad.position, Quaternion.Euler(0f, buildPad.yaw, 0f));
            // Every renderer gets the green or red material, replacing all of its material slots.
            var ghostMat = GhostOk ? _ok : _bad;
            foreach (var renderer in _ghost.GetComponentsInChildren<Renderer>())
            {
                var mats = renderer.sharedMaterials;
                for (var i = 0; i < mats.Length; i++) mats[i] = ghostMat;
                renderer.sharedMaterials = mats;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            _ring.enabled = true;
            _ring.sharedMaterial = DefenseWorld.Materials.GetUnlit(GhostOk
                ? new Color(0.4f, 1f, 0.5f)
                : new Color(1f, 0.3f, 0.25f));
            // The ring shows the level 1 range of the selected tower.
            DefenseTower.DrawRing(_ring, buildPad.position, def.levels[0].range);
        }

        void HideGhost()
        {
            if (_ghost != null) Destroy(_ghost);
            _ghost = null;
            _ghostId = null;
            GhostPad = -1;
            if (_ring != null) _ring.enabled = false;
        }

        void UpdateLook(Keyboard kb, Mouse mouse)
        {
            DefenseTower tower = null;
            // Looks for a tower up to 40 units away on the select layers; any child collider of a
            // tower counts.
            if (Physics.Raycast(LookRay, out var hit, 40f, Layers.SelectMask, QueryTriggerInteraction.Ignore))
                tower = hit.collider.GetComponentInParent<DefenseTower>();

            // A new look target hides the old range display and restarts the E hold.
            if (tower != LookTower)
            {
                if (LookTower != null) LookTower.ShowRange(false);
                LookTower = tower;
                _holdE = 0f;
            }
            if (LookTower == null) { PanelOpen = false; return; }
            LookTower.ShowRange(true);

            var holding = DebugHoldE || (kb != null && kb.eKey.isPressed);
            // Releasing E resets the hold, so the panel needs 0.25 s of continuous holding.
            _holdE = holding ? _holdE + Time.unscaledDeltaTime : 0f;
            PanelOpen = _holdE >= HoldSeconds;

            // Repair works on the looked-at tower without opening the panel.
            if (DebugRepair || (kb != null && kb.fKey.wasPressedThisFrame))
            {
                DebugRepair = false;
                _mode.TryRepair(LookTower);
            }
            if (!PanelOpen || mouse == null) return; // clicks do nothing until the panel opens
            if (mouse.leftButton.wasPressedThisFrame)
                _mode.TryUpgrade(LookTower);
            else if (mouse.rightButton.wasPressedThisFrame)
            {
                // After a sale the look target is cleared, so the next frame raycasts again.
                _mode.Sell(LookTower);
                LookTower = null;
                PanelOpen = false;
            }
        }

        void ClearLook()
        {
            // Hides the range ring of the tower being left and resets the panel hold.
            if (LookTower != null) LookTower.ShowRange(false);
            LookTower = null;
            PanelOpen = false;
            _holdE = 0f;
        }

        void Gate()
        {
            _gated = true;
            _rig.Weapon.CanFire = false;
            // The viewmodel is hidden only in build mode; with the panel open the gun stays
            // visible but can't fire.
            if (_rig.Viewmodel != null) _rig.Viewmodel.Hidden = BuildMode;
        }

        void Ungate()
        {
            if (!_gated) return;
            _gated = false;
            if (_rig.Viewmodel != null) _rig.Viewmodel.Hidden = false;
            // Firing comes back only when the manager has a mode and is neither paused nor ended.
            if (_modes != null)
                _rig.Weapon.CanFire = _modes.HasMode && !_modes.IsPaused && !_modes.SessionEnded;
        }
    }
}
