/*
 * Places the arena's pickup pads for a networked match and keeps them in step with the server.
 * Configure spawns each pad from a layout and gives it an index, a locally taken pickup sends that
 * index to the server, and Update applies the server's availability bitmask to the local pads.
 * NetWorldModule is the entry point: for a networked match request it registers the match mode and
 * attaches NetWorld and these pickups, then adds the coop world and a bot driver depending on mode
 * and command line.
 */
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Modes.Waves;
using HeadPoper.Weapons;
using HeadPoper.Weapons.Pickups;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// Networked world pickups: the arena's pad layout spawns ONCE, pads enumerate in stable layout
    /// order, the local player reports takes to the server, and this side applies the server's state.
    /// </summary>
    public sealed class NetPickups : MonoBehaviour
    {
        /// <summary>
        /// Pad index i here is bit i of the server's PadsAvailable mask; _ammo runs in parallel and
        /// records which pads hold ammo.
        /// </summary>
        private readonly List<PickupBase> _pads = new List<PickupBase>(8);
        private readonly List<bool> _ammo = new List<bool>(8);
        /// <summary>
        /// Last mask applied by Update; it starts with every bit set.
        /// </summary>
        private uint _applied = 0xFFFFFFFFu;

        /// <summary>
        /// Pads 0 and 1 come back after 25 seconds, every later pad after 15.
        /// </summary>
        public static float RespawnSeconds(int pad) => pad >= 2 ? 15f : 25f;

        public void Configure(GameContext ctx, int matchId)
        {
            var provider = ctx.Player != null && ctx.Player.Interactor != null ? ctx.Player.Interactor.Provider : null;
            if (provider == null || ctx.Arena == null) { return; }

            if (!WavePickupLayouts.TryGet(ctx.ArenaDefinition != null ? ctx.ArenaDefinition.id : null, out var layout))
            {
                layout = WavePickupLayouts.Generate(ctx.Arena);
            }
            var weapons = new List<string>();
            // Handguns are left out of the weapon pool.
            foreach (var w in WeaponRegistry.All) { if (!WeaponRoster.IsHandgun(w.id)) { weapons.Add(w.id); } }

            float floorY = ctx.Arena.PlayerSpawnPosition.y;
            int wi = 0;
            // The cap of 32 keeps every pad index within the 32 bits of the availability mask.
            for (int i = 0; i < layout.Length && i < 32; i++)
            {
                var spec = layout[i];
                var pos = new Vector3(spec.X, floorY + 2f, spec.Z);
                // The ray starts 2 units above spawn height and reaches 2 below it; a miss leaves
                // the pickup at spawn height.
                if (Physics.Raycast(pos, Vector3.down, out var floor, 4f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    pos = floor.point; // pickups rest ON the floor
                }
                else { pos.y = floorY; }

                PickupBase p;
                if (spec.Ammo)
                {
                    p = provider.SpawnAmmo(pos, 0.5f, 1e6f);
                }
                else
                {
                    // The choice depends only on matchId and the count of weapon pads so far: with
                    // matchId 5 and 4 weapons, the first three weapon pads take entries 1, 0 and
                    // 3, so clients with the same registry order lay out the same weapons; an
                    // empty pool falls back to "rifle".
                    string id = weapons.Count > 0 ? weapons[(matchId + wi * 3) % weapons.Count] : "rifle";
                    wi++;
                    p = provider.SpawnWeapon(id, pos, -1, -1, 1e6f);
                }
                // A failed spawn takes no index, so indices count only pads that were spawned.
                if (p == null) { continue; }

                // Copied into a per-iteration local so each Consumed handler reports its own pad
                // rather than the final count.
                int index = _pads.Count;
                p.Consumed += _ => OnTaken(index);
                _pads.Add(p);
                _ammo.Add(spec.Ammo);
            }
        }

        private void OnTaken(int index)
        {
            NetPlayer.Local?.SendTakePad(index);
        }

        private void Update()
        {
            var match = NetMatchState.Current;
            if (match == null || _pads.Count == 0) { return; }
            var bits = match.PadsAvailable.Value;
            // Pads are only walked when the mask changes.
            if (bits == _applied) { return; }
            _applied = bits;

            for (int i = 0; i < _pads.Count; i++)
            {
                var pad = _pads[i];
                if (pad == null) { continue; }
                bool avail = (bits & (1u << i)) != 0;
                // Only pads whose local state disagrees with their bit are restored or hidden.
                if (avail && !pad.IsAvailable) { pad.Restore(); }
                else if (!avail && pad.IsAvailable) { pad.HideRemote(); }
            }
        }
    }

    /// <summary>The wiring seam: installs only in a networked arena session — every other path
    /// ignores the payload.</summary>
    [GameModule(Order = 160)]
    public sealed class NetWorldModule : IGameModule
    {
        public void Install(GameContext context)
        {
            // Any request without a networked match payload leaves the session untouched.
            if (!(context.Request?.Payload is NetMatchPayload payload)) { return; }
            var manager = HeadPoper.Modes.ModeManager.Current;
            if (manager == null || context.Player == null) { return; }

            var info = NetModeCatalog.Get(context.Request.ModeId);
            var mode = new NetMatchGameMode(info, context);
            manager.AddMode(mode);

            // Swapping weapons never drops the old one in a networked match.
            if (context.Player.Interactor != null) { context.Player.Interactor.DropOnSwap = false; }

            var worldGo = context.CreateSystemObject("Net");
            var world = worldGo.AddComponent<NetWorld>();
            world.Configure(context, manager, mode, payload.MatchId);
            worldGo.AddComponent<NetPickups>().Configure(context, payload.MatchId);

            if (info.Id == "mp_waves")
            {
                HeadPoper.Modes.Waves.WavesMode waves = null;
                // If several waves modes are registered, the last one found is used.
                for (int i = 0; i < manager.ModeCount; i++) { if (manager.GetMode(i) is HeadPoper.Modes.Waves.WavesMode found) { waves = found; } }
                CoopWorld coop = worldGo.AddComponent<CoopWorld>();
                coop.Configure(context, waves, HeadPoper.Bosses.BossDirector.Current);
            }

            // "coop" and "coopidle" get the coop driver, the latter flagged idle; any other
            // non-null bot name goes to the general bot driver.
            if (NetCli.Bot == "coop" || NetCli.Bot == "coopidle")
            {
                CoopBotDriver driver = context.Player.gameObject.AddComponent<CoopBotDriver>();
                driver.Configure(context, NetCli.Bot == "coopidle");
            }
            else if (NetCli.Bot != null)
            {
                var driver = context.Player.gameObject.AddComponent<NetBotDriver>();
                driver.Configure(context, NetCli.Bot);
            }
        }
    }
}
