using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeadPoper.Core.Rendering
{
    /// <summary>
    /// Central material factory: clones the authored template materials (Lit/Unlit/particles/sky) instead of
    /// creating materials from Shader.Find lookups scattered around the project. Decorators keep a shared
    /// palette here and create their own clones only when they need a unique id or emission tweak.
    ///
    /// Every cached and fallback material is owned by this library; Dispose() destroys them when the owning
    /// maze is torn down.
    /// </summary>
    public sealed class MaterialLibrary : IDisposable
    {
        /// <summary>
        /// Property ids are resolved once per domain, so each Set call avoids a string lookup.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");

        readonly Material _lit;
        readonly Material _litEmissive;
        readonly Material _unlit;
        readonly Material _particleAlpha;
        readonly Material _particleAdditive;
        readonly Material _sky;
        readonly List<Material> _fallbacks = new List<Material>(4);

        /// <summary>
        /// Keys compare floats exactly, so values that differ by any amount produce separate
        /// materials.
        /// </summary>
        readonly Dictionary<(Color, float, float), Material> _cache =
            new Dictionary<(Color, float, float), Material>();

        readonly Dictionary<(Color, float, float), Material> _emissiveCache =
            new Dictionary<(Color, float, float), Material>();

        readonly Dictionary<Color, Material> _unlitCache = new Dictionary<Color, Material>();

        readonly Dictionary<(Color, int, float, float), Material> _texturedCache =
            new Dictionary<(Color, int, float, float), Material>();

        readonly Dictionary<(Color, int, int, Color, float, float), Material> _emissiveTexturedCache =
            new Dictionary<(Color, int, int, Color, float, float), Material>();

        public MaterialLibrary()
        {
            // LitEmissive and the two particle templates share a shader with their siblings. Their
            // differences come only from the authored template assets, which the fallback path
            // does not reproduce.
            _lit = LoadTemplate("Lit", "Universal Render Pipeline/Lit");
            _litEmissive = LoadTemplate("LitEmissive", "Universal Render Pipeline/Lit");
            _unlit = LoadTemplate("Unlit", "Universal Render Pipeline/Unlit");
            _particleAlpha = LoadTemplate("ParticleAlpha", "Universal Render Pipeline/Particles/Unlit");
            _particleAdditive = LoadTemplate("ParticleAdditive", "Universal Render Pipeline/Particles/Unlit");
            _sky = LoadTemplate("GradientSky", "HeadPoper/GradientSky");
        }

        /// <summary>
        /// The lit shader every coloured material derives from; decorators use it to build matching
        /// MaterialPropertyBlocks without paying for a material clone per metadata instance.
        /// </summary>
        public Shader Shader => _lit != null ? _lit.shader : null;

        /// <summary>
        /// Returns a shared lit material for the colour, smoothness and metallic values. Shared between
        /// callers, so it must not be modified.
        /// </summary>
        public Material Get(Color color, float smoothness = 0.08f, float metallic = 0f)
        {
            var key = (color, smoothness, metallic);

            if (_cache.TryGetValue(key, out var material))
                return material;

            material = CreateUnique(color, smoothness, metallic);
            _cache.Add(key, material);
            return material;
        }

        /// <summary>
        /// Returns a shared lit material with emission enabled (emission color = color * intensity in HDR).
        /// </summary>
        public Material GetEmissive(Color color, float intensity, float smoothness = 0.08f)
        {
            var key = (color, intensity, smoothness);

            if (_emissiveCache.TryGetValue(key, out var material))
                return material;

            material = Clone(_litEmissive, $"GenEmissive_{ColorUtility.ToHtmlStringRGB(color)}");
            material.SetColor(BaseColorId, color);
            material.SetFloat(SmoothnessId, smoothness);
            SetEmission(material, color, intensity);

            _emissiveCache.Add(key, material);
            return material;
        }

        /// <summary>
        /// Returns a shared lit material sampling the given base map (null falls back to the plain colour
        /// variant), one instance per colour, texture, smoothness and metallic combination.
        /// </summary>
        public Material GetTextured(Color color, Texture baseMap, float smoothness = 0.08f, float metallic = 0f)
        {
            // A null map returns the very instance Get would, which lives in _cache rather than
            // _texturedCache.
            if (baseMap == null)
                return Get(color, smoothness, metallic);

            // Textures are keyed by instance id, so two textures with the same name still get
            // separate materials.
            var key = (color, baseMap.GetInstanceID(), smoothness, metallic);

            if (_texturedCache.TryGetValue(key, out var material))
                return material;

            material = CreateUnique(color, smoothness, metallic);
            // This replaces the Gen_ name that CreateUnique assigned.
            material.name = $"GenTex_{baseMap.name}_{ColorUtility.ToHtmlStringRGB(color)}";
            material.SetTexture(BaseMapId, baseMap);

            _texturedCache.Add(key, material);
            return material;
        }

        /// <summary>
        /// Returns a shared lit material with an optional base map and an optional emission map (emission
        /// color = emissionColor * intensity in HDR).
        /// </summary>
        public Material GetEmissiveTextured(Color color, Texture baseMap, Texture emissionMap, Color emissionColor,
            float intensity, float smoothness = 0.08f)
        {
            // Intensity and smoothness each take their own key slot. A missing map contributes 0 in its slot.
            var key = (color, baseMap != null ? baseMap.GetInstanceID() : 0,
                emissionMap != null ? emissionMap.GetInstanceID() : 0, emissionColor, intensity, smoothness);

            if (_emissiveTexturedCache.TryGetValue(key, out var material))
                return material;

            material = Clone(_litEmissive, $"GenEmissiveTex_{ColorUtility.ToHtmlStringRGB(color)}");
            material.SetColor(BaseColorId, color);
            material.SetFloat(SmoothnessId, smoothness);

            if (baseMap != null)
                material.SetTexture(BaseMapId, baseMap);

            if (emissionMap != null)
                material.SetTexture(EmissionMapId, emissionMap);

            SetEmission(material, emissionColor, intensity);

            _emissiveTexturedCache.Add(key, material);
            return material;
        }

        /// <summary>
        /// Creates a fresh additive-blended particle material for a texture with an HDR base colour
        /// (color * intensity).
        /// </summary>
        public Material CreateAdditive(Texture texture, Color color, float intensity)
        {
            var material = CreateParticle(true, texture);
            material.name = $"Additive_{(texture != null ? texture.name : "plain")}";
            SetHdrBaseColor(material, color, intensity);
            return material;
        }

        /// <summary>
        /// Creates a fresh alpha-blended material carrying the given albedo texture (and optional tint).
        /// </summary>
        public Material CreateAlphaBlended(Texture texture, Color color)
        {
            var material = CreateParticle(false, texture);
            material.name = $"Alpha_{(texture != null ? texture.name : "plain")}";
            material.SetColor(BaseColorId, color);
            return material;
        }

        /// <summary>
        /// Applies an HDR _BaseColor (color * intensity) respecting the active colour space; the alpha is
        /// taken from the given colour.
        /// </summary>
        public static void SetHdrBaseColor(Material material, Color color, float intensity)
        {
            var linear = color.linear * Mathf.Max(0f, intensity);

            // Material.SetColor treats the value as sRGB and converts it to linear in Linear
            // colour space, so the scaled linear colour goes back through .gamma to arrive as
            // linear * intensity. For example, grey 0.5 is about 0.214 linear; at intensity 2 that
            // is 0.428, passed as about 0.69. In Gamma colour space the product is used as is.
            var bias = QualitySettings.activeColorSpace == ColorSpace.Linear ? linear.gamma : color * intensity;
            // Multiplying a Color by a float scales alpha too, so the caller's alpha is restored
            // afterwards.
            bias.a = color.a;
            material.SetColor(BaseColorId, bias);
        }

        /// <summary>
        /// Returns a shared unlit material: a flat-color surface that does not respond to light.
        /// </summary>
        public Material GetUnlit(Color color)
        {
            if (_unlitCache.TryGetValue(color, out var material))
                return material;

            material = Clone(_unlit, $"GenUnlit_{ColorUtility.ToHtmlStringRGB(color)}");
            material.SetColor(BaseColorId, color);
            _unlitCache.Add(color, material);
            return material;
        }

        /// <summary>
        /// Creates a fresh lit material for callers that still override per-instance properties.
        /// </summary>
        public Material CreateUnique(Color color, float smoothness = 0.08f, float metallic = 0f)
        {
            var material = Clone(_lit, $"Gen_{ColorUtility.ToHtmlStringRGB(color)}");
            material.SetColor(BaseColorId, color);
            material.SetFloat(SmoothnessId, smoothness);
            material.SetFloat(MetallicId, metallic);
            return material;
        }

        /// <summary>
        /// Creates a fresh particle material that owns its own texture (additive or alpha-blended).
        /// </summary>
        public Material CreateParticle(bool additive, Texture texture = null)
        {
            // CreateAdditive and CreateAlphaBlended rename the result after this call.
            var material = Clone(additive ? _particleAdditive : _particleAlpha,
                additive ? "Particles_Add" : "Particles_Alpha");

            if (texture != null)
                material.SetTexture(BaseMapId, texture);

            return material;
        }

        /// <summary>
        /// Creates a fresh gradient-sky material; otherwise identical to the template.
        /// </summary>
        public Material CreateSky() => Clone(_sky, "GradientSky");

        /// <summary>
        /// Sets an HDR emission color (color * intensity) on a material, respecting the active colour space.
        /// </summary>
        public static void SetEmission(Material material, Color color, float intensity)
        {
            var linear = color.linear * Mathf.Max(0f, intensity);

            // Same colour-space round trip as SetHdrBaseColor, applied to _EmissionColor.
            var emission = QualitySettings.activeColorSpace == ColorSpace.Linear ? linear.gamma : color * intensity;
            // Emission alpha is always written as 1, whatever the input colour's alpha.
            emission.a = 1f;
            material.SetColor(EmissionColorId, emission);

            // This stops the emission from contributing to global illumination, so it only lights
            // its own surface.
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }

        /// <summary>
        /// Destroys every cached and fallback material created by this library.
        /// </summary>
        public void Dispose()
        {
            DestroyAll(_cache);
            DestroyAll(_emissiveCache);

            foreach (var material in _texturedCache.Values)
            {
                // The Unity null check skips materials that were already destroyed elsewhere.
                if (material != null) UnityEngine.Object.Destroy(material);
            }

            _texturedCache.Clear();

            foreach (var material in _emissiveTexturedCache.Values)
            {
                if (material != null) UnityEngine.Object.Destroy(material);
            }

            _emissiveTexturedCache.Clear();

            foreach (var material in _unlitCache.Values)
            {
                if (material != null) UnityEngine.Object.Destroy(material);
            }

            _unlitCache.Clear();

            for (var i = 0; i < _fallbacks.Count; i++)
            {
                if (_fallbacks[i] != null) UnityEngine.Object.Destroy(_fallbacks[i]);
            }

            _fallbacks.Clear();
        }

        static void DestroyAll(Dictionary<(Color, float, float), Material> cache)
        {
            foreach (var material in cache.Values)
            {
                if (material != null) UnityEngine.Object.Destroy(material);
            }

            cache.Clear();
        }

        static Material Clone(Material template, string name)
        {
            return new Material(template) { name = name };
        }

        /// <summary>
        /// Never returns null. A missing template yields a bare material on the named shader, or on
        /// Hidden/InternalErrorShader if that shader is also absent. Only these fallbacks are
        /// tracked for Dispose; templates loaded from Resources are shared assets and are never
        /// destroyed here.
        /// </summary>
        Material LoadTemplate(string template, string shaderName)
        {
            var material = Resources.Load<Material>(RenderAssets.PathOf(template));

            if (material != null)
                return material;

            var shader = Shader.Find(shaderName);
            Debug.LogWarning($"[HeadPoper] Template material '{template}' missing (run Tools/HeadPoper/Setup Render " +
                             $"Pipeline); using a bare '{shaderName}' material. Keyword variants may be missing from builds.");

            if (shader == null)
                shader = Shader.Find("Hidden/InternalErrorShader");

            var fallback = new Material(shader) { name = $"{template}_Fallback" };
            // Tracked so that Dispose destroys it along with the cached materials.
            _fallbacks.Add(fallback);
            return fallback;
        }
    }
}
