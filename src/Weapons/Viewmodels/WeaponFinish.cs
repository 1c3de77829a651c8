using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Weapons.Viewmodels
{
    /// <summary>
    /// One gun's painted look — the polymer body and the metal parts, each driven through the
    /// surface shader's scalar paint channels (albedo colour, smoothness, metallic).
    /// </summary>
    public sealed class WeaponFinish
    {
        /// <summary>
        /// Id is the catalogue key; Register and TryGet match it exactly and by case.
        /// </summary>
        public string Id;
        public string Name;

        /// <summary>
        /// The weapon this finish belongs to. Null means the finish fits any weapon.
        /// </summary>
        public string WeaponId;

        /// <summary>
        /// Only the shipped entries set Metal, Polymer, Accent, Glow and Swatch through Add. Any
        /// other finish starts them at the Color default.
        /// </summary>
        public Color Metal;
        public float MetalSmoothness = 0.42f, MetalMetallic = 0.35f;
        public Color Polymer;
        public float PolymerSmoothness = 0.2f;

        public Color Accent;
        public float AccentSmoothness = 0.35f;
        public float AccentMetallic;

        /// <summary>Glow colour and how hard it pushes through the bloom.</summary>
        public Color Glow;
        public float GlowIntensity = 4f;

        /// <summary>
        /// Add never sets this, so every shipped finish leaves it false.
        /// </summary>
        public bool UseWeaponAccent;

        /// <summary>What a menu shows for this finish.</summary>
        public Color Swatch;

        /// <summary>
        /// A null WeaponId fits every weapon, even a null weaponId. A set one fits only the exact
        /// id.
        /// </summary>
        public bool FitsWeapon(string weaponId)
        {
            return WeaponId == null || WeaponId == weaponId;
        }
    }

    /// <summary>
    /// The finish catalogue. The shipped set is registered on first use; anything else can add
    /// or replace finishes through <see cref="Register"/>.
    /// </summary>
    public static class WeaponFinishes
    {
        /// <summary>No finish: keep the weapon's own look.</summary>
        public const string FactoryId = "factory";

        /// <summary>
        /// The equipped finish for a weapon, or null for factory. Installed by the game, since
        /// this assembly does not know where the player's choices are stored.
        /// </summary>
        public static Func<string, WeaponFinish> Resolver { get; set; }

        /// <summary>
        /// Order is registration order. A replaced finish moves to the end, so anything listing All
        /// sees it last.
        /// </summary>
        static readonly List<WeaponFinish> Finishes = new List<WeaponFinish>(24);

        /// <summary>
        /// Reading All first fills in the shipped set, so the list is never seen empty.
        /// </summary>
        public static IReadOnlyList<WeaponFinish> All { get { EnsureDefaults(); return Finishes; } }

        /// <summary>
        /// A linear scan over a few dozen entries. A null or unknown id returns false with finish
        /// set to null.
        /// </summary>
        public static bool TryGet(string id, out WeaponFinish finish)
        {
            EnsureDefaults();
            for (int i = 0; i < Finishes.Count; i++)
                if (Finishes[i].Id == id) { finish = Finishes[i]; return true; }
            finish = null;
            return false;
        }

        /// <summary>
        /// What this weapon shows: the equipped finish if there is one and it fits, otherwise
        /// null — the gun as it shipped.
        /// </summary>
        public static WeaponFinish EquippedFor(string weaponId)
        {
            // With no Resolver installed every weapon shows factory. A finish tied to another
            // weapon is also turned away here.
            WeaponFinish chosen = Resolver?.Invoke(weaponId);
            return chosen != null && chosen.FitsWeapon(weaponId) ? chosen : null;
        }

        /// <summary>
        /// Registers a finish, replacing any previous one with the same id.
        /// </summary>
        public static void Register(WeaponFinish finish)
        {
            // Finishes with no id are dropped without notice, because nothing could look them up.
            if (finish == null || string.IsNullOrEmpty(finish.Id)) return;
            // The shipped set loads first. Otherwise the list would no longer be empty and the
            // defaults would never be added.
            EnsureDefaults();
            Finishes.RemoveAll(f => f.Id == finish.Id);
            Finishes.Add(finish);
        }

        static void EnsureDefaults()
        {
            // An empty list is the only sign the defaults haven't been added. The list is never
            // cleared, so this runs once per domain.
            if (Finishes.Count > 0) return;

            // Finishes for any weapon.
            Add("bronzed", "Bronzed", null, Rgb(0.42f, 0.25f, 0.13f), 0.6f, 0.85f, Rgb(0.18f, 0.13f, 0.1f), Rgb(0.8f, 0.5f, 0.26f), Rgb(1f, 0.62f, 0.3f), Rgb(0.8f, 0.5f, 0.26f));
            Add("silverline", "Silverline", null, Rgb(0.62f, 0.64f, 0.68f), 0.72f, 0.95f, Rgb(0.14f, 0.15f, 0.17f), Rgb(0.88f, 0.9f, 0.95f), Rgb(0.6f, 0.85f, 1f), Rgb(0.78f, 0.8f, 0.85f));
            Add("gilded", "Gilded", null, Rgb(0.85f, 0.62f, 0.16f), 0.78f, 1f, Rgb(0.1f, 0.08f, 0.06f), Rgb(1f, 0.82f, 0.32f), Rgb(1f, 0.78f, 0.25f), Rgb(1f, 0.78f, 0.25f));
            Add("obsidian", "Obsidian", null, Rgb(0.05f, 0.05f, 0.06f), 0.85f, 0.6f, Rgb(0.08f, 0.08f, 0.09f), Rgb(0.32f, 0.08f, 0.46f), Rgb(0.7f, 0.25f, 1f), Rgb(0.32f, 0.1f, 0.46f));
            Add("biohazard", "Biohazard", null, Rgb(0.16f, 0.2f, 0.12f), 0.35f, 0.4f, Rgb(0.22f, 0.26f, 0.16f), Rgb(0.62f, 0.95f, 0.12f), Rgb(0.55f, 1f, 0.1f), Rgb(0.55f, 0.9f, 0.12f));
            Add("prism", "Prism", null, Rgb(0.22f, 0.3f, 0.52f), 0.8f, 0.9f, Rgb(0.12f, 0.12f, 0.2f), Rgb(0.2f, 0.95f, 0.95f), Rgb(1f, 0.35f, 0.85f), Rgb(0.45f, 0.55f, 1f));
            Add("redline", "Redline", null, Rgb(0.09f, 0.09f, 0.1f), 0.55f, 0.5f, Rgb(0.12f, 0.12f, 0.13f), Rgb(0.95f, 0.12f, 0.12f), Rgb(1f, 0.15f, 0.1f), Rgb(0.9f, 0.14f, 0.12f));

            // These weapon-neutral finishes follow the same argument order: metal, smoothness,
            // metallic, polymer, accent, glow, swatch.
            Add("arctic", "Arctic", null, Rgb(0.78f, 0.82f, 0.86f), 0.4f, 0.2f, Rgb(0.88f, 0.9f, 0.92f), Rgb(0.3f, 0.6f, 0.9f), Rgb(0.45f, 0.8f, 1f), Rgb(0.85f, 0.9f, 0.95f));
            Add("pestilence", "Pestilence", null, Rgb(0.26f, 0.28f, 0.16f), 0.3f, 0.35f, Rgb(0.34f, 0.36f, 0.2f), Rgb(0.72f, 0.82f, 0.3f), Rgb(0.5f, 1f, 0.15f), Rgb(0.55f, 0.75f, 0.2f));
            Add("rubble", "Rubble", null, Rgb(0.38f, 0.36f, 0.34f), 0.15f, 0.2f, Rgb(0.24f, 0.22f, 0.2f), Rgb(0.6f, 0.56f, 0.5f), Rgb(1f, 0.45f, 0.08f), Rgb(0.5f, 0.46f, 0.42f));
            Add("visor", "Visor", null, Rgb(0.2f, 0.23f, 0.27f), 0.7f, 0.9f, Rgb(0.1f, 0.11f, 0.13f), Rgb(0.35f, 0.85f, 1f), Rgb(0.4f, 0.9f, 1f), Rgb(0.3f, 0.75f, 0.95f));

            // Mastery rewards, each tied to its weapon.
            Add("mastery_pistol", "Ember", "pistol", Rgb(0.18f, 0.1f, 0.08f), 0.5f, 0.6f, Rgb(0.12f, 0.1f, 0.09f), Rgb(1f, 0.38f, 0.08f), Rgb(1f, 0.45f, 0.1f), Rgb(1f, 0.42f, 0.1f));
            Add("mastery_rifle", "Glacier", "rifle", Rgb(0.5f, 0.66f, 0.76f), 0.7f, 0.8f, Rgb(0.2f, 0.26f, 0.32f), Rgb(0.72f, 0.95f, 1f), Rgb(0.4f, 0.9f, 1f), Rgb(0.55f, 0.85f, 1f));
            Add("mastery_smg", "Wasp", "smg", Rgb(0.08f, 0.08f, 0.08f), 0.4f, 0.4f, Rgb(0.95f, 0.75f, 0.08f), Rgb(0.06f, 0.06f, 0.06f), Rgb(1f, 0.82f, 0.1f), Rgb(0.95f, 0.78f, 0.1f));
            Add("mastery_burst", "Amethyst", "burst", Rgb(0.28f, 0.16f, 0.42f), 0.7f, 0.8f, Rgb(0.14f, 0.1f, 0.2f), Rgb(0.78f, 0.55f, 1f), Rgb(0.75f, 0.45f, 1f), Rgb(0.62f, 0.4f, 0.95f));
            Add("mastery_sniper", "Ghillie", "sniper", Rgb(0.22f, 0.26f, 0.16f), 0.2f, 0.1f, Rgb(0.36f, 0.32f, 0.2f), Rgb(0.5f, 0.6f, 0.28f), Rgb(0.6f, 1f, 0.45f), Rgb(0.42f, 0.5f, 0.24f));
            Add("mastery_shotgun", "Magma", "shotgun", Rgb(0.1f, 0.07f, 0.06f), 0.3f, 0.3f, Rgb(0.16f, 0.1f, 0.08f), Rgb(1f, 0.3f, 0.05f), Rgb(1f, 0.35f, 0.05f), Rgb(1f, 0.32f, 0.06f));
            Add("mastery_revolver", "Sheriff", "revolver", Rgb(0.7f, 0.7f, 0.72f), 0.8f, 1f, Rgb(0.4f, 0.22f, 0.12f), Rgb(0.95f, 0.75f, 0.35f), Rgb(1f, 0.8f, 0.35f), Rgb(0.85f, 0.7f, 0.4f));
            Add("mastery_nickel", "Chrome", "nickel", Rgb(0.82f, 0.85f, 0.9f), 0.9f, 1f, Rgb(0.18f, 0.2f, 0.26f), Rgb(0.4f, 0.75f, 1f), Rgb(0.5f, 0.85f, 1f), Rgb(0.8f, 0.85f, 0.92f));
            Add("mastery_volley", "Cobalt", "volley", Rgb(0.1f, 0.18f, 0.4f), 0.7f, 0.8f, Rgb(0.06f, 0.1f, 0.22f), Rgb(0.3f, 0.65f, 1f), Rgb(0.35f, 0.7f, 1f), Rgb(0.25f, 0.5f, 0.95f));
            Add("mastery_stinger", "Crimson", "stinger", Rgb(0.3f, 0.05f, 0.08f), 0.6f, 0.7f, Rgb(0.12f, 0.04f, 0.05f), Rgb(1f, 0.25f, 0.4f), Rgb(1f, 0.3f, 0.45f), Rgb(0.9f, 0.2f, 0.35f));
        }

        /// <summary>
        /// Alpha is always 1. Paint colours here are opaque.
        /// </summary>
        static Color Rgb(float r, float g, float b)
        {
            return new Color(r, g, b, 1f);
        }

        /// <summary>
        /// PolymerSmoothness, GlowIntensity and UseWeaponAccent keep their field defaults of 0.2, 4
        /// and false. Smoothness 0.6 gives accent smoothness max(0.35, 0.48) = 0.48. Smoothness 0.3
        /// gives 0.24, which is raised to 0.35. Metallic 0.85 gives accent metallic 0.51.
        /// </summary>
        static void Add(string id, string name, string weaponId, Color metal, float smooth, float metallic,
                        Color polymer, Color accent, Color glow, Color swatch)
        {
            Finishes.Add(new WeaponFinish
            {
                Id = id,
                Name = name,
                WeaponId = weaponId,
                Metal = metal,
                MetalSmoothness = smooth,
                MetalMetallic = metallic,
                Polymer = polymer,
                Accent = accent,
                // Accent reads as a coating, not as metal stock.
                AccentSmoothness = Mathf.Max(0.35f, smooth * 0.8f),
                AccentMetallic = metallic * 0.6f,
                Glow = glow,
                Swatch = swatch,
            });
        }

        /// <summary>
        /// Runs before the first scene loads in each play session. Only Resolver is cleared, so a
        /// game-side resolver from the last session can't leak in.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Resolver = null; }
    }
}
