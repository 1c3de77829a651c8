/*
 * Builds the local player from scratch: a root with a CharacterController, an AimPivot at eye
 * height, a KickPivot under it and a camera under that, then adds the input reader, motor,
 * footsteps, look, view kick, weapon, ADS, inventory, pickup interactor and health, and hands them
 * all to PlayerRig. Each Configure call receives parts created before it, so the creation order
 * matters; the reader's execution order of -100 lets the motor, look and weapon read intents it
 * set earlier in the same frame.
 */
using HeadPoper.Core;
using HeadPoper.Core.Input;
using HeadPoper.Weapons;
using HeadPoper.Weapons.Pickups;
using UnityEngine;

namespace HeadPoper.Player
{
    /// <summary>
    /// Create copies these values into the CharacterController, the AimPivot height, the camera
    /// clip planes and PlayerHealth.
    /// </summary>
    [System.Serializable]
    public sealed class PlayerBlueprint
    {
        /// <summary>
        /// Create places the controller centre at half this height, so 1.8 gives a centre of 0.9
        /// and the capsule's bottom rests on the root's pivot.
        /// </summary>
        public float height = 1.8f;
        public float radius = 0.35f;
        public float eyeHeight = 1.65f;
        public float stepOffset = 0.35f;
        public float slopeLimit = 50f;

        [Tooltip("Near plane (m). 0.1 gives ~3x the depth precision of the old 0.03 and is still well inside the 0.35 m body radius, so hugging a wall never clips through it (the viewmodel has its own overlay camera).")]
        public float nearClip = 0.1f;

        [Tooltip("Far plane (m). Farthest skyline tower is ~270 m from the player; do not raise it without need (depth precision).")]
        public float farClip = 300f;

        /// <summary>
        /// PlayerHealth.Configure floors this at 1, so 0 or a negative value becomes 1.
        /// </summary>
        [Tooltip("Hit points (only matters in modes that disable invulnerability, e.g. Waves).")]
        public float maxHealth = 100f;
    }

    /// <summary>
    /// One place that assembles the local player: modes may configure it,
    /// they never wire the rig themselves.
    /// </summary>
    public static class PlayerFactory
    {
        public static PlayerRig Create(
            PlayerBlueprint blueprint,
            MovementSettings movement,
            WeaponSettings weapon,
            GameInput input,
            Vector3 position,
            Quaternion rotation,
            Color background,
            Transform parent)
        {
            GameObject go = new GameObject("Player");
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(position, rotation);
            go.layer = Layers.Player;

            CharacterController controller = go.AddComponent<CharacterController>();
            controller.height = blueprint.height;
            controller.radius = blueprint.radius;
            controller.center = new Vector3(0f, blueprint.height * 0.5f, 0f);
            controller.stepOffset = blueprint.stepOffset;
            controller.slopeLimit = blueprint.slopeLimit;
            // Zero means the controller never discards a Move call for being too short, so slow
            // per-frame steps still register.
            controller.minMoveDistance = 0f;

            Transform aim = new GameObject("AimPivot").transform;
            aim.SetParent(go.transform, false);
            aim.localPosition = new Vector3(0f, blueprint.eyeHeight, 0f);

            // AimPivot carries aim pitch; KickPivot carries view kick; the camera is a child of KickPivot.
            Transform kickPivot = new GameObject("KickPivot").transform;
            kickPivot.SetParent(aim, false);

            GameObject camObj = new GameObject("PlayerCamera") { tag = "MainCamera" };
            camObj.transform.SetParent(kickPivot, false); // inherits both pivots
            Camera camera = camObj.AddComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = background;
            camera.nearClipPlane = blueprint.nearClip;
            camera.farClipPlane = blueprint.farClip;
            camObj.AddComponent<AudioListener>();
            // PlayerCameraBinder syncs GameSettings' vertical FOV to this camera and owns
            // ADS optical zoom and the sprint FOV kick.
            PlayerCameraBinder binder = camObj.AddComponent<PlayerCameraBinder>();

            // Runs after the camera exists so every child so far, camera included, gets the Player
            // layer; the weapon object, made later, sets its own layer.
            Layers.SetLayerRecursively(go, Layers.Player);

            PlayerInputReader reader = go.AddComponent<PlayerInputReader>();
            reader.Configure(input, movement);

            PlayerMotor motor = go.AddComponent<PlayerMotor>();
            // The motor keeps the reader reference and pulls Move, Jump and sprint state from it
            // each Update.
            motor.Configure(movement, reader);
            binder.SetSprintSource(motor);
            go.AddComponent<PlayerFootsteps>();

            PlayerLook look = go.AddComponent<PlayerLook>();
            look.Configure(reader, aim);

            ViewKick kick = kickPivot.gameObject.AddComponent<ViewKick>();

            GameObject weaponObj = new GameObject("Weapon");
            weaponObj.transform.SetParent(aim, false);
            weaponObj.layer = Layers.Player;
            HitscanWeapon hitscan = weaponObj.AddComponent<HitscanWeapon>();
            // The weapon's kick drives KickPivot.
            hitscan.Configure(weapon, reader, aim, kick);
            hitscan.BindCarrier(motor, look);
            // The lambda is evaluated each time it is called, so it picks up whichever definition
            // is equipped then, and falls back to 0.18 s when there is none.
            reader.Sprint.OutDelay = () =>
                hitscan.Definition != null ? hitscan.Definition.sprintOutTime : 0.18f;
            WeaponAds ads = weaponObj.AddComponent<WeaponAds>();
            ads.Configure(hitscan, reader, binder, look, motor);
            WeaponInventory inventory = weaponObj.AddComponent<WeaponInventory>();
            inventory.Configure(weapon, hitscan, reader);

            PickupInteractor interactor = go.AddComponent<PickupInteractor>();
            interactor.Configure(weapon, inventory, reader, aim, go.transform);

            PlayerHealth health = go.AddComponent<PlayerHealth>();
            health.Configure(blueprint.maxHealth);

            PlayerRig rig = go.AddComponent<PlayerRig>();
            // Initialize also adds and configures the DeathCam.
            rig.Initialize(reader, motor, look, kick, camera, binder, aim, hitscan, ads, inventory, interactor, health);

            // Equip the starting loadout.
            inventory.ResetToLoadout();

            return rig;
        }
    }
}
