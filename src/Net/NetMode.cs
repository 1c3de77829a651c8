using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>Menu-facing description of a mode.</summary>
    public sealed class NetModeInfo
    {
        public NetModeInfo(string id, string displayName, string description, bool available, bool teamBased,
            Func<NetMode> create, string scoreLabel = "KILLS", int defaultScoreLimit = 25, int defaultTimeLimit = 600)
        { Id = id; DisplayName = displayName; Description = description; Available = available; TeamBased = teamBased;
          Create = create; ScoreLabel = scoreLabel; DefaultScoreLimit = defaultScoreLimit; DefaultTimeLimit = defaultTimeLimit; }

        public string Id { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public bool Available { get; }
        public bool TeamBased { get; }
        public Func<NetMode> Create { get; }
        public string ScoreLabel { get; }
        /// <summary>Defaults a mode wants, set per mode so raising the kill target for FFA does not quietly become the race goal.</summary>
        public int DefaultScoreLimit { get; }
        public int DefaultTimeLimit { get; }
    }

    /// <summary>Every registered mode. Unavailable ones stay listed so the roadmap is in the game.
    /// Additional rules arrive through <see cref="Register"/> rather than being written into this class.</summary>
    public static class NetModeCatalog
    {
        static readonly List<NetModeInfo> Modes = new List<NetModeInfo>
        {
            FfaMode.ModeInfo,
            new NetModeInfo("mp_tdm", "Team Deathmatch", "Two teams, shared score. Coming in a later update.", false, true, null),
            new NetModeInfo("mp_race", "Headshot Race", "Shared targets, 60 seconds, most headshots wins. Coming in a later update.", false, false, null,
                scoreLabel: "HEADSHOTS", defaultScoreLimit: 0, defaultTimeLimit: 60),
            CoopWavesMode.ModeInfo,
        };
        public static System.Collections.Generic.IReadOnlyList<NetModeInfo> All => Modes;

        public static NetModeInfo Get(string id)
        {
            for (int i = 0; i < Modes.Count; i++) if (Modes[i].Id == id) return Modes[i];
            // An unknown id yields Free For All, never null.
            return FfaMode.ModeInfo;
        }

        /// <summary>Adds a mode, or replaces one that shares its id. Replacing keeps the order the menu relies on,
        /// so an update can flip a mode from unavailable to playable without shifting every other entry.</summary>
        public static void Register(NetModeInfo info)
        {
            // The first entry with the same id is overwritten in place. A new id goes to the end.
            for (int i = 0; i < Modes.Count; i++) if (Modes[i].Id == info.Id) { Modes[i] = info; return; }
            Modes.Add(info);
        }
    }

    /// <summary>
    /// A rule set. The host owns the one live instance.
    /// </summary>
    public abstract class NetMode
    {
        public abstract NetModeInfo Info { get; }
        public string Id => Info.Id;

        /// <summary>Context the host binds to the mode. Server-side rules that spawn their own objects (targets, bosses) read it; simple team rules do not need it.</summary>
        protected NetHost Host { get; private set; }
        internal void Bind(NetHost host) { Host = host; }

        /// <summary>Seconds from death to back in the fight.</summary>
        public virtual float RespawnDelay => 3f;
        public virtual float SpawnProtection => 2f;

        public virtual void OnMatchStart() { }
        public virtual void OnPlayerEntered(NetPlayer player) { AssignTeam(player); }
        public virtual void OnPlayerLeft(NetPlayer player) { }
        public virtual void AssignTeam(NetPlayer player) { }

        /// <summary>
        /// The default only blocks self-damage. Team modes override this.
        /// </summary>
        public virtual bool CanDamage(NetPlayer attacker, NetPlayer victim) => attacker != victim;

        /// <summary>Score the kill. Host only.</summary>
        public virtual void OnKill(NetPlayer killer, NetPlayer victim, bool headshot)
        {
            // A death is counted even for a suicide or a null killer. Kill counters only move for
            // a different killer.
            victim.Deaths.Value += 1;
            if (killer == null || killer == victim) return;
            killer.Kills.Value += 1;
            if (headshot) killer.HeadshotKills.Value += 1;
            // In the base rules Score mirrors Kills. An override that scores differently must set
            // Score after calling base.
            killer.Score.Value = killer.Kills.Value;
        }

        public virtual void Tick(double now) { }

        /// <summary>Let a non-player world target (a coop wave dummy) stop a shot. Rules that have
        /// no such targets keep the default.</summary>
        public virtual bool ResolveExtraTargets(NetPlayer shooter, Vector3 origin, Vector3 direction, float maxDistance)
        { return false; }

        /// <summary>Let a rule adjudicate the hit itself. Return true when it resolved the shot and the caller should go no further;
        /// false keeps the normal judgement.</summary>
        public virtual bool ResolveShot(NetPlayer shooter, in FireMessage m, Vector3 direction, HeadPoper.Weapons.WeaponDefinition def, double viewTime, ushort rewindMs)
        { return false; }

        /// <summary>Final ordering for the result screen.</summary>
        public virtual void Rank(List<NetPlayer> players)
        {
            // Order is score descending, deaths ascending, headshot kills descending, then client
            // id ascending. This gives a total, repeatable order on every machine.
            players.Sort((a, b) =>
            {
                int c = b.Score.Value.CompareTo(a.Score.Value);
                if (c != 0) return c;
                c = a.Deaths.Value.CompareTo(b.Deaths.Value);
                if (c != 0) return c;
                c = b.HeadshotKills.Value.CompareTo(a.HeadshotKills.Value);
                return c != 0 ? c : a.OwnerClientId.CompareTo(b.OwnerClientId);
            });
        }

        /// <summary>Yaw a player should face when dropped at <paramref name="position"/>: the heading with the most open room,
        /// favouring the direction toward <paramref name="center"/> and never facing a nearby wall.</summary>
        public static float SpawnYaw(Vector3 position, Vector3 center)
        {
            var eye = position + Vector3.up * AvatarShape.EyeHeight;
            var toward = center - position; toward.y = 0f;
            // If the center is within 0.1 m horizontally, world forward stands in as the inward
            // heading.
            var forward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;
            float best = float.MinValue, bestYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            // Fan around the whole circle rather than sampling only the few degrees either side of inward.
            for (int i = 0; i < 24; i++)
            {
                // 24 steps of 15 degrees cover 0 to 345.
                float yaw = i * 15f;
                var fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                float clear = Physics.SphereCast(eye, 0.25f, fwd, out var hit, 20f, Core.Layers.WorldMask, QueryTriggerInteraction.Ignore)
                    ? hit.distance : 20f;
                float faces = Vector3.Dot(fwd, forward); // 1 = inward, -1 = outward
                // The weight runs from 1.0 facing inward to 0.3 facing outward. Open inward scores
                // 20, open outward 6, and a wall 3 m away inward scores 3 - 100 = -97.
                float score = Mathf.Min(clear, 20f) * (0.65f + 0.35f * faces)
                    - (clear < 4f ? 100f : 0f);          // never face a wall the body is pressed against
                if (score > best) { best = score; bestYaw = yaw; }
            }
            return bestYaw;
        }

        /// <summary>Choose where a respawning player appears: each candidate is scored by its distance to the nearest living
        /// opponent who can damage the player, occupied points score lowest, and one of the best three is picked at random.</summary>
        public virtual Vector3 ChooseSpawn(NetPlayer player, IReadOnlyList<Vector3> candidates, System.Random random)
        {
            // With no candidates the spawn is the world origin.
            if (candidates == null || candidates.Count == 0) return Vector3.zero;
            var scored = new List<(float score, int index)>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++)
            {
                var point = candidates[i];
                // Used when no opponent qualifies, so an empty arena rates every free point about
                // equally.
                float nearest = 1000f;
                bool occupied = false;
                var all = NetPlayer.All;
                for (int j = 0; j < all.Count; j++)
                {
                    var other = all[j];
                    // Self, dead players and avatars with no snapshot yet neither block nor
                    // threaten a point.
                    if (other == player || !other.Alive.Value || other.Poses.IsEmpty) continue;
                    var pos = other.Poses.Latest.Position;
                    float d = Vector3.Distance(pos, point);
                    // A point within 1.6 m of any living player counts as taken, whether friend or
                    // foe.
                    if (d < 1.6f) occupied = true;

                    // An opponent with a clear line of sight to the point counts as much closer than one behind cover.
                    if (CanDamage(other, player))
                    {
                        // The line runs from the opponent's eye to chest height at the point. A
                        // visible opponent 20 m away counts as 7 m.
                        float seen = !Physics.Linecast(pos + Vector3.up * AvatarShape.EyeHeight, point + Vector3.up * 1.5f, Core.Layers.WorldMask, QueryTriggerInteraction.Ignore)
                            ? d * 0.35f : d;
                        if (seen < nearest) nearest = seen;
                    }
                }
                // Tiebreak jitter well below any real distance gap, so two deaths in the same spot need not pick the same point.
                var sc = occupied ? -1f : nearest + (float)random.NextDouble() * 0.5f;
                scored.Add((sc, i));
            }
            scored.Sort((a, b) => b.score.CompareTo(a.score));
            // The pick is random among the top three, or fewer candidates. An occupied point can
            // still be chosen when fewer than three are free.
            int take = random.Next(Mathf.Min(3, scored.Count));
            return candidates[scored[take].index];
        }
    }
}
