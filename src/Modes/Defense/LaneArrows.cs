/*
 * Builds the in-world lane visuals for defense mode. LaneMarkers bakes one static mesh per lane:
 * chevron strokes along the path plus a gate frame. On a wave change it swaps that mesh between a
 * bright and a dim emissive material. LaneFlow creates per-lane pools of chevron objects that
 * scroll along the path, a husk that walks each open lane during the build phase, a portal
 * curtain, and text labels. Both classes treat lane 0 as open whatever the settings say, and
 * LaneFlow.Tick must run every frame to move the chevrons and husks and turn the labels toward the
 * main camera.
 */
using HeadPoper.Core.Arena;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Modes.Defense
{
    /// <summary>Glowing chevrons along each lane's waypoint spine (separate from the
    /// background grid), plus a gate frame at each lane's spawn mouth.</summary>
    public sealed class LaneMarkers
    {
        private readonly MeshRenderer[] _lanes;
        private readonly Material _on, _off;
        /// <summary>
        /// Starts at -1 so the first Show call with any real wave always applies the materials; a
        /// later call with an unchanged wave does nothing.
        /// </summary>
        private int _shownWave = -1;

        public LaneMarkers(DefenseLayout layout, Transform parent, MaterialLibrary materials)
        {
            // Live lanes glow amber; closed lanes fall back to a dim brown.
            _on = materials.GetEmissive(new Color(1.00f, 0.55f, 0.15f), 2.2f, 0.08f);
            _off = materials.GetEmissive(new Color(0.50f, 0.35f, 0.20f), 0.25f, 0.08f);
            // One baked renderer per lane, indexed the same as layout.lanes so Show can match lane
            // index to LaneOpen.
            _lanes = new MeshRenderer[layout.lanes.Count];

            for (int l = 0; l < layout.lanes.Count; l++)
            {
                DefenseLane lane = layout.lanes[l];
                MeshBuilder mb = new MeshBuilder();
                mb.Submesh(0);
                // Chevrons go from 2 units in to 2 units before the end, every 2.6 units; for a
                // 20-unit lane that is d = 2, 4.6, 7.2, 9.8, 12.4, 15 and 17.6, which gives seven
                // chevrons.
                float len = LanePath.Length(lane);
                // Spaced stroke pairs chevroning the spine, each pair pointing forward
                // along the path.
                for (float d = 2f; d < len - 2f; d += 2.6f)
                {
                    Vector3 a = LanePath.At(lane, d);
                    // Direction is sampled 0.5 ahead and clamped to the path end, then flattened
                    // so the strokes lie level even on sloped waypoints.
                    Vector3 fwd = LanePath.At(lane, Mathf.Min(len, d + 0.5f)) - a;
                    fwd.y = 0f;
                    // Skips spots where the sampled direction is near zero, since LookRotation
                    // needs a non-zero forward.
                    if (fwd.sqrMagnitude < 1e-4f) continue;
                    Quaternion look = Quaternion.LookRotation(fwd.normalized, Vector3.up);
                    Vector3 center = a + Vector3.up * 0.01f;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // s = -1 and +1 give the two strokes, each yawed 50 degrees toward the
                        // centre and offset 0.22 sideways and 0.18 back, so their front ends
                        // converge into a V pointing along fwd.
                        Quaternion rot = look * Quaternion.Euler(0f, -s * 50f, 0f);
                        mb.Box(center + (look * new Vector3(s * 0.22f, 0f, -0.18f)), new Vector3(0.12f, 0.01f, 0.62f), rot,
                            0f);
                    }
                }
                // Gate frame (two posts + lintel) at the spawn mouth, facing into the lane,
                // so each lane reads as an entrance rather than a line in the floor.
                Vector3 gate = lane.waypoints[0];
                Quaternion gr = Quaternion.Euler(0f, lane.gateYaw, 0f);
                // Posts stand 0.4 outside each lane edge; for a 4-unit lane hw is 2.4 and the
                // lintel spans 5.05 so it covers both 0.25 posts.
                float hw = lane.width * 0.5f + 0.4f;
                mb.Box(gate + (gr * new Vector3(-hw, 1.6f, 0f)), new Vector3(0.25f, 3.2f, 0.25f), gr, 0f);
                mb.Box(gate + (gr * new Vector3(hw, 1.6f, 0f)), new Vector3(0.25f, 3.2f, 0.25f), gr, 0f);
                mb.Box(gate + (gr * new Vector3(0f, 3.3f, 0f)), new Vector3(hw * 2f + 0.25f, 0.2f, 0.25f), gr, 0f);

                GameObject go = new GameObject("Lane_" + lane.id);
                go.transform.SetParent(parent, false);
                // Baked with the bright material, so every lane glows until the first Show call
                // dims the closed ones.
                _lanes[l] = mb.ToRenderer(go, new[] { _on }, "LaneMarkers_" + lane.id, UnityEngine.Rendering.ShadowCastingMode.Off);
                OwnedMeshes.Attach(go);
            }
        }

        public void Show(int wave, DefenseSettings s)
        {
            if (wave == _shownWave) return;
            _shownWave = wave;
            for (int l = 0; l < _lanes.Length; l++)
                if (_lanes[l] != null) _lanes[l].sharedMaterial = l == 0 || s.LaneOpen(l, Mathf.Max(1, wave)) ? _on : _off;
        }
    }

    /// <summary>The team's read of the fight: flowing readability chevrons along every lane
    /// (kept separate from the construction grid), a translucent enemy husk that travels
    /// the path all build phase, a glowing portal at each spawn mouth, and world labels on
    /// the gates and the base. The first lane is always live; the others light up and get
    /// a husk once they are open.</summary>
    public sealed class LaneFlow
    {
        /// <summary>
        /// Spacing is the gap between chevrons, and Speed and GhostSpeed are distance per unit of
        /// the now value passed to Tick.
        /// </summary>
        private const float Spacing = 3.2f, Speed = 5.0f, GhostSpeed = 7.0f;
        private readonly DefenseLayout _layout;
        private readonly float[] _len;
        private readonly Transform[][] _chev;
        private readonly MeshRenderer[][] _chevR;
        private readonly Transform[] _ghost;
        private readonly Transform[] _labels;
        private readonly Material _on, _off;
        private readonly int[] _lastLane;
        /// <summary>
        /// Written only by Show; it stays all false until then, so no husk appears before the first
        /// Show.
        /// </summary>
        private bool[] _active;
        private int _wave = -1;

        public LaneFlow(DefenseLayout layout, Transform parent, MaterialLibrary materials)
        {
            _layout = layout;
            int n = layout.lanes.Count;
            // The flowing chevrons run amber on open lanes and dim brown on closed ones.
            _on = materials.GetEmissive(new Color(1.00f, 0.75f, 0.20f), 5.0f, 0.08f);
            _off = materials.GetEmissive(new Color(0.50f, 0.35f, 0.20f), 0.6f, 0.08f);
            Material husk = materials.CreateAlphaBlended(null, new Color(0.4f, 0.9f, 1f, 0.5f));
            Material gateMat = materials.CreateAlphaBlended(null, new Color(0.8f, 0.3f, 1f, 0.35f));
            MeshBuilder chb = new MeshBuilder();
            chb.Submesh(0);
            // The chevron mesh is built once around the origin and shared by every instance, so
            // Tick only moves transforms.
            for (int s = -1; s <= 1; s += 2)
                chb.Box(new Vector3(s * 0.36f, 0f, -0.3f), new Vector3(0.2f, 0.02f, 1.0f), Quaternion.Euler(0f, -s * 50f, 0f),
                    0f);
            MeshBuilder hb = new MeshBuilder();
            hb.Submesh(0);
            // Husk shape: a sphere head above a box body.
            hb.Sphere(new Vector3(0f, 1.5f, 0f), 0.35f, 8, 6, false);
            hb.Box(new Vector3(0f, 0.7f, 0f), new Vector3(0.5f, 1f, 0.3f), Quaternion.identity, 0f);
            Mesh chevMesh = chb.ToMesh("LaneChevron");
            Mesh huskMesh = hb.ToMesh("LaneGhost");
            _len = new float[n];
            _chev = new Transform[n][];
            _chevR = new MeshRenderer[n][];
            _ghost = new Transform[n];
            // Even slots hold each lane's spawn label and slot 1 holds the base label; every other
            // odd slot stays null, and Tick skips those.
            _labels = new Transform[n * 2];
            _lastLane = new int[n];
            _active = new bool[n];

            for (int l = 0; l < n; l++)
            {
                DefenseLane lane = layout.lanes[l];
                _len[l] = LanePath.Length(lane);
                // At least one chevron per lane; a 20-unit lane gets floor(20 / 3.2) = 6.
                int count = Mathf.Max(1, Mathf.FloorToInt(_len[l] / Spacing));
                _chev[l] = new Transform[count];
                _chevR[l] = new MeshRenderer[count];
                for (int i = 0; i < count; i++)
                {
                    GameObject go = new GameObject("Chevron");
                    go.transform.SetParent(parent, false);
                    go.AddComponent<MeshFilter>().sharedMesh = chevMesh;
                    var r = go.AddComponent<MeshRenderer>();
                    r.sharedMaterial = _on;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    _chev[l][i] = go.transform;
                    _chevR[l][i] = r;
                }

                var hgo = new GameObject("GhostHusk");
                hgo.transform.SetParent(parent, false);
                hgo.AddComponent<MeshFilter>().sharedMesh = huskMesh;
                var hr = hgo.AddComponent<MeshRenderer>();
                hr.sharedMaterial = husk;
                hr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _ghost[l] = hgo.transform;
                // Hidden until Tick sees a build phase on an open lane.
                hgo.SetActive(false);

                // Spawn portal: a soft vertical curtain of light at the mouth of the lane,
                // facing the path, so each entrance reads as an event.
                Vector3 gate = lane.waypoints[0];
                Quaternion gq = Quaternion.Euler(0f, lane.gateYaw, 0f);
                var pgo = new GameObject("GatePortal");
                pgo.transform.SetParent(parent, false);
                MeshBuilder pb = new MeshBuilder();
                pb.Submesh(0);
                // A thin curtain 0.6 wider than the lane and 3.1 tall, centred 1.6 up so its
                // bottom sits near the gate point.
                pb.Box(gate + (gq * new Vector3(0f, 1.6f, 0f)), new Vector3(lane.width + 0.6f, 3.1f, 0.05f), gq, 0f);
                pb.ToRenderer(pgo, new[] { gateMat }, "GatePortal", UnityEngine.Rendering.ShadowCastingMode.Off);
                OwnedMeshes.Attach(pgo);

                _labels[l * 2] = Label(parent, "SPAWN " + lane.id, gate + Vector3.up * 4.1f, new Color(1f, 0.6f, 1f));
            }

            _labels[1] = null;
            Transform baseLabel = Label(parent, "BASE", layout.basePosition + Vector3.up * 4.6f, new Color(0.4f, 0.95f, 1f));
            // The base label goes into slot 1 only when there is at least one lane, since the
            // array has no slots otherwise.
            if (n > 0) _labels[1] = baseLabel;
        }

        private static Transform Label(Transform parent, string text, Vector3 pos, Color c)
        {
            var go = new GameObject("Label_" + text);
            go.transform.SetParent(parent, false);
            // Set after parenting, so pos is a world position whatever the parent's transform is.
            go.transform.position = pos;
            var t = go.AddComponent<TextMesh>();
            t.text = text;
            t.fontSize = 64;
            t.characterSize = 0.12f;
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.color = c;
            t.fontStyle = FontStyle.Bold;
            return go.transform;
        }

        public void Show(int wave, DefenseSettings s)
        {
            if (wave == _wave) return;
            _wave = wave;
            for (int l = 0; l < _chevR.Length; l++)
            {
                // Wave is clamped to at least 1, so before the first wave the lanes look as they
                // will in wave 1.
                _active[l] = l == 0 || s.LaneOpen(l, Mathf.Max(1, wave));
                for (int i = 0; i < _chevR[l].Length; i++) _chevR[l][i].sharedMaterial = _active[l] ? _on : _off;
            }
        }

        public void Tick(float now, bool buildPhase)
        {
            for (int l = 0; l < _chev.Length; l++)
            {
                DefenseLane lane = _layout.lanes[l];
                float len = _len[l];
                if (len < 1f) continue;
                for (int i = 0; i < _chev[l].Length; i++)
                {
                    // All chevrons share one offset, (now * Speed) % Spacing, and stay Spacing
                    // apart. At now = 1 the offset is 5 % 3.2 = 1.8, so chevron 0 sits at 1.8 and
                    // chevron 5 at 17.8. When the offset wraps, each chevron jumps back one slot,
                    // so the flow looks continuous.
                    float d = (i * Spacing + (now * Speed) % Spacing) % (_chev[l].Length * Spacing);
                    Transform t = _chev[l][i];
                    // Chevrons within 1 unit of the start or 1.5 of the end are hidden rather than
                    // drawn past the path.
                    if (d < 1f || d > len - 1.5f)
                    {
                        if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
                        continue;
                    }
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                    Vector3 p = LanePath.At(lane, d);
                    Vector3 f = LanePath.At(lane, Mathf.Min(len, d + 0.5f)) - p;
                    f.y = 0f;
                    // Raised 0.055 above the floor, with an identity rotation when the forward
                    // sample is degenerate.
                    t.SetPositionAndRotation(p + Vector3.up * 0.055f, f.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(f, Vector3.up) : Quaternion.identity);
                }

                Transform g = _ghost[l];
                bool show = buildPhase && _active[l];
                // SetActive is called only on a state change, not every frame.
                if (g.gameObject.activeSelf != show) g.gameObject.SetActive(show);
                if (show)
                {
                    // A cycle is walk time plus a 1.2 pause. For a 21-unit lane that is 3 + 1.2 =
                    // 4.2. When now % 4.2 = 3.5, gd = 24.5 is past the end, so the husk parks at
                    // the end.
                    float cycle = len / GhostSpeed + 1.2f;
                    float gd = (now % cycle) * GhostSpeed;
                    bool moving = gd < len;
                    Vector3 p = LanePath.At(lane, Mathf.Min(gd, len));
                    Vector3 f = LanePath.At(lane, Mathf.Min(len, gd + 0.5f)) - p;
                    f.y = 0f;
                    // During the pause the husk is parked 5 units under its end point rather than
                    // deactivated.
                    g.SetPositionAndRotation(moving ? p : p + Vector3.down * 5f, f.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(f, Vector3.up) : Quaternion.identity);
                }
            }

            Camera cam = Camera.main;
            // With no main camera the labels keep their last rotation; chevrons and husks have
            // already been updated above.
            if (cam == null) return;
            for (int i = 0; i < _labels.Length; i++)
            {
                if (_labels[i] == null) continue;
                // Forward points from the camera to the label, so the text faces the viewer from
                // any position.
                _labels[i].rotation = Quaternion.LookRotation(_labels[i].position - cam.transform.position, Vector3.up);
            }
        }
    }
}
