// Stand-in for Unity's UnityEngine.Rendering core: volumes and their parameters, graphics settings and
// the rendering enums the scripts use. Plain: values are kept, nothing is blended or drawn.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps rendering settings as plain values. The min and clamped float parameters clamp on set.
    /// A profile's Add refuses a second component of the same type and sets the override flag on
    /// every public parameter. The spherical-harmonics struct stores 27 floats, indexed as channel
    /// times 9 plus coefficient.
    /// </summary>
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>
        /// Created on the first read of currentRenderPipeline and reused after that, so the
        /// property is never null here, unlike Unity, which returns null when no scriptable render
        /// pipeline asset is assigned.
        /// </summary>
        private static RenderPipelineAsset _default;

        /// <summary>The project's pipeline: a URP asset with the default and the viewmodel renderer, as the project's setup makes.</summary>
        public static RenderPipelineAsset currentRenderPipeline => _default ??= ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        /// <summary>The component's parameters, found on its public fields.</summary>
        internal IEnumerable<VolumeParameter> Parameters()
        {
            foreach (var f in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (f.GetValue(this) is VolumeParameter p) yield return p;
            }
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            foreach (var existing in components)
            {
                if (existing is T) throw new InvalidOperationException("Component already exists in the volume");
            }
            var c = CreateInstance<T>();
            foreach (var p in c.Parameters()) p.overrideState = overrides;
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    /// <summary>Second-order spherical harmonics of an RGB signal: 3 channels by 9 coefficients, real SH basis.</summary>
    public struct SphericalHarmonicsL2
    {
        private const float Y0 = 0.282095f;

        [InlineArray(27)]
        private struct Coefficients
        {
            private float _first;
        }

        private Coefficients _c;

        public float this[int rgb, int coefficient]
        {
            get => _c[rgb * 9 + coefficient];
            set => _c[rgb * 9 + coefficient] = value;
        }

        public void AddAmbientLight(Color color)
        {
            _c[0] += color.r / Y0;
            _c[9] += color.g / Y0;
            _c[18] += color.b / Y0;
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            Span<float> basis = stackalloc float[9];
            for (int i = 0; i < directions.Length && i < results.Length; i++)
            {
                Vector3 d = directions[i].normalized;
                basis[0] = Y0;
                basis[1] = 0.488603f * d.y;
                basis[2] = 0.488603f * d.z;
                basis[3] = 0.488603f * d.x;
                basis[4] = 1.092548f * d.x * d.y;
                basis[5] = 1.092548f * d.y * d.z;
                basis[6] = 0.315392f * (3f * d.z * d.z - 1f);
                basis[7] = 1.092548f * d.x * d.z;
                basis[8] = 0.546274f * (d.x * d.x - d.y * d.y);
                float r = 0f, g = 0f, b = 0f;
                for (int k = 0; k < 9; k++)
                {
                    r += _c[k] * basis[k];
                    g += _c[9 + k] * basis[k];
                    b += _c[18 + k] * basis[k];
                }
                results[i] = new Color(r, g, b, 1f);
            }
        }
    }
}
