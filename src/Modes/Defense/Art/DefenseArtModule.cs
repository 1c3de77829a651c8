/*
 * Provides Defense-mode art hooks: a component that pulses a pad material's glow, a persistent
 * module that installs the DefenseArt kit into DefenseArtProvider, and a showcase used for
 * captures. The showcase acts only when the command line has -hp-capture-defense-art. It builds
 * every tower level, the base, helmets and a pad 80 units above the origin, saves four screenshots
 * to a folder, then quits. A Runner coroutine does this work and waits in real time for loading
 * and between shots.
 */
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Modes.Defense.Art
{
    public sealed class DefensePadPulse : MonoBehaviour
    {
        public Material Material;
        float _phase;

        void Awake()
        {
            // Gives each pad a random start phase of about 0 to 2π, so pads created together do
            // not pulse in step.
            _phase = Random.value * 6.28f;
        }

        void Update()
        {
            if (Material == null)
            {
                return;
            }

            // The sine is remapped to 0..1, so the emission intensity swings between 1.3 and 2.2,
            // with a period of 2π/1.8, about 3.5 seconds.
            float pulse = 1.3f + 0.9f * (0.5f + 0.5f * Mathf.Sin(Time.time * 1.8f + _phase));
            MaterialLibrary.SetEmission(Material, new Color(0.3f, 0.9f, 1f), pulse);
        }
    }

    [GameModule(Order = 100)]
    public sealed class DefenseArtModule : IPersistentModule
    {
        public void Install(AppServices app)
        {
            // Each call to Install replaces the kit that was installed before.
            DefenseArtProvider.Models = new DefenseArt();
        }
    }

    /// <summary>
    /// Dev-only: renders a contact sheet of the whole kit high above the
    /// playfield, captures it, and quits. Drives itself
    /// from <c>-hp-capture-defense-art &lt;dir&gt;</c> and does nothing otherwise.
    /// </summary>
    [GameModule(Order = 900)]
    public sealed class DefenseArtShowcase : IGameModule
    {
        public void Install(GameContext context)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // IndexOf returns -1 when the flag is absent, and the showcase then stays inert.
            int i = System.Array.IndexOf(args, "-hp-capture-defense-art");
            if (i < 0)
            {
                return;
            }

            // If the flag is the last argument, the default folder is used; otherwise the next
            // argument is taken as the folder.
            string dir = i + 1 < args.Length ? args[i + 1] : "Screenshots/defense-art";
            context.CreateSystemObject("DefenseArtShowcase").AddComponent<Runner>().Begin(context, dir);
        }

        sealed class Runner : MonoBehaviour
        {
            GameContext _ctx;
            string _dir;

            public void Begin(GameContext ctx, string dir)
            {
                _ctx = ctx;
                _dir = dir;
                StartCoroutine(Run());
            }

            System.Collections.IEnumerator Run()
            {
                // A real-time wait is not affected by Time.timeScale.
                yield return new WaitForSecondsRealtime(6f); // scene + map fully loaded

                System.IO.Directory.CreateDirectory(_dir);
                DefenseArt kit = new DefenseArt();
                MaterialLibrary materials = _ctx.Materials;

                Transform root = new GameObject("DefenseArtShowcase").transform;
                root.position = new Vector3(0f, 80f, 0f); // well clear of the map below

                GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
                ground.transform.SetParent(root, false);
                ground.transform.localPosition = new Vector3(0f, -0.1f, 4f);
                ground.transform.localScale = new Vector3(60f, 0.2f, 34f);
                ground.GetComponent<Renderer>().sharedMaterial = materials.Get(new Color(0.16f, 0.17f, 0.19f), 0.2f);

                Light sun = new GameObject("Sun").AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.intensity = 0.9f;
                sun.shadows = LightShadows.Soft;
                sun.transform.SetParent(root, false);
                sun.transform.rotation = Quaternion.Euler(52f, -28f, 0f);

                // Row i: L1..L3 of tower i.
                string[] towers = { "turret", "shatter", "frost", "mortar", "marksman" };
                for (int r = 0; r < towers.Length; r++)
                {
                    for (int lvl = 1; lvl <= 3; lvl++)
                    {
                        // Towers go in columns by type and rows by level: r=0 gives x=-6.6 and r=4
                        // gives x=6.6, while levels 1 to 3 give z=0, 3.8 and 7.6.
                        Vector3 at = new Vector3((r - 2) * 3.3f, 0f, (lvl - 1) * 3.8f);
                        // Each tower stands on its own pad at the same local point.
                        kit.BuildPad(1.2f, root, materials).transform.localPosition = at;
                        kit.BuildTower(towers[r], lvl, root, materials).transform.localPosition = at;
                    }
                }

                kit.BuildBase(root, materials).transform.localPosition = new Vector3(-13f, 0f, 4f);

                // Helmets on stand-in bodies and heads.
                for (int i = 0; i < 3; i++)
                {
                    Vector3 at = new Vector3(12f + i * 1.6f, 0f, 3f);

                    GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                    // Their colliders are removed.
                    Object.Destroy(body.GetComponent<Collider>());
                    body.transform.SetParent(root, false);
                    body.transform.localPosition = at + new Vector3(0f, 0.7f, 0f);
                    body.transform.localScale = new Vector3(0.5f, 0.7f, 0.5f);
                    body.GetComponent<Renderer>().sharedMaterial = materials.Get(new Color(0.3f, 0.4f, 0.3f), 0.2f);

                    GameObject head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Object.Destroy(head.GetComponent<Collider>());
                    head.transform.SetParent(root, false);
                    head.transform.localPosition = at + new Vector3(0f, 1.7f, 0f);
                    head.transform.localScale = Vector3.one * 0.44f;
                    head.GetComponent<Renderer>().sharedMaterial = materials.Get(new Color(0.55f, 0.6f, 0.45f), 0.2f);

                    // The helmet is parented to root, at the head's local position, not under the
                    // head, so the head's 0.44 scale is not applied to it; i+1 selects helmet
                    // levels 1 to 3.
                    kit.BuildHelmet(0.44f, i + 1, head.transform.parent, materials).transform.localPosition =
                        head.transform.localPosition;
                }

                kit.BuildPad(1.2f, root, materials).transform.localPosition = new Vector3(13.6f, 0f, 7f);

                // One framing camera, moved between shots.
                Camera cam = new GameObject("ShowcaseCam").AddComponent<Camera>();
                cam.transform.SetParent(root, false);
                // Depth 100 draws this camera after any camera with a lower depth, so the shots
                // come from it.
                cam.depth = 100f;
                cam.fieldOfView = 45f;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 200f;
                cam.clearFlags = CameraClearFlags.Skybox;
                yield return new WaitForSecondsRealtime(1f); // let the scene settle

                // From places the camera at an offset from root and aims it at a world point; Hop
                // turns a root-relative offset into a world position.
                void From(float x, float y, float z, Vector3 at)
                {
                    cam.transform.position = Hop(x, y, z);
                    cam.transform.rotation = Quaternion.LookRotation(at - cam.transform.position);
                }

                Vector3 Hop(float x, float y, float z)
                {
                    return root.position + new Vector3(x, y, z);
                }

                // The camera sits at world (0, 89.5, -13) and looks at (0, 81, 3.6), over all 15
                // towers.
                From(0f, 9.5f, -13f, Hop(0f, 1f, 3.6f)); // towers: 5 rows × 3 levels
                yield return Snap("1-towers-overview");

                From(0f, 2.2f, 17f, Hop(0f, 1.2f, 0f)); // from the far side, L3 closest
                yield return Snap("2-towers-front-L3-closeup");

                From(-10f, 4.5f, -4f, Hop(-13f, 1.6f, 4f)); // base
                yield return Snap("3-base");

                From(13.6f, 2f, -2f, Hop(13.6f, 1.1f, 4f)); // helmets + pad
                yield return Snap("4-helmets-pad");

                Debug.Log("[DefenseArt] showcase done");
                // Application.Quit has no effect in the Unity Editor, only in a player build.
                Application.Quit();
            }

            System.Collections.IEnumerator Snap(string name)
            {
                // Waiting for the end of the frame lets the new camera pose render before the
                // capture.
                yield return new WaitForEndOfFrame();
                // A supersize factor of 2 saves the image at twice the screen resolution.
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(_dir, name + ".png"), 2);
                yield return new WaitForSecondsRealtime(0.6f); // let the file hit disk
            }
        }
    }
}
