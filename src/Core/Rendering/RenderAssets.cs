using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeadPoper.Core.Rendering
{
	/// <summary>
	/// Owner of procedural meshes: when the object is destroyed, the shared meshes of every
	/// <c>MeshFilter</c> beneath it are destroyed too. Attach this to its root and the mesh
	/// dies with the object.
	/// </summary>
	public sealed class OwnedMeshes : MonoBehaviour
	{
		/// <summary>Adds the component to <paramref name="root"/> unless it already has one.</summary>
		public static void Attach(GameObject root)
		{
			// Unity's null check also skips a destroyed root. The TryGetComponent check keeps at
			// most one owner per root.
			if (root != null && !root.TryGetComponent<OwnedMeshes>(out _))
				root.AddComponent<OwnedMeshes>();
		}

		void OnDestroy()
		{
			// The true argument includes inactive children. Every mesh under the root must belong
			// to it alone, because any other filter sharing that mesh loses it too.
			foreach (var mf in GetComponentsInChildren<MeshFilter>(true))
			{
				// The code reads sharedMesh because reading .mesh would instantiate a copy and
				// destroy that copy instead.
				var m = mf.sharedMesh;
				if (m != null) Destroy(m);
			}
		}
	}

	/// <summary>
	/// The shared colour set for scenery, props, lamps, bots and the background.
	/// </summary>
	[Serializable]
	public sealed class Palette
	{
		public Color floor = new Color(0.42f, 0.43f, 0.45f);
		public Color wall = new Color(0.55f, 0.56f, 0.58f);
		public Color cover = new Color(0.68f, 0.69f, 0.71f);
		public Color platform = new Color(0.6f, 0.61f, 0.63f);
		public Color accent = new Color(0.1f, 0.72f, 0.78f);
		[Tooltip("Dark structural colour: wall caps, skirting, pillars, cover top trims, prop frames.")]
		public Color trim = new Color(0.25f, 0.27f, 0.30f);
		[Tooltip("Bare metal for poles, rails, vents and hardware.")]
		public Color metal = new Color(0.33f, 0.35f, 0.38f);
		[Tooltip("Prop paint colours selected by PropSpec.colorIndex (index 0 is the default for crates/barrels).")]
		public List<Color> props = new List<Color>
		{
			new Color(0.86f, 0.52f, 0.20f),
			new Color(0.20f, 0.46f, 0.62f),
			new Color(0.80f, 0.78f, 0.70f),
			new Color(0.70f, 0.20f, 0.20f),
		};
		[Tooltip("Planter foliage.")]
		public Color foliage = new Color(0.32f, 0.56f, 0.30f);
		[Tooltip("Lamp / light-post glow colour (emissive).")]
		public Color lamp = new Color(1.00f, 0.86f, 0.62f);
		public Color botBody = new Color(0.95f, 0.36f, 0.10f);
		public Color botHead = new Color(1.00f, 0.55f, 0.18f);
		public Color background = new Color(0.62f, 0.72f, 0.82f);
		[Range(0f, 1f)]
		public float smoothness = 0.08f;

		/// <summary>Graceful fallback when a colorIndex is out of range.</summary>
		public Color Prop(int index)
		{
			// A null or empty list falls back to cover. Otherwise the index is clamped, so -1
			// gives props[0] and 9 gives the last entry.
			if (props == null || props.Count == 0) return cover;
			return props[Mathf.Clamp(index, 0, props.Count - 1)];
		}
	}

	/// <summary>
	/// Resource paths of the rendering templates and the names of the shaders they use.
	/// </summary>
	public static class RenderAssets
	{
		public const string ResourcesFolder = "HeadPoper/Rendering/";

		public const string LitTemplate = "Lit";
		public const string LitEmissiveTemplate = "LitEmissive";
		public const string UnlitTemplate = "Unlit";
		public const string ParticleAlphaTemplate = "ParticleAlpha";
		public const string ParticleAdditiveTemplate = "ParticleAdditive";
		public const string SkyTemplate = "GradientSky";

		/// <summary>
		/// These must match shader names exactly as Shader.Find expects them.
		/// </summary>
		public const string LitShader = "Universal Render Pipeline/Lit";
		public const string UnlitShader = "Universal Render Pipeline/Unlit";
		public const string ParticlesUnlitShader = "Universal Render Pipeline/Particles/Unlit";
		public const string SkyShader = "HeadPoper/GradientSky";

		/// <summary>
		/// The trailing slash in ResourcesFolder is required. PathOf("Lit") gives
		/// "HeadPoper/Rendering/Lit", a path relative to a Resources folder.
		/// </summary>
		public static string PathOf(string template) => ResourcesFolder + template;
	}

	/// <summary>
	/// Post-processing tunables for bloom and vignette, kept free of URP types.
	/// </summary>
	[Serializable]
	public sealed class PostProcessingSettings
	{
		[Tooltip("Bloom threshold (gamma). Lit surfaces stay below it; emissive accents and the sun disc pass it.")]
		public float bloomThreshold = 1.25f;
		public float bloomScatter = 0.6f;
		public Color bloomTint = Color.white;
		public float vignetteSmoothness = 0.45f;
	}
}
