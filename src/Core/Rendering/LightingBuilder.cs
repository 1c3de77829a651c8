using System;
using HeadPoper.Core.Arena;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeadPoper.Core.Rendering
{
    /// <summary>
    /// Authored defaults for the rig and the ambient colors. EnvironmentBuilder also uses sunEuler
    /// as the sun direction when no light is given.
    /// </summary>
    [Serializable]
    public sealed class LightingConfig
    {
        public Vector3 sunEuler = new Vector3(52f, -35f, 0f);
        public Color sunColor = new Color(1f, 0.96f, 0.9f);
        public float sunIntensity = 1.2f;
        public LightShadows sunShadows = LightShadows.Soft;
        public float shadowStrength = 0.75f;
        public Vector3 fillEuler = new Vector3(25f, 145f, 0f);
        public Color fillColor = new Color(0.75f, 0.85f, 1f);
        public float fillIntensity = 0.3f;
        public Color ambientSky = new Color(0.56f, 0.63f, 0.74f);
        public Color ambientEquator = new Color(0.5f, 0.52f, 0.55f);
        public Color ambientGround = new Color(0.36f, 0.35f, 0.34f);
    }

    /// <summary>
    /// The lighting rig: a sun (the only shadow caster) plus one fill directional,
    /// no point/spot lights, parented under the given transform.
    /// </summary>
    public static class LightingBuilder
    {
        public static Light Build(LightingConfig config, Transform parent)
        {
            Light sun = CreateDirectional("Sun", config.sunEuler, config.sunColor,
                                          config.sunIntensity, config.sunShadows, parent);
            // Only the sun gets a shadow strength. The fill is created with shadows off.
            sun.shadowStrength = config.shadowStrength;
            CreateDirectional("Fill", config.fillEuler, config.fillColor,
                              config.fillIntensity, LightShadows.None, parent);
            return sun;
        }

        private static Light CreateDirectional(string name, Vector3 euler, Color color,
                                               float intensity, LightShadows shadows, Transform parent)
        {
            var go = new GameObject(name);
            // worldPositionStays false puts the light at the parent's origin.
            go.transform.SetParent(parent, false);
            // This is the world rotation, so the light's direction is the authored euler whatever
            // the parent's rotation. It also keeps the fallback direction in Apply equal to a
            // built sun's.
            go.transform.rotation = Quaternion.Euler(euler);
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.shadows = shadows;
            return light;
        }
    }

    /// <summary>
    /// Scene environment from the arena theme: the procedural skybox takes the sun
    /// light's direction, fog comes from the theme, ambient is a trilight plus a
    /// matching diffuse SH probe, and no reflection cubemap is used.
    /// </summary>
    public static class EnvironmentBuilder
    {
        private static readonly int ZenithId = Shader.PropertyToID("_ZenithColor");
        private static readonly int HorizonId = Shader.PropertyToID("_HorizonColor");
        private static readonly int GroundId = Shader.PropertyToID("_GroundColor");
        private static readonly int ZenithFalloffId = Shader.PropertyToID("_ZenithFalloff");
        private static readonly int GroundFalloffId = Shader.PropertyToID("_GroundFalloff");
        private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
        private static readonly int SunDirectionId = Shader.PropertyToID("_SunDirection");
        private static readonly int SunSizeId = Shader.PropertyToID("_SunSize");
        private static readonly int SunHaloId = Shader.PropertyToID("_SunHalo");
        private static readonly Vector3[] UpDown = { Vector3.up, Vector3.down };
        /// <summary>
        /// One buffer is reused by every TrilightProbe call.
        /// </summary>
        private static readonly Color[] Evaluated = new Color[2];

        public static void Apply(ArenaTheme theme, Material skyMaterial, Light sun)
        {
            LightingConfig light = theme.lighting;
            // Authored direction unless a sun is supplied.
            Vector3 sunDirection = sun != null
                ? -sun.transform.forward
                : Quaternion.Euler(light.sunEuler) * Vector3.back;

            if (skyMaterial != null)
            {
                SkyConfig sky = theme.sky;
                skyMaterial.SetColor(ZenithId, sky.zenith);
                skyMaterial.SetColor(HorizonId, sky.horizon);
                skyMaterial.SetColor(GroundId, sky.ground);
                skyMaterial.SetFloat(ZenithFalloffId, sky.zenithFalloff);
                skyMaterial.SetFloat(GroundFalloffId, sky.groundFalloff);
                // Under Linear color space the sun tint is scaled in linear space
                // and encoded back to gamma; otherwise it is pushed as authored.
                Color haloTint = sky.sunColor.linear * sky.sunIntensity;
                // Example under Linear: a channel of 0.5 with intensity 2 becomes 0.214 × 2 =
                // 0.428 linear, about 0.69 once encoded, instead of 1.0 from the gamma-space
                // product.
                skyMaterial.SetColor(SunColorId, QualitySettings.activeColorSpace == ColorSpace.Linear
                    ? haloTint.gamma : sky.sunColor * sky.sunIntensity);
                skyMaterial.SetVector(SunDirectionId, sunDirection.normalized);
                skyMaterial.SetFloat(SunSizeId, sky.sunSize);
                skyMaterial.SetFloat(SunHaloId, sky.sunHalo);
            }

            // Assigned even when null, which leaves the scene without a skybox material.
            RenderSettings.skybox = skyMaterial;
            // A null sun clears the render sun as well.
            RenderSettings.sun = sun;

            FogConfig fog = theme.fog;
            RenderSettings.fog = fog.enabled;
            RenderSettings.fogMode = fog.mode;
            RenderSettings.fogColor = fog.color;
            RenderSettings.fogStartDistance = fog.start;
            RenderSettings.fogEndDistance = fog.end;
            RenderSettings.fogDensity = fog.density;

            // The probe set below must agree with these three colors, since probe-lit objects take
            // their ambient from it.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = light.ambientSky;
            RenderSettings.ambientEquatorColor = light.ambientEquator;
            RenderSettings.ambientGroundColor = light.ambientGround;
            RenderSettings.ambientProbe = TrilightProbe(light.ambientSky, light.ambientEquator, light.ambientGround);
            // No reflection probes: custom reflection mode without a cubemap.
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.customReflectionTexture = null;
        }

        /// <summary>
        /// Diffuse-only SH2 probe equal to the Trilight ambient: constant lobe plus
        /// linear lobes along Y, scaled through SH's own evaluator so the coefficient
        /// layout stays SH's.
        /// </summary>
        private static SphericalHarmonicsL2 TrilightProbe(Color sky, Color equator, Color ground)
        {
            Color skyLinear = sky.linear;
            Color equatorLinear = equator.linear;
            Color groundLinear = ground.linear;
            // Example with linear sky 1, equator 0.5 and ground 0: constant 0.5 and delta 0.5, so
            // the probe reads 1 straight up and 0 straight down.
            Color colorConstant = equatorLinear * 0.5f + (skyLinear + groundLinear) * 0.25f;
            Color colorDelta = (skyLinear - groundLinear) * 0.5f;

            var constant = new SphericalHarmonicsL2();
            constant.AddAmbientLight(colorConstant);

            var unitsY = new SphericalHarmonicsL2();
            for (int channel = 0; channel < 3; channel++)
            {
                // A unit Y coefficient per channel, evaluated straight up and straight down,
                // measures what one unit adds at each pole.
                unitsY[channel, 1] = 1f;
            }

            unitsY.Evaluate(UpDown, Evaluated);
            // Half the up-minus-down difference is what one unit contributes at a pole, whatever
            // SH's normalization constant is.
            float scale = (Evaluated[0].r - Evaluated[1].r) * 0.5f;
            if (Mathf.Abs(scale) < 1e-5f)
            {
                return constant; // degenerate: constant-only ambient, no delta
            }

            // Dividing by that amount makes the probe read constant + delta straight up and
            // constant − delta straight down.
            constant[0, 1] = colorDelta.r / scale;
            constant[1, 1] = colorDelta.g / scale;
            constant[2, 1] = colorDelta.b / scale;
            return constant;
        }
    }
}
