/*
 * Builds procedural weapon models from an id string, either as a first-person viewmodel with hands
 * or as a bare pickup mesh. Build resolves a paint finish, and BuildWithFinish creates a Context
 * and hands it to one per-weapon builder. The builder first assigns a ViewmodelProfile, then adds
 * static geometry to the Context's shared Body builder. It also calls Context helpers that create
 * separate moving parts and record their rest poses on the GunRig. Context.Finish bakes Body into
 * one renderer, so it must run after all geometry is added. Submesh indices come from the Slot
 * enum, the same indices that pick each material.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;

namespace HeadPoper.Weapons.Viewmodels
{
    /// <summary>
    /// Holds no mutable state of its own; every call creates new GameObjects under the given parent
    /// and returns them through a GunRig.
    /// </summary>
    public static class GunModels
    {
        /// <summary>
        /// Factory colours for the Metal and Polymer slots, used only when no finish applies;
        /// glove, sleeve, lens, reticle and glass colours are used whatever the finish.
        /// </summary>
        private static readonly Color MetalColor = new Color(0.20f, 0.21f, 0.235f);
        private static readonly Color PolymerColor = new Color(0.33f, 0.34f, 0.36f);
        private static readonly Color GloveColor = new Color(0.22f, 0.21f, 0.20f);
        private static readonly Color SleeveColor = new Color(0.25f, 0.31f, 0.34f);
        private static readonly Color LensColor = new Color(0.04f, 0.06f, 0.07f);
        private static readonly Color ReticleColor = new Color(1f, 0.16f, 0.10f);
        /// <summary>
        /// Alpha is 0.16, and only Context.Lens uses this colour, for the alpha-blended objective
        /// glass of a see-through optic.
        /// </summary>
        private static readonly Color GlassColor = new Color(0.45f, 0.8f, 0.9f, 0.16f);

        /// <summary>
        /// The accent chosen here feeds the Accent slot and, for the factory look, the Glow
        /// emission too. A finish uses it only for Accent, and only when UseWeaponAccent is set.
        /// </summary>
        public static Color AccentColor(string id)
        {
            switch (id)
            {
                case "pistol": return new Color(1f, 0.55f, 0.15f);
                case "smg": return new Color(1f, 0.82f, 0.12f);
                case "burst": return new Color(0.66f, 0.36f, 1f);
                case "sniper": return new Color(0.35f, 0.92f, 0.42f);
                case "shotgun": return new Color(0.95f, 0.24f, 0.18f);
                case "revolver": return new Color(0.92f, 0.70f, 0.30f);
                case "nickel": return new Color(0.78f, 0.82f, 0.88f);
                case "volley": return new Color(0.25f, 0.62f, 1f);
                case "stinger": return new Color(1f, 0.28f, 0.45f);
                // Any unlisted id, null included, lands here; BuildWithFinish also sends such ids
                // to the Rifle builder, so unknown ids get a rifle in this colour.
                default: return new Color(0.12f, 0.78f, 0.84f);
            }
        }

        /// <summary>
        /// Takes the finish straight from WeaponFinishes.EquippedFor without the "factory" and
        /// FitsWeapon checks that ResolveFinish applies to an explicit finish id.
        /// </summary>
        public static GunRig Build(string id, Transform parent, MaterialLibrary materials, int layer,
                                   bool withHands = true)
        {
            return BuildWithFinish(id, parent, materials, layer, withHands, WeaponFinishes.EquippedFor(id));
        }

        /// <summary>
        /// Overload for a named finish; an unknown, mismatched or "factory" id falls back quietly
        /// to the factory materials instead of failing.
        /// </summary>
        public static GunRig Build(string id, Transform parent, MaterialLibrary materials, int layer,
                                   bool withHands, string finishId)
        {
            return BuildWithFinish(id, parent, materials, layer, withHands, ResolveFinish(id, finishId));
        }

        /// <summary>
        /// Returns null to mean factory materials. That covers a null or empty id, the literal
        /// "factory", an id WeaponFinishes does not know, and a finish whose FitsWeapon rejects
        /// this weapon id.
        /// </summary>
        public static WeaponFinish ResolveFinish(string id, string finishId)
        {
            if (string.IsNullOrEmpty(finishId) || finishId == "factory")
            {
                return null;
            }
            return WeaponFinishes.TryGet(finishId, out WeaponFinish finish) && finish.FitsWeapon(id) ? finish : null;
        }

        private static GunRig BuildWithFinish(string id, Transform parent, MaterialLibrary materials, int layer,
                                              bool withHands, WeaponFinish finish)
        {
            // The Context creates the root GameObject and resolves all slot materials up front, so
            // the builder below only adds geometry and parts.
            Context c = new Context(id, parent, materials, layer, withHands, finish);
            // Nine ids are mapped: "nickel" is the compact Revolver, and "volley" and "stinger"
            // are Pistol variants 1 and 2. Anything else builds the Rifle.
            switch (id)
            {
                case "pistol": Pistol(c); break;
                case "smg": Smg(c); break;
                case "burst": Burst(c); break;
                case "sniper": Sniper(c); break;
                case "shotgun": Shotgun(c); break;
                case "revolver": Revolver(c); break;
                case "nickel": Revolver(c, compact: true); break;
                case "volley": Pistol(c, variant: 1); break;
                case "stinger": Pistol(c, variant: 2); break;
                default: Rifle(c); break;
            }
            // Must come after the builder, because Finish turns everything added to c.Body into
            // the single body renderer; later Body calls would never be drawn.
            return c.Finish();
        }

        /// <summary>Pickup rendering of the weapon mesh alone, without hands.</summary>
        public static GameObject BuildPickup(string id, Transform parent, MaterialLibrary materials)
        {
            // With no parent the layer is 0. withHands false means shadows are cast, lenses are
            // baked into the body, no hand parts are made and Configure does nothing. Only the
            // root is returned; the rest of the rig is dropped.
            GameObject root = Build(id, parent, materials,
                                    parent != null ? parent.gameObject.layer : 0, withHands: false).Root;
            OwnedMeshes.Attach(root);
            return root;
        }

        /// <summary>
        /// The numeric order of these slots is relied on elsewhere. Reordering or inserting a slot
        /// would silently repaint parts.
        /// </summary>
        private enum Slot
        {
            Metal,
            Polymer,
            Accent,
            Glow,
            Glove,
            Sleeve,
            Lens,
            Reticle,
            /// <summary>
            /// Count is not a slot; it sizes the Context material array at eight entries, Metal at
            /// 0 through Reticle at 7, so a new slot must go before it.
            /// </summary>
            Count
        }

        private sealed class Context
        {
            /// <summary>
            /// One material per slot, indexed by (int)Slot. The whole array goes to every
            /// ToRenderer call, so submesh i of any part is painted with entry i.
            /// </summary>
            private readonly Material[] _materials = new Material[(int)Slot.Count];
            private readonly bool _hands;
            private readonly int _layer;
            /// <summary>
            /// Viewmodels, built with hands, cast no shadows; pickups built without hands do.
            /// </summary>
            private readonly ShadowCastingMode _shadows;
            private readonly MaterialLibrary _lib;

            /// <summary>
            /// The rig every helper writes into: parts, rest poses, hand positions, muzzle, profile
            /// and any materials the rig owns.
            /// </summary>
            public readonly GunRig Rig;
            /// <summary>
            /// Static geometry shared by every builder method and by RightHand; nothing here is
            /// rendered until Finish.
            /// </summary>
            public readonly MeshBuilder Body = new MeshBuilder();

            public Context(string id, Transform parent, MaterialLibrary lib, int layer, bool hands, WeaponFinish finish)
            {
                _hands = hands;
                _layer = layer;
                // Shadow mode is fixed once per build and reused by Finish, MakePart and the glass
                // objective.
                _shadows = hands ? ShadowCastingMode.Off : ShadowCastingMode.On;
                Color weaponAccent = AccentColor(id);
                // A null finish means the factory look; in that branch the accent colour also
                // drives the Glow emission, at intensity 4.
                if (finish == null)
                {
                    _materials[(int)Slot.Metal] = lib.Get(MetalColor, 0.42f, 0.35f);
                    _materials[(int)Slot.Polymer] = lib.Get(PolymerColor, 0.2f, 0f);
                    _materials[(int)Slot.Accent] = lib.Get(weaponAccent, 0.35f, 0f);
                    _materials[(int)Slot.Glow] = lib.GetEmissive(weaponAccent, 4f, 0.5f);
                }
                else
                {
                    // With a finish, Accent uses either the weapon accent or the finish's own
                    // accent, while Glow always takes the finish's glow colour and intensity.
                    Color color = finish.UseWeaponAccent ? weaponAccent : finish.Accent;
                    _materials[(int)Slot.Metal] = lib.Get(finish.Metal, finish.MetalSmoothness, finish.MetalMetallic);
                    _materials[(int)Slot.Polymer] = lib.Get(finish.Polymer, finish.PolymerSmoothness, 0f);
                    _materials[(int)Slot.Accent] = lib.Get(color, finish.AccentSmoothness, finish.AccentMetallic);
                    _materials[(int)Slot.Glow] = lib.GetEmissive(finish.Glow, finish.GlowIntensity, 0.5f);
                }
                // These four slots ignore the finish, so gloves, sleeves, lenses and the reticle
                // look the same on every paint.
                _materials[(int)Slot.Glove] = lib.Get(GloveColor, 0.12f, 0f);
                _materials[(int)Slot.Sleeve] = lib.Get(SleeveColor, 0.1f, 0f);
                _materials[(int)Slot.Lens] = lib.Get(LensColor, 0.85f, 0f);
                _materials[(int)Slot.Reticle] = lib.GetEmissive(ReticleColor, 3.5f, 0.5f);
                _lib = lib;

                // Parented with worldPositionStays false, so the root sits at the parent's origin
                // and all builder coordinates are local to it.
                GameObject root = new GameObject("Gun_" + id);
                root.transform.SetParent(parent, false);
                root.layer = layer;
                Rig = new GunRig { Id = id, Root = root };
            }

            /// <summary>
            /// Makes a movable child part and records its rest pose. The name "Cylinder" writes
            /// CylinderRestRotation only; any other name overwrites the action rest pose. Each
            /// builder shown makes at most one such part, so nothing collides.
            /// </summary>
            public void Part(string name, Vector3 position, Quaternion rotation, Action<MeshBuilder> build,
                             out Transform part)
            {
                part = MakePart(name, Rig.Root.transform, position, rotation, build);
                if (name == "Cylinder")
                {
                    Rig.CylinderRestRotation = rotation;
                }
                else
                {
                    Rig.ActionRestPosition = position;
                    Rig.ActionRestRotation = rotation;
                }
            }

            /// <summary>
            /// top is where the magazine hangs from, angle pitches it about X, and curve is the
            /// bend in degrees of its lower section, with 0 meaning straight.
            /// </summary>
            public void Magazine(Vector3 top, float angle, Vector3 size, Vector3 baseplate, float curve)
            {
                Quaternion rot = Quaternion.Euler(angle, 0f, 0f);
                Rig.Mag = MakePart("Mag", Rig.Root.transform, top, rot, s =>
                {
                    // A curved magazine keeps 65% of its height straight. Rifle: size.y 0.115
                    // gives a straight part of 0.07475 and a bent remainder of 0.04025.
                    float straightHeight = curve > 0f ? size.y * 0.65f : size.y;
                    s.Submesh((int)Slot.Metal).Box(
                        new Vector3(0f, -straightHeight * 0.5f, 0f), new Vector3(size.x, straightHeight, size.z), 0.003f);
                    // Only the straight branch uses feedY; the curved branch measures from feedTop
                    // instead.
                    float feedY = -straightHeight;
                    if (curve > 0f)
                    {
                        // Lower section bent forward by the curve angle.
                        float remainder = size.y - straightHeight;
                        // The lower box is rotated by -curve about the joint at feedTop. It is
                        // 0.004 taller than the remainder so it overlaps the straight part with no
                        // gap at the bend, and 0.001 narrower.
                        Quaternion feedRot = Quaternion.Euler(-curve, 0f, 0f);
                        Vector3 feedTop = new Vector3(0f, -straightHeight, 0f);
                        s.Box(feedTop + feedRot * new Vector3(0f, -remainder * 0.5f, 0f),
                              new Vector3(size.x - 0.001f, remainder + 0.004f, size.z), feedRot, 0.003f);
                        // The baseplate sits past the end of the bent section along the same
                        // rotation, so it follows the curve.
                        s.Submesh((int)Slot.Accent).Box(
                            feedTop + feedRot * new Vector3(0f, -remainder - baseplate.y * 0.5f, 0f),
                            baseplate, feedRot, 0.003f);
                        // A thin strip down the side of the straight section.
                        s.Submesh((int)Slot.Lens).Box(
                            new Vector3(size.x * 0.5f + 0.0005f, -straightHeight * 0.5f, 0f),
                            new Vector3(0.001f, straightHeight * 0.7f, 0.008f));
                    }
                    else
                    {
                        // A straight magazine's baseplate hangs just under the body. Base pistol:
                        // feedY -0.10 and baseplate height 0.011 put its centre at y -0.1055.
                        s.Submesh((int)Slot.Accent).Box(
                            new Vector3(0f, feedY - baseplate.y * 0.5f, 0f), baseplate, 0.003f);
                    }
                });
                // Rest pose of the Mag part, the pose the magazine returns to after a reload.
                Rig.MagRestPosition = top;
                Rig.MagRestRotation = rot;
                // The reload hand goes 0.045 below the magazine bottom and 0.012 to the left,
                // turned with the magazine. Base pistol: rot16 * (-0.012, -0.145, 0) is added to
                // the grip top.
                Rig.LeftHandReloadPosition = top + rot * new Vector3(-0.012f, -size.y - 0.045f, 0f);
                Rig.LeftHandReloadRotation = Quaternion.Euler(0f, 0f, -20f);
                // The same hand offset is used by every magazine weapon.
                Rig.MagInHandOffset = new Vector3(0.012f, 0.05f, 0f);
            }

            /// <summary>
            /// The right hand is baked into Body, not made a part, so it moves only with the whole
            /// gun. The forearm direction is given in gun space; multiplying by Inverse(rot) keeps
            /// it the same whatever the grip angle.
            /// </summary>
            public void RightHand(Vector3 gripTop, float angle, float width, float depth)
            {
                if (!_hands)
                {
                    return;
                }
                Quaternion rot = Quaternion.Euler(angle, 0f, 0f);
                Body.Push(gripTop, rot, 1f);
                Hands.Grip(Body, width, depth, 1f,
                           Quaternion.Inverse(rot) * new Vector3(0.28f, -0.55f, -1f), indexOnTrigger: true);
                // Closes the frame opened by Push above, before any later Body geometry is added.
                Body.Pop();
            }

            /// <summary>
            /// The support hand is its own part so reload motion can move it; it is built unrotated
            /// around its own origin, which is placed at contact.
            /// </summary>
            public void SupportHand(Vector3 contact)
            {
                if (!_hands)
                {
                    return;
                }
                Rig.LeftHand = MakePart("LeftHand", Rig.Root.transform, contact, Quaternion.identity,
                                        s => Hands.Support(s, new Vector3(-0.42f, -0.5f, -1f)));
                Rig.LeftHandRestPosition = contact;
                Rig.LeftHandRestRotation = Quaternion.identity;
            }

            /// <summary>
            /// A mirrored grip hand (side -1) for a second grip or a two-handed pistol hold.
            /// forearmBias is added in gun space before the inverse grip rotation, as in RightHand.
            /// </summary>
            public void LeftGripHand(Vector3 gripTop, float angle, float width, float depth, Vector3 forearmBias)
            {
                if (!_hands)
                {
                    return;
                }
                Quaternion rot = Quaternion.Euler(angle, 0f, 0f);
                Vector3 forearm = Quaternion.Inverse(rot) * (new Vector3(-0.30f, -0.55f, -1f) + forearmBias);
                Rig.LeftHand = MakePart("LeftHand", Rig.Root.transform, gripTop, rot,
                                        s => Hands.Grip(s, width, depth, -1f, forearm, false));
                Rig.LeftHandRestPosition = gripTop;
                Rig.LeftHandRestRotation = rot;
            }

            /// <summary>
            /// Does nothing without hands or before a left hand exists, so callers must create the
            /// left hand first, as Revolver and Shotgun do. The item starts hidden, and the reload
            /// hand target it sets replaces any value Magazine wrote.
            /// </summary>
            public void HandItem(string name, Vector3 target, Quaternion rotation, Vector3 handOffset,
                                 Quaternion handRotation, Action<MeshBuilder> build)
            {
                if (!_hands || Rig.LeftHand == null)
                {
                    return;
                }
                Rig.HandItem = MakePart(name, Rig.Root.transform, target, rotation, build);
                Rig.HandItem.gameObject.SetActive(false);
                Rig.HandItemTarget = target;
                Rig.HandItemRotation = rotation;
                Rig.LeftHandReloadPosition = target + handOffset;
                Rig.LeftHandReloadRotation = handRotation;
            }

            /// <summary>
            /// A flat lens disc. Without hands it is baked into the body; otherwise it becomes an
            /// eyepiece part or a see-through objective with its own glass material.
            /// </summary>
            public Transform Lens(Vector3 center, float radius, bool glass)
            {
                // A pickup bakes the lens into Body and returns null, so Rig.Eyepiece stays null
                // for pickups.
                if (!_hands)
                {
                    Body.Submesh((int)Slot.Lens).Disc(center, Quaternion.identity, radius, 16);
                    Body.Disc(center, Quaternion.identity, radius, 16, Vector3.forward);
                    return null;
                }
                // A view-only eyepiece becomes a small part using the shared Lens slot material.
                if (!glass)
                {
                    return MakePart("Eyepiece", Rig.Root.transform, center, Quaternion.identity,
                                    s => s.Submesh((int)Slot.Lens).Disc(Vector3.zero, Quaternion.identity, radius, 16));
                }
                // Glass needs one alpha-blended material of its own, so the holder and renderer
                // are built here instead of through MakePart, which always uses the shared slot
                // materials.
                GameObject holder = new GameObject("Objective");
                holder.transform.SetParent(Rig.Root.transform, false);
                holder.transform.localPosition = center;
                holder.layer = _layer;
                MeshBuilder disc = new MeshBuilder();
                disc.Disc(Vector3.zero, Quaternion.identity, radius, 16);
                Material glassMaterial = _lib.CreateAlphaBlended(null, GlassColor);
                glassMaterial.name = "OpticGlass_" + Rig.Id;
                // Each build makes a new glass material; the rig keeps it in OwnedMaterials next
                // to its other parts.
                Rig.OwnedMaterials.Add(glassMaterial);
                MeshRenderer renderer = disc.ToRenderer(holder, new[] { glassMaterial }, "Objective_" + Rig.Id,
                                                        _shadows, false);
                // Every vertex of the glass disc gets a white vertex colour.
                Mesh mesh = holder.GetComponent<MeshFilter>().sharedMesh;
                Color[] colors = new Color[mesh.vertexCount];
                for (int i = 0; i < colors.Length; i++)
                {
                    colors[i] = Color.white;
                }
                mesh.colors = colors;
                // The objective gets the same viewmodel renderer settings as every other part.
                Configure(renderer);
                return holder.transform;
            }

            /// <summary>
            /// An empty transform with no mesh marking the barrel tip; each firearm builder calls
            /// this once, at the end.
            /// </summary>
            public void Muzzle(Vector3 position)
            {
                GameObject go = new GameObject("Muzzle");
                go.transform.SetParent(Rig.Root.transform, false);
                go.transform.localPosition = position;
                go.layer = _layer;
                Rig.Muzzle = go.transform;
            }

            /// <summary>
            /// Finish turns the Body geometry into the "Body" renderer, fills in a default profile
            /// if none was set, puts everything on the layer, and returns the rig.
            /// </summary>
            public GunRig Finish()
            {
                GameObject body = new GameObject("Body");
                body.transform.SetParent(Rig.Root.transform, false);
                body.layer = _layer;
                // Body takes the full material array, so each Slot submesh used above gets its
                // matching material.
                Configure(Body.ToRenderer(body, _materials, "GunBody_" + Rig.Id, _shadows, !_hands));
                if (Rig.Profile == null)
                {
                    // Every firearm sets a profile; this is the safety net.
                    Rig.Profile = new ViewmodelProfile();
                }
                // Sets the layer on the whole tree, covering any child created with a different
                // layer.
                Layers.SetLayerRecursively(Rig.Root, _layer);
                // HandItem already hid the item when it was made; it is hidden again here so the
                // rig is returned with it inactive.
                if (Rig.HandItem != null)
                {
                    Rig.HandItem.gameObject.SetActive(false);
                }
                return Rig;
            }

            /// <summary>
            /// The build callback fills a fresh MeshBuilder, so part geometry is in the part's
            /// local space, and moving the transform moves the mesh.
            /// </summary>
            private Transform MakePart(string name, Transform parent, Vector3 position, Quaternion rotation,
                                       Action<MeshBuilder> build)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.transform.localPosition = position;
                go.transform.localRotation = rotation;
                go.layer = _layer;
                MeshBuilder builder = new MeshBuilder();
                build(builder);
                Configure(builder.ToRenderer(go, _materials, name + "_" + Rig.Id, _shadows, !_hands));
                return go.transform;
            }

            /// <summary>
            /// View-only renderer settings: viewmodels turn off light probes and dynamic occlusion;
            /// pickups keep the defaults.
            /// </summary>
            private void Configure(MeshRenderer renderer)
            {
                if (!_hands)
                {
                    return;
                }
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.allowOcclusionWhenDynamic = false;
            }
        }

        /// <summary>
        /// Hand meshes are built only with Glove and Sleeve slot geometry; side 1 is the right hand
        /// and -1 mirrors it for the left.
        /// </summary>
        private static class Hands
        {
            /// <summary>
            /// Low-poly mitt for a weapon held in one hand: a knuckle block, an edged wrist, and
            /// separate index and side fingers so the grip cannot read as a single plug.
            /// </summary>
            public static void Grip(MeshBuilder m, float width, float depth, float side, Vector3 forearm, bool indexOnTrigger)
            {
                // Half the grip width and depth; the finger and palm boxes are placed just outside
                // these bounds.
                float knuckles = width * 0.5f;
                float back = depth * 0.5f;
                m.Submesh((int)Slot.Glove);
                // A side block on the knuckle side, then the back block behind the grip, each 0.02
                // or more larger than the grip so the glove wraps its surface.
                m.Box(new Vector3(side * (knuckles + 0.011f), -0.036f, -0.004f),
                      new Vector3(0.022f, 0.074f, depth + 0.022f), 0.007f);
                m.Box(new Vector3(side * 0.003f, -0.048f, -(back + 0.010f)),
                      new Vector3(width + 0.020f, 0.060f, 0.021f), 0.007f);
                // With the index on the trigger only three fingers wrap the grip, starting lower.
                // On trigger: rows at y -0.027, -0.049 and -0.071. Otherwise: four rows at -0.008,
                // -0.030, -0.052 and -0.074.
                int fingers = indexOnTrigger ? 3 : 4;
                for (int i = 0; i < fingers; i++)
                {
                    float y = (indexOnTrigger ? -0.027f : -0.008f) - i * 0.022f;
                    // Each row is a wrap across the front of the grip plus a fingertip block on
                    // the far side (-side).
                    m.Box(new Vector3(side * 0.002f, y, back + 0.011f),
                          new Vector3(width + 0.026f, 0.020f, 0.023f), 0.006f);
                    m.Box(new Vector3(-side * (knuckles + 0.008f), y, back - 0.002f),
                          new Vector3(0.016f, 0.019f, 0.026f), 0.005f);
                }
                if (indexOnTrigger)
                {
                    // The index finger lies forward toward the trigger, tilted 8 degrees, on the
                    // knuckle side.
                    m.Box(new Vector3(side * (knuckles - 0.002f), -0.002f, back + 0.024f),
                          new Vector3(0.016f, 0.016f, 0.046f), Quaternion.Euler(8f, 0f, 0f), 0.005f);
                }
                // A long block on the far side, tilted -10 degrees, sitting higher than the finger
                // rows.
                m.Box(new Vector3(-side * (knuckles + 0.009f), -0.008f, 0.012f),
                      new Vector3(0.017f, 0.018f, 0.056f), Quaternion.Euler(-10f, 0f, 0f), 0.006f);
                // The wrist sits low at the back of the grip, nudged 0.008 toward the knuckle
                // side.
                Forearm(m, new Vector3(side * 0.008f, -0.068f, -back - 0.004f), forearm);
            }

            /// <summary>
            /// Open support hand on the handguard: palm pad, four raised finger slabs, thumb.
            /// Built around the local origin and placed by LeftHandRestPosition.
            /// </summary>
            public static void Support(MeshBuilder m, Vector3 forearm)
            {
                // The palm pad is rolled 12 degrees; the finger slabs are rolled -12 so they rise
                // from it.
                m.Submesh((int)Slot.Glove);
                m.Box(new Vector3(-0.006f, -0.014f, 0f), new Vector3(0.058f, 0.022f, 0.088f),
                      Quaternion.Euler(0f, 0f, 12f), 0.008f);
                for (int i = 0; i < 4; i++)
                {
                    // Slabs step 0.021 forward and 0.001 up: z at -0.030, -0.009, 0.012 and 0.033.
                    m.Box(new Vector3(0.030f, 0.006f + i * 0.001f, -0.030f + i * 0.021f),
                          new Vector3(0.019f, 0.042f, 0.019f), Quaternion.Euler(0f, 0f, -12f), 0.006f);
                }
                m.Box(new Vector3(-0.035f, 0.008f, 0.022f), new Vector3(0.018f, 0.030f, 0.052f),
                      Quaternion.Euler(0f, -10f, 18f), 0.006f);
                // The wrist is set back and down from the palm so the forearm leaves from its rear
                // corner.
                Forearm(m, new Vector3(-0.024f, -0.024f, -0.046f), forearm);
            }

            private static void Forearm(MeshBuilder m, Vector3 wrist, Vector3 direction)
            {
                // Unity's Normalize turns a near-zero vector into zero, and then all three
                // cylinders would collapse onto the wrist point.
                direction.Normalize();
                // A glove cuff from 0.012 behind the wrist to 0.050 ahead of it, then a sleeve
                // cuff from 0.040 to 0.070. Each span overlaps the one before it, so there is no
                // seam.
                m.Submesh((int)Slot.Glove)
                 .CylinderBetween(wrist - direction * 0.012f, wrist + direction * 0.050f, 0.030f, 10, true, 0.004f);
                m.Submesh((int)Slot.Sleeve)
                 .CylinderBetween(wrist + direction * 0.040f, wrist + direction * 0.070f, 0.037f, 10, true, 0.004f);
                // Still the Sleeve submesh: the sleeve runs on to 0.50 along the forearm
                // direction, far enough to leave the view.
                m.CylinderBetween(wrist + direction * 0.065f, wrist + direction * 0.50f, 0.039f, 10, true, 0f, 0.05f);
            }
        }

        // ------------------------------------------------------------------ pistols

        /// <summary>
        /// Slide-type pistol: frame, trigger guard, grip panel, slide with serrations and sights,
        /// magazine and both hands. variant 0 is the base pistol, 1 adds a sight line and a longer
        /// magazine, 2 adds a compensator, an even longer magazine and a softer kick.
        /// </summary>
        private static void Pistol(Context c, int variant = 0)
        {
            // variant is 0, 1 or 2; only kickPitch, magazine length, sight line, compensator and
            // muzzle depth change between variants.
            GunRig r = c.Rig;
            r.Profile = new ViewmodelProfile
            {
                hipPosition = new Vector3(0.120f, -0.145f, 0.36f),
                hipEuler = new Vector3(-2f, -7f, 0f),
                sightHeight = 0.0500f,
                adsDistance = 0.24f, adsFieldOfView = 50f,
                kickBack = 0.030f, kickUp = 0.012f, kickPitch = variant == 2 ? 4.5f : 7f, kickRoll = 2.5f, kickYaw = 1.2f,
                flashScale = 0.75f, action = ActionAnimation.Slide, actionTravel = 0.028f,
                reloadRoll = 15f, swayScale = 1.15f,
            };

            MeshBuilder m = c.Body;
            // Frame: locking block, dust-cover rail, flat trigger guard, textured grip panel.
            m.Submesh((int)Slot.Polymer);
            // Frame body, then a thinner rail under the front of the slide.
            m.Box(new Vector3(0f, 0.006f, 0.058f), new Vector3(0.028f, 0.022f, 0.17f), 0.005f);
            m.Box(new Vector3(0f, -0.008f, 0.118f), new Vector3(0.022f, 0.012f, 0.060f), 0.003f);
            TriggerGuard(m, 0.070f, 0.015f, -0.033f);
            Vector3 gripTop = new Vector3(0f, -0.004f, -0.012f);
            // Grip is lifted 0.0015 along its own tilted axis so its top meets the frame. The
            // magazine, right hand and left hand all use the same 16 degree tilt.
            Grip(m, gripTop + Quaternion.Euler(16f, 0f, 0f) * new Vector3(0f, 0.0015f, 0f), 16f,
                 new Vector3(0.029f, 0.103f, 0.045f), 0.007f);
            m.Submesh((int)Slot.Accent);
            // GripPanel places its panel 0.055 down the grip, whatever the grip length.
            GripPanel(m, gripTop, 16f, new Vector3(0.0305f, 0.060f, 0.030f));
            // Barrel stub at z 0.157, just ahead of the slide face: 0.06 + 0.19/2 = 0.155.
            m.Submesh((int)Slot.Metal).Cylinder(new Vector3(0f, 0.032f, 0.157f), Quaternion.identity, 0.007f, 0.01f, 10, true);
            // The compensator front face is at 0.176 + 0.017 = 0.193, which is why variant 2 moves
            // the muzzle point to 0.196.
            if (variant == 2)
            {
                // Compensator block on the muzzle with a glowing stripe.
                m.Box(new Vector3(0f, 0.032f, 0.176f), new Vector3(0.024f, 0.026f, 0.034f), 0.003f);
                m.Submesh((int)Slot.Glow).Box(new Vector3(0f, 0.0452f, 0.176f),
                                              new Vector3(0.008f, 0.0012f, 0.020f));
                // Switches back to Metal after the glow stripe.
                m.Submesh((int)Slot.Metal);
            }
            if (variant > 0)
            {
                // The dots sit at the slide's sight height of 0.0500, which matches the profile's
                // 0.0500 for variants 1 and 2. Variant 0 sets no sight line.
                SightLine(r, new Vector3(0f, 0.0500f, -0.025f), new Vector3(0f, 0.0500f, 0.145f));
            }

            // Slide with serrations, an accent stripe, a rear sight, a front sight post and glowing dots.
            c.Part("Slide", new Vector3(0f, 0.032f, 0.06f), Quaternion.identity, s =>
            {
                // Slide-local coordinates, with the slide origin at y 0.032. The glowing dots at
                // local y 0.018 therefore sit at 0.050, the profile's sightHeight.
                s.Submesh((int)Slot.Metal).Box(Vector3.zero, new Vector3(0.031f, 0.028f, 0.19f), 0.0045f);
                // Five serrations at local z -0.085 to -0.057 in 0.007 steps. Each is 0.0015 wider
                // than the slide, so it shows on both sides.
                for (int i = 0; i < 5; i++)
                {
                    s.Box(new Vector3(0f, 0.002f, -0.085f + i * 0.007f), new Vector3(0.0325f, 0.018f, 0.0025f));
                }
                s.Submesh((int)Slot.Accent).Box(new Vector3(0f, -0.006f, 0.035f), new Vector3(0.0322f, 0.005f, 0.09f));
                s.Submesh((int)Slot.Metal).Box(new Vector3(0f, 0.0165f, -0.085f), new Vector3(0.024f, 0.007f, 0.008f), 0.001f);
                s.Box(new Vector3(0f, 0.0165f, 0.085f), new Vector3(0.006f, 0.007f, 0.006f), 0.001f);
                s.Submesh((int)Slot.Glow).Box(new Vector3(-0.007f, 0.018f, -0.0895f), new Vector3(0.003f, 0.003f, 0.001f));
                s.Box(new Vector3(0.007f, 0.018f, -0.0895f), new Vector3(0.003f, 0.003f, 0.001f));
                s.Box(new Vector3(0f, 0.018f, 0.0815f), new Vector3(0.003f, 0.003f, 0.001f));
            }, out r.Action);
            // Magazine height per variant: 0.19 for variant 2, 0.145 for variant 1, 0.10 for the
            // base pistol. Only the base magazine's 0.10 fits inside the 0.103 grip.
            c.Magazine(gripTop, 16f, new Vector3(0.022f, variant == 2 ? 0.19f : (variant == 1 ? 0.145f : 0.10f), 0.033f),
                       new Vector3(0.031f, 0.011f, 0.047f), 0f);
            c.RightHand(gripTop, 16f, 0.029f, 0.045f);
            // The left hand wraps just below and ahead of the right, tilted 20 degrees against the
            // grip's 16, with its forearm biased down and outward.
            c.LeftGripHand(gripTop + new Vector3(-0.004f, -0.014f, 0.012f), 20f, 0.031f, 0.050f,
                           new Vector3(-0.035f, -0.070f, 0.035f));
            // Muzzle at 0.163 on the plain slide, or 0.196 past the compensator.
            c.Muzzle(new Vector3(0f, 0.032f, variant == 2 ? 0.196f : 0.163f));
        }

        /// <summary>Revolver with a swing-out cylinder and a speedloader; compact shortens the barrel.</summary>
        private static void Revolver(Context c, bool compact = false)
        {
            // No action animation is set; the revolver reloads with the Cylinder animation and
            // softens its kick to 0.55 when aiming down sights.
            GunRig r = c.Rig;
            r.Profile = new ViewmodelProfile
            {
                hipPosition = new Vector3(0.120f, -0.150f, 0.36f),
                hipEuler = new Vector3(-2f, -7f, 0f),
                sightHeight = 0.0636f,
                adsDistance = 0.32f, adsFieldOfView = 54f,
                kickBack = 0.045f, kickUp = 0.020f, kickPitch = 14f, kickRoll = 4f, kickYaw = 1.5f,
                adsKickScale = 0.55f, flashScale = 1.15f, reload = ReloadAnimation.Cylinder,
                reloadRoll = 24f, swayScale = 1.05f,
            };

            MeshBuilder m = c.Body;
            // The compact model removes 0.060 from every length along the barrel. Barrel 0.140
            // becomes 0.080, spanning z 0.062 to 0.142 instead of 0.062 to 0.202.
            float lengthen = compact ? -0.060f : 0f;
            float barrelLength = 0.140f + lengthen;
            m.Submesh((int)Slot.Metal);
            m.Box(new Vector3(0f, 0.020f, 0.026f), new Vector3(0.030f, 0.046f, 0.076f), 0.005f);
            m.Box(new Vector3(0f, 0.050f, 0.030f), new Vector3(0.020f, 0.011f, 0.074f), 0.003f);
            m.Cylinder(new Vector3(0f, 0.037f, 0.062f + barrelLength * 0.5f), Quaternion.identity,
                       0.0115f, barrelLength, 12, true, 0.002f);
            m.Box(new Vector3(0f, 0.051f, 0.062f + barrelLength * 0.5f),
                  new Vector3(0.011f, 0.008f, barrelLength), 0.002f);
            // The lug under the barrel starts at z 0.064 and is shortened by the same amount as
            // the barrel.
            m.Box(new Vector3(0f, 0.019f, 0.064f + (0.122f + lengthen) * 0.5f),
                  new Vector3(0.019f, 0.020f, 0.122f + lengthen), 0.004f);
            // Ramp front sight along the barrel, rear notch at the frame.
            m.Box(new Vector3(0f, 0.0595f, 0.192f + lengthen), new Vector3(0.0025f, 0.011f, 0.012f), 0.0006f);
            m.Box(new Vector3(0f, 0.0565f, -0.004f), new Vector3(0.014f, 0.003f, 0.010f), 0.001f);
            m.Box(new Vector3(-0.0042f, 0.0596f, -0.004f), new Vector3(0.0024f, 0.0062f, 0.008f), 0.0005f);
            m.Box(new Vector3(0.0042f, 0.0596f, -0.004f), new Vector3(0.0024f, 0.0062f, 0.008f), 0.0005f);
            // Thumb latch behind the cylinder.
            m.Box(new Vector3(0f, 0.052f, -0.016f), new Vector3(0.008f, 0.020f, 0.012f),
                  Quaternion.Euler(-25f, 0f, 0f), 0.002f);
            // Thin strips along both sides of the barrel lug, and the front sight dot.
            m.Submesh((int)Slot.Lens).Box(new Vector3(0.0101f, 0.019f, 0.13f + lengthen * 0.5f),
                                          new Vector3(0.001f, 0.006f, 0.08f + lengthen));
            m.Box(new Vector3(-0.0101f, 0.019f, 0.13f + lengthen * 0.5f),
                  new Vector3(0.001f, 0.006f, 0.08f + lengthen));
            // Front sight dot at y 0.0636, the profile's sightHeight; SightLine below sets the
            // same value again.
            m.Submesh((int)Slot.Glow).Box(new Vector3(0f, 0.0636f, 0.1855f + lengthen),
                                          new Vector3(0.0025f, 0.0025f, 0.001f));
            // The sight line runs from the rear notch at z -0.004 to the front dot, so it shortens
            // with the compact barrel.
            SightLine(r, new Vector3(0f, 0.0636f, -0.004f), new Vector3(0f, 0.0636f, 0.1855f + lengthen));
            m.Submesh((int)Slot.Metal);
            // The trigger guard is added to the Metal submesh here, while the grip below is
            // Accent.
            TriggerGuard(m, 0.050f, 0f, -0.03f);
            Vector3 gripTop = new Vector3(0f, -0.002f, -0.012f);
            m.Submesh((int)Slot.Accent);
            Grip(m, gripTop, 22f, new Vector3(0.031f, 0.095f, 0.044f), 0.01f);
            m.Submesh((int)Slot.Metal);
            // Butt cap at the bottom of the grip.
            Quaternion gripTilt = Quaternion.Euler(22f, 0f, 0f);
            // The butt cap sits 0.098 down the 22 degree tilted grip axis, just past the 0.095
            // grip height.
            m.Box(gripTop + gripTilt * new Vector3(0f, -0.098f, 0f), new Vector3(0.026f, 0.008f, 0.04f),
                  gripTilt, 0.002f);

            // Cylinder: six flutes and chamber mouths around a shared axis, plus the centre pin.
            c.Part("Cylinder", new Vector3(-0.006f, 0.008f, 0.027f), Quaternion.identity, s =>
            {
                // The cylinder axis is 0.006 right of and 0.018 above the part origin. The part,
                // and any rotation of it, turns about the origin, not this axis.
                Vector3 axisLocal = new Vector3(0.006f, 0.018f, 0f);
                s.Submesh((int)Slot.Metal).Cylinder(axisLocal, Quaternion.identity, 0.021f, 0.048f, 12, true, 0.003f);
                for (int i = 0; i < 6; i++)
                {
                    // Chamber i is at i times 60 degrees; adding 0.52 rad, about 30 degrees, puts
                    // each flute halfway between two chambers.
                    float angle = i * 60 * Mathf.Deg2Rad + 0.52f;
                    Vector3 radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    s.Submesh((int)Slot.Lens).Box(axisLocal + radial * 0.0205f,
                                                  new Vector3(0.006f, 0.003f, 0.030f),
                                                  Quaternion.LookRotation(Vector3.forward, radial), 0f);
                    // Chamber mouths are on a 0.012 circle, 0.0235 behind the axis point. That is
                    // just inside the rear face of the 0.048-long cylinder.
                    s.Submesh((int)Slot.Accent).Cylinder(axisLocal + new Vector3(Mathf.Cos(angle - 0.52f),
                                                         Mathf.Sin(angle - 0.52f), 0f) * 0.012f + Vector3.back * 0.0235f,
                                                         Quaternion.identity, 0.0045f, 0.002f, 8, true);
                }
                // The centre pin is at the part origin, not on axisLocal, and at 0.06 it is longer
                // than the cylinder.
                s.Submesh((int)Slot.Metal).Cylinder(Vector3.zero, Quaternion.identity,
                                                    0.004f, 0.06f, 8, true);
            }, out r.Cylinder);

            // The left hand must exist before HandItem, or the speedloader is skipped.
            c.LeftGripHand(gripTop + new Vector3(-0.004f, -0.016f, 0.012f), 26f, 0.033f, 0.050f,
                           new Vector3(-0.030f, -0.065f, 0.020f));
            // Speedloader: a six-round charger the reload moves toward the cylinder.
            Vector3 loaderHome = new Vector3(-0.022f, 0.0185f, -0.012f);
            // The speedloader rests beside the cylinder. Its reload hand target is home plus
            // offset, (-0.026, -0.0215, -0.057), held at a 20 degree yaw and -25 degree roll.
            c.HandItem("Speedloader", loaderHome, Quaternion.identity, new Vector3(-0.004f, -0.040f, -0.045f),
                       Quaternion.Euler(0f, 20f, -25f), s =>
            {
                s.Submesh((int)Slot.Metal).Cylinder(Vector3.zero, Quaternion.identity, 0.020f, 0.012f, 12, true, 0.002f);
                s.Cylinder(new Vector3(0f, 0f, -0.012f), Quaternion.identity, 0.007f, 0.014f, 8, true);
                for (int i = 0; i < 6; i++)
                {
                    // Rounds sit on the same 0.012 radius and 60 degree spacing as the chamber
                    // mouths, with no 0.52 offset, so each round lines up with a chamber.
                    float angle = i * 60 * Mathf.Deg2Rad;
                    s.Submesh((int)Slot.Accent).Cylinder(new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 0.012f
                                                         + Vector3.forward * 0.016f, Quaternion.identity,
                                                         0.0042f, 0.022f, 8, true, 0f, 0.003f);
                }
            });
            c.RightHand(gripTop, 22f, 0.031f, 0.044f);
            // The muzzle is 0.002 past the barrel end: 0.204 standard, 0.144 compact.
            c.Muzzle(new Vector3(0f, 0.037f, 0.204f + lengthen));
        }

        // ------------------------------------------------------------------ rifles

        /// <summary>
        /// Default rifle: receiver with a slotted top rail, vented handguard, barrel, stock,
        /// optic, curved magazine and both hands.
        /// </summary>
        private static void Rifle(Context c)
        {
            // This profile sets no hipEuler, action or reload; ViewmodelProfile defaults apply to
            // those.
            GunRig r = c.Rig;
            r.Profile = new ViewmodelProfile
            {
                hipPosition = new Vector3(0.130f, -0.140f, 0.31f),
                sightHeight = 0.0880f, adsDistance = 0.15f, adsFieldOfView = 34f,
                kickBack = 0.035f, kickUp = 0.006f, kickPitch = 4.5f, kickRoll = 2f, kickYaw = 1.0f,
                flashScale = 1f, reloadRoll = 18f, swayScale = 0.95f,
            };

            MeshBuilder m = c.Body;
            m.Submesh((int)Slot.Metal);
            // Receiver block with a top rail and its cross slots.
            m.Box(new Vector3(0f, 0.026f, 0.060f), new Vector3(0.044f, 0.060f, 0.250f), 0.006f);
            m.Box(new Vector3(0f, 0.061f, 0.070f), new Vector3(0.022f, 0.009f, 0.200f), 0.002f);
            // Nine cross slots on the rail at z -0.020 to 0.156, in 0.022 steps.
            for (int i = 0; i < 9; i++)
            {
                m.Box(new Vector3(0f, 0.066f, -0.020f + i * 0.022f), new Vector3(0.024f, 0.003f, 0.008f));
            }
            // Lower receiver and an octagonal handguard with vents on both sides.
            m.Submesh((int)Slot.Polymer);
            m.Box(new Vector3(0f, -0.012f, 0.072f), new Vector3(0.038f, 0.030f, 0.120f), 0.005f);
            // An eight-sided handguard turned 22.5 degrees, half the 45 degree step between its
            // sides. The Burst handguard uses 18 degrees for ten sides in the same way.
            m.Cylinder(new Vector3(0f, 0.030f, 0.302f), Quaternion.identity, 0.027f, 0.235f, 8, false, 0.004f, -1f, true, 22.5f);
            m.Submesh((int)Slot.Lens);
            // Four vents per side at z 0.230, 0.275, 0.320 and 0.365, painted with the dark Lens
            // material.
            for (int i = 0; i < 4; i++)
            {
                m.Box(new Vector3(0.0255f, 0.030f, 0.230f + i * 0.045f), new Vector3(0.003f, 0.010f, 0.028f));
                m.Box(new Vector3(-0.0255f, 0.030f, 0.230f + i * 0.045f), new Vector3(0.003f, 0.010f, 0.028f));
            }
            // Handguard end cap, barrel and muzzle device.
            m.Submesh((int)Slot.Accent).Cylinder(new Vector3(0f, 0.030f, 0.405f), Quaternion.identity, 0.0285f, 0.012f, 8, false, 0f, -1f, true, 22.5f);
            m.Submesh((int)Slot.Metal);
            // The barrel spans z 0.415 to 0.605; the muzzle device spans 0.590 to 0.640, and the
            // muzzle point is at 0.642.
            m.Cylinder(new Vector3(0f, 0.030f, 0.510f), Quaternion.identity, 0.009f, 0.19f, 10, true);
            m.Cylinder(new Vector3(0f, 0.030f, 0.615f), Quaternion.identity, 0.015f, 0.050f, 8, false, 0.003f);

            // Stock, buttpad and cheek rest.
            m.Submesh((int)Slot.Polymer);
            // Stock from z -0.065 back to -0.325. The vertical span goes from -0.004 to 0.052 at
            // the front and from -0.078 to 0.056 at the butt.
            Stock(m, -0.065f, -0.325f, new Vector2(-0.004f, 0.052f), new Vector2(-0.078f, 0.056f), 0.036f, 0.042f);
            // The buttpad is centred 0.006 behind the stock end so it covers the butt face.
            m.Submesh((int)Slot.Metal).Box(new Vector3(0f, -0.011f, -0.331f), new Vector3(0.045f, 0.138f, 0.014f), 0.004f);
            m.Submesh((int)Slot.Polymer).Box(new Vector3(0f, 0.060f, -0.200f), new Vector3(0.030f, 0.010f, 0.130f), 0.003f);

            // Angled pistol grip and its trigger guard.
            Vector3 gripTop = new Vector3(0f, -0.014f, -0.005f);
            m.Submesh((int)Slot.Polymer);
            Grip(m, gripTop, 20f, new Vector3(0.030f, 0.090f, 0.042f), 0.007f);
            TriggerGuard(m, 0.060f, 0f, -0.045f);

            // Optic axis at y 0.088, matching the profile's sightHeight. The 0.015 to 0.115 body
            // leaves a 0.040 main tube between two 0.030 bells, on mounts at z 0.030 and 0.095.
            Optic(c, 0.0880f, 0.015f, 0.115f, 0.0185f, 0.021f, new Vector2(0.030f, 0.095f));

            // Angled magazine with a curved lower section.
            c.Magazine(new Vector3(0f, -0.027f, 0.087f), -8f, new Vector3(0.027f, 0.115f, 0.058f),
                       new Vector3(0.031f, 0.012f, 0.064f), 12f);
            // The magazine above hangs 8 degrees forward with a 12 degree bend over its lower
            // 0.04025.
            c.RightHand(gripTop, 20f, 0.030f, 0.042f);
            // Support hand under the handguard, at the same z as the handguard centre, 0.300.
            c.SupportHand(new Vector3(0f, 0.002f, 0.300f));
            c.Muzzle(new Vector3(0f, 0.030f, 0.642f));
        }

        private static void Smg(Context c)
        {
            GunRig r = c.Rig;
            // A light kick (pitch 2.2) and a wide aiming field of view: the SMG uses iron sights,
            // not an optic.
            r.Profile = new ViewmodelProfile
            {
                hipPosition = new Vector3(0.137f, -0.146f, 0.340f),
                sightHeight = 0.0838f, adsDistance = 0.24f, adsFieldOfView = 52f,
                kickBack = 0.016f, kickUp = 0.004f, kickPitch = 2.2f, kickRoll = 1.6f, kickYaw = 0.9f,
                flashScale = 0.7f, reloadRoll = 21f, swayScale = 1.1f,
            };

            MeshBuilder m = c.Body;
            // Receiver, top rail, barrel block and barrel.
            m.Submesh((int)Slot.Polymer);
            // This is the only builder whose receiver is polymer; its accent band below is drawn
            // 0.0005 wider than the receiver so it shows on the surface.
            m.Box(new Vector3(0f, 0.030f, 0.070f), new Vector3(0.046f, 0.068f, 0.250f), 0.009f);
            m.Submesh((int)Slot.Metal);
            m.Box(new Vector3(0f, 0.067f, 0.070f), new Vector3(0.020f, 0.008f, 0.210f), 0.002f);
            m.Box(new Vector3(0f, 0.036f, 0.222f), new Vector3(0.040f, 0.046f, 0.060f), 0.006f);
            m.Cylinder(new Vector3(0f, 0.036f, 0.268f), Quaternion.identity, 0.0095f, 0.042f, 10, true, 0.002f);

            // Glowing vent ribs on both sides of the barrel block and a side stripe.
            m.Submesh((int)Slot.Glow);
            // Three glowing ribs per side at z 0.205, 0.222 and 0.239, on the faces of the
            // 0.040-wide barrel block.
            for (int i = 0; i < 3; i++)
            {
                m.Box(new Vector3(0.0202f, 0.036f, 0.205f + i * 0.017f), new Vector3(0.001f, 0.022f, 0.008f));
                m.Box(new Vector3(-0.0202f, 0.036f, 0.205f + i * 0.017f), new Vector3(0.001f, 0.022f, 0.008f));
            }
            m.Box(new Vector3(0.0235f, 0.044f, 0.090f), new Vector3(0.001f, 0.006f, 0.080f));

            // Accent band along the lower receiver, then the rear sight and front sight post.
            m.Submesh((int)Slot.Accent).Box(new Vector3(0f, 0.00175f, 0.070f), new Vector3(0.0465f, 0.0125f, 0.250f), 0.003f);
            m.Submesh((int)Slot.Metal);
            m.Box(new Vector3(0f, 0.073f, -0.03f), new Vector3(0.016f, 0.005f, 0.008f), 0.001f);
            m.Box(new Vector3(-0.0056f, 0.0793f, -0.03f), new Vector3(0.0022f, 0.009f, 0.006f), 0.0005f);
            m.Box(new Vector3(0.0056f, 0.0793f, -0.03f), new Vector3(0.0022f, 0.009f, 0.006f), 0.0005f);
            m.Box(new Vector3(0f, 0.067f, 0.180f), new Vector3(0.010f, 0.008f, 0.008f), 0.001f);
            // Front sight blade and its glowing dot.
            m.Box(new Vector3(0f, 0.0755f, 0.180f), new Vector3(0.0022f, 0.0165f, 0.0035f));
            // Rear sight posts reach 0.0793 + 0.0045 = 0.0838; the front blade reaches about the
            // same height, and this dot sits there too.
            m.Submesh((int)Slot.Glow).Box(new Vector3(0f, 0.0838f, 0.1778f), new Vector3(0.0024f, 0.0024f, 0.001f));
            // The sight line runs from the rear notch at z -0.03 to the front dot at 0.1778, at
            // the profile's height of 0.0838.
            SightLine(r, new Vector3(0f, 0.0838f, -0.03f), new Vector3(0f, 0.0838f, 0.1778f));
            m.Submesh((int)Slot.Metal);

            // Wire stock: three six-sided struts and a buttplate.
            m.CylinderBetween(new Vector3(0.012f, 0.045f, -0.050f), new Vector3(0.012f, 0.025f, -0.25f), 0.0045f, 6, true);
            m.CylinderBetween(new Vector3(-0.012f, 0.045f, -0.050f), new Vector3(-0.012f, 0.025f, -0.25f), 0.0045f, 6, true);
            m.CylinderBetween(new Vector3(0f, -0.005f, -0.050f), new Vector3(0f, -0.03f, -0.25f), 0.0045f, 6, true);
            m.Box(new Vector3(0f, 0f, -0.255f), new Vector3(0.032f, 0.075f, 0.012f), 0.004f);

            // Pistol grip, trigger guard and an angled front grip ahead of the magazine.
            Vector3 gripTop = new Vector3(0f, -0.004f, -0.012f);
            m.Submesh((int)Slot.Polymer);
            Grip(m, gripTop, 16f, new Vector3(0.028f, 0.088f, 0.040f), 0.007f);
            TriggerGuard(m, 0.055f, 0f, -0.035f);
            // The front grip is tilted -6 degrees, forward, against the pistol grip's 16. Its z of
            // 0.165 leaves room for the magazine at 0.075 between the two grips.
            Vector3 frontGripTop = new Vector3(0f, -0.004f, 0.165f);
            // This second grip is the front grip. The magazine itself hangs at z 0.075.
            Grip(m, frontGripTop, -6f, new Vector3(0.027f, 0.085f, 0.032f), 0.007f);
            // A straight magazine (curve 0) leaning 4 degrees forward.
            c.Magazine(new Vector3(0f, -0.004f, 0.075f), -4f, new Vector3(0.022f, 0.130f, 0.032f),
                       new Vector3(0.027f, 0.012f, 0.038f), 0f);
            c.RightHand(gripTop, 16f, 0.028f, 0.040f);
            // The left hand takes the front grip with a strong sideways and rearward forearm bias,
            // so its arm crosses under the gun.
            c.LeftGripHand(frontGripTop, -6f, 0.027f, 0.032f, new Vector3(-0.070f, -0.050f, -0.060f));
            c.Muzzle(new Vector3(0f, 0.036f, 0.290f));
        }

        private static void Burst(Context c)
        {
            GunRig r = c.Rig;
            // The sight height matches the front dot at y 0.1046, which is higher than on the
            // Rifle because the rear sight rides on a carry handle.
            r.Profile = new ViewmodelProfile
            {
                hipPosition = new Vector3(0.130f, -0.130f, 0.305f),
                sightHeight = 0.1046f, adsDistance = 0.26f, adsFieldOfView = 50f,
                kickBack = 0.028f, kickUp = 0.006f, kickPitch = 3.5f, kickRoll = 1.8f, kickYaw = 0.9f,
                flashScale = 0.95f, reloadRoll = 18f, swayScale = 0.95f,
            };

            MeshBuilder m = c.Body;
            // Receiver with a carry handle and a rear aperture sight.
            m.Submesh((int)Slot.Metal);
            m.Box(new Vector3(0f, 0.026f, 0.050f), new Vector3(0.048f, 0.068f, 0.300f), 0.007f);
            // Two handle posts at z -0.070 and 0.100 carry a bar at y 0.093, running from z -0.085
            // to 0.115.
            m.Box(new Vector3(0f, 0.074f, -0.070f), new Vector3(0.018f, 0.030f, 0.022f), 0.003f);
            m.Box(new Vector3(0f, 0.074f, 0.100f), new Vector3(0.018f, 0.030f, 0.022f), 0.003f);
            m.Box(new Vector3(0f, 0.093f, 0.015f), new Vector3(0.022f, 0.012f, 0.200f), 0.004f);
            // Rear aperture posts at y 0.1009, with tops at 0.1009 + 0.00375 = 0.10465, level with
            // the front dot.
            m.Box(new Vector3(-0.0048f, 0.1009f, -0.075f), new Vector3(0.0024f, 0.0075f, 0.007f), 0.0005f);
            m.Box(new Vector3(0.0048f, 0.1009f, -0.075f), new Vector3(0.0024f, 0.0075f, 0.007f), 0.0005f);
            m.Box(new Vector3(0f, 0.0995f, -0.075f), new Vector3(0.016f, 0.004f, 0.008f), 0.001f);
            // Tapered handguard.
            m.Submesh((int)Slot.Polymer);
            // The handguard narrows from radius 0.026 to 0.024 over its 0.200 length, rotated 18
            // degrees like the other ten-sided shapes.
            m.Cylinder(new Vector3(0f, 0.030f, 0.300f), Quaternion.identity, 0.026f, 0.200f, 10, false, 0.004f, 0.024f, true, 18f);
            // Accent rings around the handguard.
            m.Submesh((int)Slot.Accent);
            for (int i = 0; i < 3; i++)
            {
                // Accent rings at z 0.235, 0.290 and 0.345, at radius 0.0268, just proud of the
                // handguard surface.
                m.Cylinder(new Vector3(0f, 0.030f, 0.235f + i * 0.055f), Quaternion.identity,
                           0.0268f, 0.008f, 10, false, 0f, -1f, true, 18f);
            }
            // Barrel, muzzle device and front sight tower.
            m.Submesh((int)Slot.Metal);
            m.Cylinder(new Vector3(0f, 0.030f, 0.47f), Quaternion.identity, 0.009f, 0.140f, 10, true);
            m.Cylinder(new Vector3(0f, 0.030f, 0.560f), Quaternion.identity, 0.013f, 0.045f, 6, false, 0.002f);
            // The front sight tower at z 0.405: a post, a blade, and a base block around the
            // barrel.
            m.Box(new Vector3(0f, 0.062f, 0.405f), new Vector3(0.012f, 0.060f, 0.014f), 0.002f);
            m.Box(new Vector3(0f, 0.0985f, 0.405f), new Vector3(0.0022f, 0.013f, 0.0028f));
            m.Box(new Vector3(0f, 0.034f, 0.405f), new Vector3(0.024f, 0.012f, 0.020f), 0.002f);
            // Front sight dot and glowing marks on the receiver side.
            m.Submesh((int)Slot.Glow).Box(new Vector3(0f, 0.1046f, 0.4032f), new Vector3(0.0024f, 0.0024f, 0.001f));
            // The sight line runs from the aperture at z -0.075 to the front dot at 0.4032.
            SightLine(r, new Vector3(0f, 0.1046f, -0.075f), new Vector3(0f, 0.1046f, 0.4032f));
            for (int i = 0; i < 3; i++)
            {
                // Three glowing marks on the right side of the receiver, at z -0.03, -0.01 and
                // 0.01.
                m.Box(new Vector3(0.0245f, 0.030f, -0.03f + i * 0.020f), new Vector3(0.0015f, 0.009f, 0.012f));
            }
            // Stock and buttpad.
            m.Submesh((int)Slot.Polymer);
            Stock(m, -0.100f, -0.340f, new Vector2(-0.006f, 0.055f), new Vector2(-0.070f, 0.058f), 0.040f, 0.044f);
            m.Submesh((int)Slot.Metal).Box(new Vector3(0f, -0.006f, -0.346f), new Vector3(0.046f, 0.130f, 0.014f), 0.004f);

            Vector3 gripTop = new Vector3(0f, -0.007f, -0.020f);
            m.Submesh((int)Slot.Polymer);
            Grip(m, gripTop, 20f, new Vector3(0.030f, 0.090f, 0.043f), 0.007f);
            TriggerGuard(m, 0.050f, -0.010f, -0.040f);
            Vector3 magTop = new Vector3(0f, -0.008f, 0.085f);
            // A magazine tilted 10 degrees forward with a 14 degree bend, a little steeper than
            // the Rifle's.
            c.Magazine(magTop, -10f, new Vector3(0.027f, 0.110f, 0.056f),
                       new Vector3(0.031f, 0.012f, 0.062f), 14f);
            c.RightHand(gripTop, 20f, 0.030f, 0.043f);
            c.SupportHand(new Vector3(0f, 0.004f, 0.300f));
            c.Muzzle(new Vector3(0f, 0.030f, 0.585f));
        }

        // ------------------------------------------------------------------ snipers

        private static void Sniper(Context c)
        {
            // The bolt action travels 0.075; the heaviest kick and the largest flash of any
            // builder here.
            GunRig r = c.Rig;
            r.Profile = new ViewmodelProfile
            {
                hipPosition = new Vector3(0.130f, -0.143f, 0.280f),
                sightHeight = 0.0920f, adsDistance = 0.210f, adsFieldOfView = 40f,
                kickBack = 0.075f, kickUp = 0.020f, kickPitch = 11f, kickRoll = 3f, kickYaw = 1.5f,
                flashScale = 1.6f, action = ActionAnimation.Bolt,
                actionTravel = 0.075f, reloadRoll = 15f, swayScale = 0.85f,
            };

            MeshBuilder m = c.Body;
            // Receiver tube, tapered barrel and muzzle brake.
            m.Submesh((int)Slot.Metal);
            // The receiver tube spans z -0.080 to 0.160. The barrel spans 0.160 to 0.740, tapering
            // from radius 0.0125 to 0.0095, and the brake covers 0.740 to 0.790.
            m.Cylinder(new Vector3(0f, 0.028f, 0.040f), Quaternion.identity, 0.021f, 0.240f, 12, true, 0.003f);
            m.Cylinder(new Vector3(0f, 0.028f, 0.450f), Quaternion.identity, 0.0125f, 0.580f, 12, true, 0f, 0.0095f);
            m.Box(new Vector3(0f, 0.028f, 0.765f), new Vector3(0.032f, 0.024f, 0.050f), 0.004f);
            // Muzzle brake ports.
            m.Submesh((int)Slot.Lens);
            // Three ports per side at z 0.750, 0.764 and 0.778, painted with the dark Lens
            // material.
            for (int i = 0; i < 3; i++)
            {
                m.Box(new Vector3(0.0162f, 0.028f, 0.750f + i * 0.014f), new Vector3(0.001f, 0.014f, 0.007f));
                m.Box(new Vector3(-0.0162f, 0.028f, 0.750f + i * 0.014f), new Vector3(0.001f, 0.014f, 0.007f));
            }
            // Chassis and fore-end with an accent band.
            m.Submesh((int)Slot.Polymer);
            m.Box(new Vector3(0f, -0.004f, 0.070f), new Vector3(0.050f, 0.040f, 0.300f), 0.007f);
            m.Box(new Vector3(0f, 0.002f, 0.320f), new Vector3(0.048f, 0.044f, 0.200f), 0.008f);
            m.Submesh((int)Slot.Accent).Box(new Vector3(0f, 0.002f, 0.320f), new Vector3(0.0485f, 0.008f, 0.190f));

            // Rails under the fore-end.
            m.Submesh((int)Slot.Metal);
            m.Box(new Vector3(0.009f, -0.022f, 0.420f), new Vector3(0.006f, 0.006f, 0.160f), 0.001f);
            m.Box(new Vector3(-0.009f, -0.022f, 0.420f), new Vector3(0.006f, 0.006f, 0.160f), 0.001f);

            // Stock, cheek rest and buttpad.
            m.Submesh((int)Slot.Polymer);
            // The stock drops lower at the front than on the other rifles, to sit under the
            // chassis.
            Stock(m, -0.080f, -0.360f, new Vector2(-0.024f, 0.030f), new Vector2(-0.095f, 0.050f), 0.044f, 0.046f);
            m.Submesh((int)Slot.Polymer).Box(new Vector3(0f, 0.058f, -0.230f), new Vector3(0.034f, 0.016f, 0.150f), 0.004f);
            m.Submesh((int)Slot.Metal).Box(new Vector3(0f, -0.022f, -0.366f), new Vector3(0.048f, 0.150f, 0.014f), 0.004f);

            // Scope rings and their bases.
            m.Cylinder(new Vector3(0f, 0.071f, -0.010f), Quaternion.identity, 0.024f, 0.018f, 12, true);
            // Scope rings at z -0.010 and 0.130, around the tube built below at y 0.092.
            m.Cylinder(new Vector3(0f, 0.071f, 0.130f), Quaternion.identity, 0.024f, 0.018f, 12, true);
            m.Box(new Vector3(0f, 0.052f, -0.010f), new Vector3(0.018f, 0.016f, 0.020f), 0.002f);
            m.Box(new Vector3(0f, 0.052f, 0.130f), new Vector3(0.018f, 0.016f, 0.020f), 0.002f);

            // Scope: main tube, objective flare and bell, ocular taper and eyepiece.
            m.Cylinder(new Vector3(0f, 0.092f, 0.060f), Quaternion.identity, 0.019f, 0.240f, 14, true);
            // The scope is built directly into Body rather than through Optic, so no SightLine
            // call is made. The profile keeps its own sightHeight of 0.0920, equal to the tube
            // axis.
            m.Cylinder(new Vector3(0f, 0.092f, 0.215f), Quaternion.identity, 0.019f, 0.070f, 14, true, 0f, 0.033f);
            m.Cylinder(new Vector3(0f, 0.092f, 0.275f), Quaternion.identity, 0.033f, 0.050f, 14, true, 0.004f);
            m.Cylinder(new Vector3(0f, 0.092f, -0.080f), Quaternion.identity, 0.019f, 0.040f, 14, true, 0f, 0.025f);
            m.Cylinder(new Vector3(0f, 0.092f, -0.120f), Quaternion.identity, 0.025f, 0.040f, 14, true, 0.003f);

            // Elevation and windage turrets.
            m.Cylinder(new Vector3(0f, 0.121f, 0.060f), Quaternion.Euler(-90f, 0f, 0f),
                       0.012f, 0.022f, 10, true, 0.002f);
            // The windage turret is turned 90 degrees about Y so it points out to the right, at x
            // 0.029.
            m.Cylinder(new Vector3(0.029f, 0.092f, 0.060f), Quaternion.Euler(0f, 90f, 0f),
                       0.012f, 0.022f, 10, true, 0.002f);

            // Turret caps and a ring on the objective bell.
            m.Submesh((int)Slot.Accent);
            m.Cylinder(new Vector3(0f, 0.1325f, 0.060f), Quaternion.Euler(-90f, 0f, 0f),
                       0.0125f, 0.004f, 10, true);
            m.Cylinder(new Vector3(0.0405f, 0.092f, 0.060f), Quaternion.Euler(0f, 90f, 0f),
                       0.0125f, 0.004f, 10, true);
            m.Cylinder(new Vector3(0f, 0.092f, 0.245f), Quaternion.identity,
                       0.0335f, 0.006f, 14, true);

            // Glowing objective face and the dark eyepiece glass.
            m.Submesh((int)Slot.Glow).Cylinder(new Vector3(0f, 0.092f, 0.3005f), Quaternion.identity,
                                  0.028f, 0.002f, 14, true);
            // The dark eyepiece is baked into Body here, so the sniper rig gets no Eyepiece
            // transform.
            m.Submesh((int)Slot.Lens).Cylinder(new Vector3(0f, 0.092f, -0.1405f), Quaternion.identity,
                                               0.021f, 0.002f, 14, true);

            // The grip sits lower than on the other rifles (y -0.022) to clear the chassis.
            Vector3 gripTop = new Vector3(0f, -0.022f, -0.035f);
            m.Submesh((int)Slot.Polymer);
            Grip(m, gripTop, 22f, new Vector3(0.030f, 0.088f, 0.044f), 0.008f);
            TriggerGuard(m, 0.040f, -0.020f, -0.052f);

            // Bolt with its handle and knob.
            c.Part("Bolt", new Vector3(0f, 0.028f, -0.045f), Quaternion.identity, s =>
            {
                // Bolt-local coordinates: the body spans local z -0.027 to 0.003, the handle runs
                // out to the right, and the knob sits at its end.
                s.Submesh((int)Slot.Metal).Cylinder(new Vector3(0f, 0f, -0.012f), Quaternion.identity,
                                                    0.0135f, 0.030f, 12, true, 0.002f);
                s.CylinderBetween(new Vector3(0.012f, 0f, 0f), new Vector3(0.052f, -0.008f, -0.006f), 0.0055f, 8, true);
                s.Submesh((int)Slot.Accent).Sphere(new Vector3(0.057f, -0.009f, -0.007f), 0.011f, 10, 6);
            }, out r.Action);
            // A short, straight, upright magazine under the chassis (angle 0, curve 0).
            c.Magazine(new Vector3(0f, -0.022f, 0.06f), 0f,
                       new Vector3(0.030f, 0.045f, 0.070f), new Vector3(0.033f, 0.008f, 0.074f), 0f);
            c.RightHand(gripTop, 22f, 0.030f, 0.044f);
            c.SupportHand(new Vector3(0f, -0.020f, 0.330f));
            // The muzzle point is just past the brake's front face at 0.790.
            c.Muzzle(new Vector3(0f, 0.028f, 0.792f));
        }

        // ------------------------------------------------------------------ shotguns

        private static void Shotgun(Context c)
        {
            GunRig r = c.Rig;
            // The Shells reload with a Pump action that travels 0.085, the longest travel here.
            r.Profile = new ViewmodelProfile
            {
                hipPosition = new Vector3(0.130f, -0.146f, 0.305f),
                sightHeight = 0.0590f, adsDistance = 0.20f, adsFieldOfView = 46f,
                kickBack = 0.070f, kickUp = 0.020f, kickPitch = 12f, kickRoll = 3.5f, kickYaw = 2f,
                flashScale = 1.5f, reload = ReloadAnimation.Shells, action = ActionAnimation.Pump,
                actionTravel = 0.085f, reloadRoll = 21f, swayScale = 0.9f,
            };

            MeshBuilder m = c.Body;
            // Receiver, barrel and barrel rib.
            m.Submesh((int)Slot.Metal);
            m.Box(new Vector3(0f, 0.026f, 0.030f), new Vector3(0.050f, 0.074f, 0.200f), 0.008f);
            // The barrel spans z 0.1305 to 0.6255, and the muzzle point at 0.628 is just past it.
            m.Cylinder(new Vector3(0f, 0.041f, 0.378f), Quaternion.identity, 0.013f, 0.495f, 12, true, 0.002f);
            m.Box(new Vector3(0f, 0.056f, 0.378f), new Vector3(0.008f, 0.004f, 0.495f));
            // Magazine tube with an end cap at the muzzle.
            m.Cylinder(new Vector3(0f, 0.008f, 0.345f), Quaternion.identity, 0.0115f, 0.430f, 12, true);
            m.Cylinder(new Vector3(0f, 0.008f, 0.562f), Quaternion.identity, 0.013f, 0.012f, 12, true, 0.002f);
            // Barrel clamp joining barrel and tube.
            m.Box(new Vector3(0f, 0.024f, 0.550f), new Vector3(0.010f, 0.030f, 0.012f), 0.002f);
            // Glowing front bead.
            m.Submesh((int)Slot.Glow).Sphere(new Vector3(0f, 0.0595f, 0.612f), 0.0032f, 8, 5);
            // Loading port and ejection port, then a side plate carrying four spare shells.
            m.Submesh((int)Slot.Lens).Box(new Vector3(0f, -0.0115f, 0.07f),
                                          new Vector3(0.024f, 0.002f, 0.07f));
            m.Box(new Vector3(0.0252f, 0.034f, 0.05f), new Vector3(0.001f, 0.022f, 0.07f));
            m.Submesh((int)Slot.Metal).Box(new Vector3(-0.0275f, 0.030f, 0.030f), new Vector3(0.006f, 0.050f, 0.090f), 0.002f);
            for (int i = 0; i < 4; i++)
            {
                // Four spare shells on the left side plate, at z 0, 0.02, 0.04 and 0.06. Each
                // cylinder is pitched -90 degrees so it stands upright, with a glowing cap 0.022
                // below.
                Vector3 cup = new Vector3(-0.038f, 0.030f, 0f + i * 0.020f);
                m.Submesh((int)Slot.Accent).Cylinder(cup, Quaternion.Euler(-90f, 0f, 0f), 0.0075f, 0.036f, 10, true);
                m.Submesh((int)Slot.Glow).Cylinder(cup + Vector3.down * 0.022f, Quaternion.Euler(-90f, 0f, 0f),
                                                   0.009f, 0.006f, 10, true);
            }

            m.Submesh((int)Slot.Polymer);
            Stock(m, -0.070f, -0.330f, new Vector2(-0.008f, 0.055f), new Vector2(-0.085f, 0.060f), 0.040f, 0.046f);
            // Recoil pad at the end of the stock.
            m.Submesh((int)Slot.Lens).Box(new Vector3(0f, -0.012f, -0.345f), new Vector3(0.048f, 0.150f, 0.030f), 0.008f);

            // Grip, trigger guard, sliding pump and a shell held for reloading.
            Vector3 gripTop = new Vector3(0f, -0.012f, -0.045f);
            m.Submesh((int)Slot.Polymer);
            Grip(m, gripTop, 22f, new Vector3(0.031f, 0.090f, 0.044f), 0.008f);
            TriggerGuard(m, 0.040f, -0.020f, -0.042f);
            // The pump is centred on the magazine tube at z 0.335, and the support hand is placed
            // at the same z so it sits on the pump.
            c.Part("Pump", new Vector3(0f, 0.008f, 0.335f), Quaternion.identity, s =>
            {
                s.Submesh((int)Slot.Polymer).Cylinder(Vector3.zero, Quaternion.identity, 0.023f, 0.150f, 10, false,
                                                      0.005f, -1f, true, 18f);
                s.Submesh((int)Slot.Accent);
                // Six accent grooves at pump-local z -0.055 to 0.055, in 0.022 steps, at radius
                // 0.0242, just outside the 0.023 pump.
                for (int i = 0; i < 6; i++)
                {
                    s.Cylinder(new Vector3(0f, 0f, -0.055f + i * 0.022f),
                               Quaternion.identity, 0.0242f, 0.007f, 10, false, 0f, -1f, true, 18f);
                }
            }, out r.Action);
            // Must come before HandItem, which skips the shell when no left hand exists.
            c.SupportHand(new Vector3(0f, -0.014f, 0.335f));
            // The shell rests under the loading port at z 0.075; its reload hand target is (0.004,
            // -0.046, 0.045).
            c.HandItem("Shell", new Vector3(0f, -0.016f, 0.075f), Quaternion.identity,
                       new Vector3(0.004f, -0.030f, -0.030f), Quaternion.Euler(-15f, 0f, 0f), s =>
            {
                s.Submesh((int)Slot.Accent).Cylinder(Vector3.zero, Quaternion.identity, 0.0088f, 0.050f, 10, true);
                s.Submesh((int)Slot.Glow).Cylinder(new Vector3(0f, 0f, -0.026f), Quaternion.identity, 0.0093f, 0.008f, 10, true);
            });

            c.RightHand(gripTop, 22f, 0.031f, 0.044f);
            c.Muzzle(new Vector3(0f, 0.041f, 0.628f));
        }

        /// <summary>
        /// Every caller assigns r.Profile first; this replaces the profile's sightHeight with the
        /// front sight's y and marks the sight line as present.
        /// </summary>
        private static void SightLine(GunRig rig, Vector3 rear, Vector3 front)
        {
            rig.Profile.rearSight = rear;
            rig.Profile.frontSight = front;
            rig.Profile.sightHeight = front.y;
            rig.Profile.hasSightLine = true;
        }

        // ------------------------------------------------------------------ primitives shared by every firearm

        /// <summary>A grip block tilted by its angle, hanging along local -Y from its top point.</summary>
        private static void Grip(MeshBuilder m, Vector3 top, float angle, Vector3 size, float bevel)
        {
            // Example: the Pistol grip at 16 degrees with height 0.103 has its centre 0.0515 down
            // the tilted axis from top, so its top face sits on top.
            Quaternion tilt = Quaternion.Euler(angle, 0f, 0f);
            m.Box(top + tilt * new Vector3(0f, -size.y * 0.5f, 0f), size, tilt, bevel);
        }

        /// <summary>Grip-panel insert on the grip, tilted with it.</summary>
        private static void GripPanel(MeshBuilder m, Vector3 top, float angle, Vector3 size)
        {
            // The panel centre is a fixed 0.055 down and 0.002 back along the tilted axis,
            // whatever the grip's own size.
            Quaternion tilt = Quaternion.Euler(angle, 0f, 0f);
            m.Box(top + tilt * new Vector3(0f, -0.055f, 0.002f), size, tilt, 0.003f);
        }

        /// <summary>A solid trigger guard: floor, front post and an angled trigger, in the current submesh.</summary>
        private static void TriggerGuard(MeshBuilder m, float front, float back, float bottom)
        {
            // front and back are z positions and bottom is a y below zero. Pistol: 0.070, 0.015,
            // -0.033 give a floor 0.061 long centred at z 0.0425, and a front post 0.033 tall.
            float mid = (front + back) * 0.5f;
            m.Box(new Vector3(0f, bottom, mid), new Vector3(0.009f, 0.006f, front - back + 0.006f), 0.0015f);
            m.Box(new Vector3(0f, bottom * 0.5f, front), new Vector3(0.009f, -bottom, 0.006f), 0.0015f);
            // The trigger sits 0.004 behind the floor's centre, tilted -12 degrees, and reaches
            // 70% of the guard depth.
            m.Box(new Vector3(0f, bottom * 0.45f, mid - 0.004f), new Vector3(0.006f, -bottom * 0.7f, 0.006f),
                  Quaternion.Euler(-12f, 0f, 0f), 0.001f);
        }

        /// <summary>Eight-cornered stock block running from its front face back to the butt.</summary>
        private static void Stock(MeshBuilder m, float front, float back, Vector2 frontY, Vector2 backY, float frontWidth, float backWidth)
        {
            // Half widths; the back of the stock can be wider than the front.
            float hf = frontWidth * 0.5f;
            float hb = backWidth * 0.5f;
            // Bottom four corners first, then top four, each set in the order back-left,
            // back-right, front-right, front-left. For each end, the Vector2 x gives the bottom y
            // and y gives the top y.
            Vector3[] corners =
            {
                new Vector3(-hb, backY.x, back), new Vector3(hb, backY.x, back),
                new Vector3(hf, frontY.x, front), new Vector3(-hf, frontY.x, front),
                new Vector3(-hb, backY.y, back), new Vector3(hb, backY.y, back),
                new Vector3(hf, frontY.y, front), new Vector3(-hf, frontY.y, front),
            };
            m.Hexahedron(corners);
        }

        /// <summary>
        /// Scope on two mounts: rings, main tube, flared objective and ocular bells, accent and
        /// glowing rims, a reticle dot, the sight line, and the objective and eyepiece lenses.
        /// </summary>
        private static void Optic(Context c, float axisY, float rear, float front, float tubeRadius, float bellRadius,
                                  Vector2 mounts)
        {
            // Everything except the two lenses goes into the shared Body, so the scope shell moves
            // only with the gun.
            MeshBuilder m = c.Body;
            m.Submesh((int)Slot.Metal);
            // Mount blocks below the tube.
            float rail = axisY - tubeRadius - 0.006f;
            // The mount blocks sit under the tube: with the Rifle values, rail y is 0.088 - 0.0185
            // - 0.006 = 0.0635.
            m.Box(new Vector3(0f, rail, mounts.x), new Vector3(0.016f, 0.018f, 0.016f), 0.002f);
            m.Box(new Vector3(0f, rail, mounts.y), new Vector3(0.016f, 0.018f, 0.016f), 0.002f);
            // Rings around the tube at each mount.
            m.Tube(new Vector3(0f, axisY, mounts.x), Quaternion.identity,
                   tubeRadius + 0.0035f, tubeRadius - 0.0018f, 0.012f, 16, true);
            // Rings are 0.0035 thicker than the tube radius so they stand proud of it.
            m.Tube(new Vector3(0f, axisY, mounts.y), Quaternion.identity,
                   tubeRadius + 0.0035f, tubeRadius - 0.0018f, 0.012f, 16, true);
            // Main tube between the two bells.
            float moduleLength = front - rear - 0.060f;
            // The main tube fills the span between the two 0.030 bells. Rifle: 0.115 - 0.015 -
            // 0.060 = 0.040, centred at 0.065, spanning 0.045 to 0.085.
            m.Tube(new Vector3(0f, axisY, rear + 0.030f + moduleLength * 0.5f), Quaternion.identity,
                   tubeRadius, tubeRadius - 0.0018f, moduleLength, 16, true);
            // Objective bell flaring toward the muzzle, ocular bell narrowing toward the tube.
            m.Tube(new Vector3(0f, axisY, front - 0.015f), Quaternion.identity,
                   tubeRadius, tubeRadius - 0.0018f, 0.030f, 16, true, bellRadius, bellRadius - 0.0018f);
            // The two bells swap their radius pairs, so the objective goes from tube size to bell
            // size and the ocular goes from bell size back to tube size.
            m.Tube(new Vector3(0f, axisY, rear + 0.015f), Quaternion.identity,
                   bellRadius, bellRadius - 0.0018f, 0.030f, 16, true, tubeRadius, tubeRadius - 0.0018f);
            // Accent rims on both ends, a glowing ring inside the objective and the reticle dot.
            m.Submesh((int)Slot.Accent).Tube(new Vector3(0f, axisY, front - 0.008f + 0.0095f * 0.5f), Quaternion.identity,
                   bellRadius + 0.0008f, bellRadius - 0.0018f, 0.0095f, 16, true);
            // The rear rim is only 0.003 deep and straddles the rear end of the scope.
            m.Tube(new Vector3(0f, axisY, rear - 0.0015f + 0.003f * 0.5f), Quaternion.identity,
                   bellRadius + 0.0006f, bellRadius - 0.0018f, 0.003f, 16, true);
            // A thin glowing band sits 0.0095 behind the front end.
            m.Submesh((int)Slot.Glow).Tube(new Vector3(0f, axisY, front - 0.0095f), Quaternion.identity,
                   bellRadius + 0.0009f, bellRadius + 0.0001f, 0.0015f, 16, true);
            // The reticle dot, radius 0.0009, sits 0.0075 behind the front end. That is also the
            // front sight point below, so aiming lines the eye up with the dot.
            m.Submesh((int)Slot.Reticle).Disc(new Vector3(0f, axisY, front - 0.0075f), Quaternion.identity, 0.0009f, 12);
            // Sets hasSightLine and replaces the sightHeight with axisY, so the profile and the
            // optic always agree on height.
            SightLine(c.Rig, new Vector3(0f, axisY, rear), new Vector3(0f, axisY, front - 0.0075f));
            // Objective glass at the front and eyepiece at the rear.
            float optics = bellRadius - 0.0009f;
            // The objective glass sits just ahead of the reticle, at front - 0.006. Its transform
            // is not stored; only the eyepiece goes on the rig.
            c.Lens(new Vector3(0f, axisY, front - 0.006f), optics, glass: true);
            // With hands this is the Eyepiece part; for pickups Lens returns null, so Rig.Eyepiece
            // stays null.
            c.Rig.Eyepiece = c.Lens(new Vector3(0f, axisY, rear + 0.0035f), optics, glass: false);
        }
    }
}
