/*
 * Shows the first-person model for the weapon currently equipped and poses it every frame.
 * Configure must run first: it stores references, subscribes to the weapon's Equipped and Fired
 * events, and shows the model at once if a weapon is already equipped. OnDestroy removes those
 * subscriptions. Models are built once per viewmodel id and toggled active. OnFired raises a kick
 * level that LateUpdate decays while it combines the hip/ADS blend, movement bob, kick, reload
 * tuck and draw rise into a local pose, hiding the model while scoped.
 */
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Weapons.Viewmodels
{
    /// <summary>
    /// First-person weapon stand-in: switches the stand-in model on equip and animates kick / reload tuck / draw rise.
    /// </summary>
    public sealed class PlaceholderViewmodel : MonoBehaviour
    {
        [SerializeField] private Vector3 hipPosition = new Vector3(0.17f, -0.17f, 0.36f);
        [SerializeField] private Vector3 adsPosition = new Vector3(0.0f, -0.10f, 0.30f);
        [SerializeField] private float kickBack = 0.04f;
        [SerializeField] private float kickPitchDegrees = 6f;
        [SerializeField] private float kickReturnRate = 16f;
        [SerializeField] private float reloadDrop = 0.12f;
        [SerializeField] private float reloadRollDegrees = 28f;
        [SerializeField] private float drawDrop = 0.22f;
        [SerializeField] private float bobAmount = 0.012f;
        [SerializeField] private float bobFrequency = 1.8f;

        private HitscanWeapon _weapon;
        private WeaponAds _ads;
        private IWeaponCarrier _carrier;
        private MaterialLibrary _materials;
        /// <summary>
        /// Keyed by viewmodel id; switching weapons deactivates models instead of destroying them,
        /// so definitions with the same id share one model.
        /// </summary>
        private readonly Dictionary<string, GameObject> _models = new Dictionary<string, GameObject>(8);
        private GameObject _current;
        /// <summary>
        /// Recoil level between 0 and 1.5, raised per shot and decayed exponentially in LateUpdate.
        /// </summary>
        private float _kick;
        private float _bobPhase;
        private int _layer;

        public void Configure(HitscanWeapon weapon, WeaponAds ads, IWeaponCarrier carrier, MaterialLibrary materials, int layer)
        {
            _weapon = weapon;
            _ads = ads;
            _carrier = carrier;
            _materials = materials;
            _layer = layer;
            _weapon.Equipped += OnEquipped;
            _weapon.Fired += OnFired;
            if (_weapon.Instance != null) OnEquipped(_weapon.Instance);
        }

        private void OnDestroy()
        {
            if (_weapon == null) return;
            _weapon.Equipped -= OnEquipped;
            _weapon.Fired -= OnFired;
        }

        private void OnEquipped(WeaponInstance instance)
        {
            if (_current != null) _current.SetActive(false);
            // Falls back to the definition id when viewmodelId is null.
            var viewmodelId = instance.Definition.viewmodelId ?? instance.Definition.id;
            if (!_models.TryGetValue(viewmodelId, out var model))
            {
                model = PlaceholderGunModel.Build(viewmodelId, transform, _materials);
                // The layer is applied after the build so that every child part gets it as well.
                Layers.SetLayerRecursively(model, _layer);
                _models.Add(viewmodelId, model);
            }

            _current = model;
            _current.SetActive(true);
            // Clears kick so a newly equipped weapon does not inherit recoil from the previous
            // one.
            _kick = 0f;
        }

        private void OnFired(ShotInfo shot)
        {
            var def = _weapon.Definition;
            // Example: recoilPitch 0.9 gives scale 1 and adds 0.6 per shot; recoilPitch 0.18
            // clamps to 0.4 and adds 0.24. Without decay, three shots at scale 1 give 0.6, 1.2 and
            // then the 1.5 cap.
            var kickScale = def != null ? Mathf.Clamp(def.recoilPitch / 0.9f, 0.4f, 3f) : 1f;
            _kick = Mathf.Min(1.5f, _kick + kickScale * 0.6f);
        }

        private void LateUpdate()
        {
            if (_current == null || _weapon == null) return;
            var scoped = _ads != null && _ads.IsScoped;
            // The model is hidden while scoped and the pose update is skipped entirely.
            if (_current.activeSelf == scoped) _current.SetActive(!scoped);
            if (scoped) return;

            var dt = Time.deltaTime;
            // Frame-rate independent decay: at a rate of 16 the kick halves about every 0.043 s
            // (ln 2 / 16).
            _kick = _kick * Mathf.Exp(-kickReturnRate * dt);
            var blend = _ads != null ? _ads.Blend : 0f;
            // Smoothstep easing: a blend of 0.25 becomes 0.156, while 0.5 stays 0.5.
            blend = blend * blend * (3f - 2f * blend);
            var position = Vector3.Lerp(hipPosition, adsPosition, blend);
            var euler = Vector3.zero;
            if (_carrier != null)
            {
                var velocity = _carrier.Velocity;
                var planar = Mathf.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
                // Zero while airborne, so the bob amplitude drops to nothing, though the phase
                // keeps advancing at the 0.2 minimum rate. Max(0.1) guards the division when
                // BaseSpeed is zero.
                var speedRatio = _carrier.IsGrounded ? Mathf.Clamp01(planar / Mathf.Max(0.1f, _carrier.BaseSpeed)) : 0f;
                _bobPhase += dt * bobFrequency * 2f * Mathf.PI * Mathf.Max(0.2f, speedRatio);
                var amplitude = bobAmount * speedRatio * (1f - 0.7f * blend);
                // Because of Abs(Sin), the vertical bob peaks twice per horizontal cosine cycle.
                // Amplitude falls to 30% at full ADS.
                position += new Vector3(Mathf.Cos(_bobPhase) * amplitude, Mathf.Abs(Mathf.Sin(_bobPhase)) * amplitude, 0f);
            }

            position.z -= kickBack * _kick;
            euler.x -= kickPitchDegrees * _kick;

            if (_weapon.IsReloading)
            {
                // A sine arch that is 0 when progress is 0 or 1 and peaks at progress 0.5.
                var tuck = Mathf.Sin(_weapon.ReloadProgress * Mathf.PI);
                position.y -= reloadDrop * tuck;
                euler.z += reloadRollDegrees * tuck;
                euler.x += 10f * tuck;
            }

            var draw = _weapon.DrawProgress;
            if (draw < 1f)
            {
                // Rise eases from 1 at draw 0 to 0 at draw 1; at draw 0.5, rise is 0.5, giving a
                // 0.11 drop and a 15 degree pitch.
                var rise = 1f - (draw * draw * (3f - 2f * draw));
                position.y -= drawDrop * rise;
                euler.x += 30f * rise;
            }

            transform.localPosition = position;
            transform.localRotation = Quaternion.Euler(euler);
        }
    }
}
