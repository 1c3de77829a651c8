using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using HeadPoper.Targets.Husks;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeadPoper.Targets
{
    // Shared, cached meshes for the combat figures. Each is one mesh with submesh slots:
    // the mannequin uses BodySlot (0) / JointSlot (1) / PlateSlot (2); husk bodies and arms
    // use SkinSlot (0) / ClothSlot (1) / BoneSlot (2). Built meshes are uploaded and made
    // non-readable.
    public static class FigureMeshes
    {
        public const int BodySlot = 0;
        public const int JointSlot = 1;
        public const int PlateSlot = 2;
        public const int SkinSlot = 0;
        public const int ClothSlot = 1;
        public const int BoneSlot = 2;

        // Keyed only on the silhouette inputs that affect geometry (body size, height), so bots
        // sharing a build reuse one mesh while tuning values stay cache-stable.
        private static readonly Dictionary<string, Mesh> Cache = new Dictionary<string, Mesh>(16);

        public static Mesh Mannequin(float bodyHeight, float bodyRadius)
        {
            // Three decimals in the key, so heights that differ by less than 0.001 share one mesh
            // (1.45 and 1.4501 map to the same key).
            string key = string.Format("mannequin_{0:0.###}_{1:0.###}", bodyHeight, bodyRadius);
            return Get(key, () => BuildMannequin(bodyHeight, bodyRadius));
        }

        public static Mesh Visor() => Get("visor", BuildVisor);
        public static Mesh HuskFace() => Get("husk_face", BuildHuskFace);

        /// <summary>
        /// The key includes kind because the body's random rags are seeded from kind and height.
        /// </summary>
        public static Mesh HuskBody(HuskVariant v)
            => Get($"husk_body_{v.kind}_{v.bodyHeight:0.###}_{v.bodyRadius:0.###}_{v.neckGap:0.###}_{v.headForward:0.###}", () => BuildHuskBody(v));

        /// <summary>
        /// Arm geometry uses only length and radius, so every kind with the same arm size shares
        /// one mesh.
        /// </summary>
        public static Mesh HuskArm(HuskVariant v)
            => Get($"husk_arm_{v.armLength:0.###}_{v.armRadius:0.###}", () => BuildHuskArm(v));

        private static Mesh Get(string key, System.Func<Mesh> build)
        {
            // A cached mesh that has since been destroyed compares equal to null in Unity, so it
            // is rebuilt and replaced.
            if (Cache.TryGetValue(key, out Mesh cached) && cached != null)
                return cached;

            Mesh mesh = build();
            mesh.name = "Figure_" + key;
            // Frees the CPU-side copy. The returned mesh can't be read or edited afterwards, so
            // callers must treat it as read-only.
            mesh.UploadMeshData(true);
            Cache[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Runs before scene load at every play start, so the cache never hands out meshes from a
        /// previous session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Cache.Clear();

        // A symmetric combat mannequin: legs, arms hanging at the sides, torso, a chest
        // plate on its own slot, and the neck. Heights scale with k, widths with w.
        private static Mesh BuildMannequin(float height, float radius)
        {
            // 1.45 and 0.28 are the reference build. Height 2.9 gives k = 2; radius 0.56 gives 2,
            // clamped to w = 1.6.
            float k = height / 1.45f;
            float w = Mathf.Clamp(radius / 0.28f, 0.7f, 1.6f);
            // Every anchor goes through S, so x/z stretch with w and y with k.
            Vector3 S(float x, float y, float z) => new Vector3(x * w, y * k, z * w);

            var b = new MeshBuilder();
            // side runs -1 then +1, mirroring each limb left and right.
            for (int side = -1; side <= 1; side += 2)
            {
                float hipX = side * 0.10f;
                // Feet and knees (joint slot), leg segments (body slot).
                b.Submesh(JointSlot).Box(S(hipX, 0.04f, 0.035f), new Vector3(0.11f * w, 0.08f * k, 0.22f * w), 0.02f);
                b.Submesh(BodySlot).Frustum(S(hipX, 0.27f, 0f), new Vector2(0.10f, 0.11f) * w, new Vector2(0.13f, 0.13f) * w, 0.38f * k);
                b.Submesh(JointSlot).Sphere(S(hipX, 0.48f, 0.005f), 0.066f * w, 8, 5);
                b.Submesh(BodySlot).Frustum(S(hipX, 0.68f, 0f), new Vector2(0.13f, 0.14f) * w, new Vector2(0.165f, 0.17f) * w, 0.36f * k);
                // Arms hanging at the sides: shoulder, upper arm, elbow, forearm, hand.
                float armX = side * 0.245f;
                b.Submesh(JointSlot).Sphere(S(armX, 1.33f, 0f), 0.082f * w, 8, 6);
                b.Submesh(BodySlot).CylinderBetween(S(armX + side * 0.01f, 1.29f, 0f), S(armX + side * 0.03f, 1.05f, 0.01f),
                    0.052f * w, 8, false, 0.008f, 0.046f * w);
                b.Submesh(JointSlot).Sphere(S(armX + side * 0.03f, 1.03f, 0.012f), 0.046f * w, 7, 5);
                b.Submesh(BodySlot).CylinderBetween(S(armX + side * 0.03f, 1.01f, 0.015f), S(armX + side * 0.02f, 0.79f, 0.04f),
                    0.045f * w, 8, false, 0.008f, 0.04f * w);
                b.Submesh(JointSlot).Box(S(armX + side * 0.02f, 0.73f, 0.045f), new Vector3(0.065f * w, 0.1f * k, 0.075f * w), 0.018f);
            }

            // Hips bridge + undersuit vest.
            b.Submesh(JointSlot).Box(S(0f, 0.9f, 0f), new Vector3(0.34f * w, 0.14f * k, 0.2f * w), 0.03f);
            // Submesh selection persists until the next Submesh call, so this vest box is still on
            // JointSlot.
            b.Box(S(0f, 1f, 0f), new Vector3(0.25f * w, 0.08f * k, 0.16f * w), 0.02f);
            // Torso: wide trapezoid, narrower at the hips.
            b.Submesh(BodySlot).Frustum(S(0f, 1.18f, 0f), new Vector2(0.30f, 0.19f) * w, new Vector2(0.44f, 0.24f) * w, 0.36f * k);
            // Chest plate, back plate and belt (plate slot).
            b.Submesh(PlateSlot).Box(S(0f, 1.24f, 0.112f), new Vector3(0.30f * w, 0.17f * k, 0.035f * w), 0.012f);
            // Back plate and belt stay on PlateSlot, set by the chest plate call.
            b.Box(S(0f, 1.22f, -0.115f), new Vector3(0.26f * w, 0.2f * k, 0.03f * w), 0.01f);
            b.Box(S(0f, 0.92f, 0.1f), new Vector3(0.2f * w, 0.06f * k, 0.03f * w), 0.008f);
            // Neck (the visor is its own mesh).
            b.Submesh(JointSlot).Cylinder(S(0f, 1.42f, 0f), Quaternion.Euler(-90f, 0f, 0f), 0.06f * w, 0.16f * k, 8,
                true, 0.01f, 0.052f * w, true, 0f);

            return b.ToMesh("Mannequin");
        }

        // Visor, local-space.
        private static Mesh BuildVisor()
        {
            var b = new MeshBuilder();
            // A flattened, scaled sphere forward of the face.
            b.Sphere(new Vector3(0f, 0.06f, 0.2f), 1f, 14, 8,
                scale: new Vector3(0.4f, 0.13f, 0.32f));
            return b.ToMesh("Visor");
        }

        // Husk face: protruding plates on two slots.
        private static Mesh BuildHuskFace()
        {
            var b = new MeshBuilder();
            // Slot 0 holds the eye blocks. Slot 1, selected below, holds both mouth and brow.
            b.Submesh(0);
            // Eye blocks jutting toward the player, angled out and down.
            b.Box(new Vector3(-0.16f, 0.06f, 0.48f), new Vector3(0.17f, 0.095f, 0.12f),
                Quaternion.Euler(0f, -20f, -10f), 0.02f);
            b.Box(new Vector3(0.16f, 0.06f, 0.48f), new Vector3(0.17f, 0.095f, 0.12f),
                Quaternion.Euler(0f, 20f, 10f), 0.02f);
            b.Submesh(1);
            // Mouth strip below the blocks.
            b.Box(new Vector3(0f, -0.2f, 0.42f), new Vector3(0.28f, 0.05f, 0.1f),
                Quaternion.Euler(10f, 0f, 3f), 0.01f);
            // Brow plate across the top.
            b.Box(new Vector3(0f, 0.2f, 0.4f), new Vector3(0.46f, 0.05f, 0.1f),
                Quaternion.Euler(-14f, 0f, 0f), 0.02f);
            return b.ToMesh("HuskFace");
        }

        // One composed body per variant: legs, a belt block with a ragged fringe, a tall
        // torso, bone ridges front and back, a left shoulder rag, shoulder knobs and a neck
        // reaching forward to the head. Rag lengths and angles come from a generator seeded
        // by the variant's kind and height.
        private static Mesh BuildHuskBody(HuskVariant v)
        {
            float h = v.bodyHeight;
            // The width factor is clamped to 0.7–1.8, wider than the mannequin's 1.6 cap.
            float r = Mathf.Clamp(v.bodyRadius / 0.28f, 0.7f, 1.8f);
            float chestY = h * 0.58f;
            var b = new MeshBuilder();
            // Same kind and height always give the same rags. For example, kind 2 at h 1.6 gives
            // seed 15838 + 1600 = 17438. Fringe and shoulder rags draw from one sequence, so
            // reordering or adding draws changes every later shape.
            var rng = new System.Random(((int)v.kind * 7919) + Mathf.RoundToInt(h * 1000f));

            // Legs: two tapered segments (skin slot) with bone knees and feet.
            for (int side = -1; side <= 1; side += 2)
            {
                var hip = new Vector3(side * 0.10f * r, chestY, 0f);
                // Knee at 52% of hip height, pushed 0.07 forward.
                var knee = new Vector3(side * 0.085f * r, chestY * 0.52f, 0.07f);  // forward lean
                var foot = new Vector3(side * 0.11f * r, 0.07f, -0.02f);
                b.Submesh(SkinSlot).CylinderBetween(hip, knee, 0.06f * r, 7, false, 0f, 0.045f * r);
                b.Submesh(BoneSlot).Sphere(knee, 0.052f * r, 7, 5);
                b.Submesh(SkinSlot).CylinderBetween(knee, foot, 0.045f * r, 7, false, 0f, 0.035f * r);
                b.Submesh(BoneSlot).Box(new Vector3(side * 0.11f * r, 0.035f, 0.04f), new Vector3(0.09f * r, 0.07f, 0.2f),
                    Quaternion.Euler(0f, side * 8f, 0f), 0.015f);
            }

            // Belt block (cloth slot).
            b.Submesh(ClothSlot).Box(new Vector3(0f, chestY + 0.03f, 0f), new Vector3(0.36f * r, 0.14f, 0.24f * r), 0.02f);

            // Fringe: randomized ragged pieces in a ring hanging from the belt (cloth slot).
            const int fringePieces = 9;
            for (int i = 0; i < fringePieces; i++)
            {
                // Nine pieces 40° apart, starting 0.3 rad round, on an ellipse 0.17r wide and
                // 0.12r deep.
                float a = (i / (float)fringePieces) * Mathf.PI * 2f + 0.3f;
                float rr = 0.08f + (float)rng.NextDouble() * 0.16f;  // random ragged length
                // The centre drops by half the random length so every piece hangs from 0.02 below
                // chestY.
                var p = new Vector3(Mathf.Sin(a) * 0.17f * r, chestY - (rr * 0.5f) - 0.02f, Mathf.Cos(a) * 0.12f * r);
                b.Box(p, new Vector3(0.07f * r, rr, 0.018f),
                    Quaternion.Euler((float)rng.NextDouble() * 16f - 8f, a * Mathf.Rad2Deg, (float)rng.NextDouble() * 20f - 10f), 0f);
            }

            // Torso: a frustum from above the belt up to just under the head (skin slot).
            float neckBaseY = chestY + 0.08f;
            float neckTopY = h - 0.03f;
            b.Submesh(SkinSlot).Frustum(new Vector3(0f, (neckBaseY + neckTopY) * 0.5f, 0f),
                new Vector2(0.24f, 0.17f) * r, new Vector2(0.42f, 0.22f) * r,
                neckTopY - neckBaseY, topShift: new Vector2(0f, 0.06f));
            // Ridges across the front and knobs down the back (bone slot).
            b.Submesh(BoneSlot);
            for (int i = 0; i < 4; i++)
            {
                float y = neckBaseY + 0.12f + (i * 0.07f);
                // tNeck is 0 at the neck base and 1 at the top. It needs h above about 0.26 so the
                // torso has positive height. For example, h 1.6 gives base 1.008, top 1.57, and a
                // span of 0.562.
                float tNeck = (y - neckBaseY) / (neckTopY - neckBaseY);
                float width = Mathf.Lerp(0.12f, 0.2f, tNeck) * r;
                // The extra 0.06 * tNeck is the torso frustum's 0.06 offset, so the ridges lean
                // with the torso.
                float back = Mathf.Lerp(0.085f, 0.13f, tNeck) * r + 0.06f * tNeck;
                b.Box(new Vector3(0f, y, back), new Vector3(width * 1.6f, 0.022f, 0.02f), 0.006f);
            }
            for (int i = 0; i < 5; i++)
            {
                float y = neckBaseY + 0.05f + (i * 0.08f);
                float tNeck = (y - neckBaseY) / (neckTopY - neckBaseY);
                // Negative z puts the knobs down the back.
                float back = -Mathf.Lerp(0.085f, 0.11f, tNeck) * r + 0.06f * tNeck;
                b.Sphere(new Vector3(0f, y, back), 0.03f, 6, 4);
            }
            b.Submesh(ClothSlot);

            // Left shoulder rag.
            b.Box(new Vector3(-0.12f * r, neckTopY - 0.1f, 0.05f), new Vector3(0.2f * r, 0.18f, 0.2f * r), Quaternion.Euler(8f, 0f, 12f), 0.01f);
            for (int i = 0; i < 4; i++)// Left shoulder rag bits: varied cloth strips across the left shoulder.
			{
                float x = -0.2f * r + i * 0.07f * r;
                // Draws continue from the fringe's sequence.
                float len = 0.1f + (float)rng.NextDouble() * 0.14f;
                b.Box(new Vector3(x, neckTopY - 0.2f - len * 0.5f, 0.12f * r + 0.03f), new Vector3(0.05f * r, len, 0.015f),
                    Quaternion.Euler(0f, 0f, (float)rng.NextDouble() * 24f - 12f), 0f);
            }

            b.Submesh(BoneSlot);

            // Bone shoulder knobs.
            b.Sphere(new Vector3(-0.2f * r, h - 0.07f, 0.06f), 0.075f * r, 7, 5);
            b.Sphere(new Vector3(0.2f * r, h - 0.07f, 0.06f), 0.075f * r, 7, 5);

            // Neck reaching forward and up to the head (skin slot).
            b.Submesh(SkinSlot).CylinderBetween(
                new Vector3(0f, h - 0.06f, 0.04f),
                new Vector3(0f, h + v.neckGap + 0.06f, v.headForward + 0.01f),
                0.058f * r, 7, false, 0f, -1f);

            return b.ToMesh("HuskBody");
        }

        // One arm (origin at the shoulder, hanging down) with a sleeve, a hand block and three
        // two-segment fingers.
        private static Mesh BuildHuskArm(HuskVariant v)
        {
            float l = v.armLength;
            float r = v.armRadius;
            var b = new MeshBuilder();

            // Upper arm + forearm as two tapered skin segments with a bone elbow, a cloth
            // sleeve, then a bone hand and fingers.
            var elbow = new Vector3(0f, -l * 0.5f, 0.02f);
            var hand = new Vector3(0f, -l * 0.9f, 0.04f);
            b.Submesh(SkinSlot).CylinderBetween(Vector3.zero, elbow, r * 1.05f, 7, false, 0f, r * 0.8f);
            b.Submesh(BoneSlot).Sphere(elbow, r * 0.85f, 6, 4);
            b.Submesh(SkinSlot).CylinderBetween(elbow, hand, r * 0.8f, 7, false, 0f, r * 0.6f);
            b.Submesh(ClothSlot).CylinderBetween(
                new Vector3(0f, -l * 0.08f, 0f),
                new Vector3(0f, -l * 0.3f, 0.01f),
                r * 1.2f, 7, false, 0f, r * 1.1f);
            b.Submesh(BoneSlot).Box(hand + new Vector3(0f, -0.035f, 0.005f), new Vector3(r * 1.5f, 0.07f, r * 0.9f), 0.01f);
            // Fingers: three fused finger-boxes angled forward/down.
            for (int i = -1; i <= 1; i++)
            {
                var fingerOrigin = hand + new Vector3(i * r * 0.5f, -0.07f, 0.01f);
                // Still on BoneSlot from the hand block.
                b.BoxBetween(fingerOrigin,
                    fingerOrigin + new Vector3(i * 0.008f, -0.06f, 0.025f),
                    new Vector2(r * 0.34f, r * 0.34f), 0.003f);
                // Must equal the first segment's end above, so the second segment continues from
                // its tip.
                var fingerTop = fingerOrigin + new Vector3(i * 0.008f, -0.06f, 0.025f);
                b.BoxBetween(fingerTop,
                    fingerTop + new Vector3(0f, -0.03f, 0.03f),
                    new Vector2(r * 0.28f, r * 0.28f), 0.002f);
            }
            return b.ToMesh("HuskArm");
        }

    }

}
