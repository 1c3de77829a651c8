/*
 * Builds the game's post-processing and camera setup at runtime. Configure creates the sky
 * material, a global post volume whose override components are cached in fields, a higher-priority
 * death volume that starts disabled, and a menu camera that renders nothing but the sky.
 * ApplyTheme later overwrites the cached override values per arena. SetWorldCamera swaps between
 * the menu camera and the gameplay camera. AttachViewmodelCamera stacks a weapon overlay onto the
 * world camera and moves the frame's post pass onto it. Quality-tier changes reapply the camera
 * settings, then redo the stack split; OnDestroy destroys the runtime-created profiles, their
 * components and the sky material.
 */
using HeadPoper.Core.Arena;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace HeadPoper.Core.Rendering
{
    /// <summary>
    /// Owns the URP look: global volume (bloom/tonemap/vignette/grading/white balance), the
    /// shared skybox material, the death volume, the menu camera and quality-tier camera tweaks.
    /// Built entirely from code.
    /// </summary>
    public sealed partial class RenderingService : MonoBehaviour
    {
        /// <summary>
        /// Index into the active URP asset's renderer list; it is applied only when HasRenderer
        /// returns true for it.
        /// </summary>
        public const int ViewmodelRendererIndex = 1;

        private PostProcessingSettings _settings;
        private VolumeProfile _profile;
        private Volume _volume;
        /// <summary>
        /// The override components are kept in fields so ApplyTheme and OnQualityChanged can change
        /// values without searching the profile. They stay null until Configure runs.
        /// </summary>
        private Bloom _bloom;
        private Tonemapping _tonemapping;
        private Vignette _vignette;
        private ColorAdjustments _colorAdjustments;
        private WhiteBalance _whiteBalance;
        private Volume _deathVolume;
        private Material _sky;
        private Camera _menuCamera;
        private Camera _worldCamera;
        private Camera _viewmodelCamera;

        public Material SkyMaterial => _sky;
        public Volume Volume => _volume;
        public Camera MenuCamera => _menuCamera;

        public bool IsUrpActive => GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset;

        public void Configure(MaterialLibrary materials, PostProcessingSettings settings = null)
        {
            _settings = settings ?? new PostProcessingSettings();
            // A wrong pipeline is only logged; setup continues, and the URP-specific objects are
            // still created.
            if (!IsUrpActive)
            {
                Debug.LogError("[HeadPoper] URP is not the active render pipeline; " +
                               "run Tools/HeadPoper/Setup Render Pipeline.");
            }
            _sky = materials.CreateSky();
            BuildVolume();
            BuildMenuCamera();
            // Paired with the unsubscribe in OnDestroy so a destroyed service is no longer called
            // back on quality changes.
            GraphicsQualitySettings.Changed += OnQualityChanged;
        }

        private void OnDestroy()
        {
            GraphicsQualitySettings.Changed -= OnQualityChanged;
            if (_profile != null)
            {
                // Each override component added to the profile is its own ScriptableObject, so it
                // is destroyed separately before the profile itself.
                for (var i = 0; i < _profile.components.Count; i++)
                {
                    if (_profile.components[i] != null) Destroy(_profile.components[i]);
                }
                Destroy(_profile);
            }

            // No field holds the death profile, so it is reached through the volume's
            // sharedProfile.
            if (_deathVolume != null && _deathVolume.sharedProfile != null)
            {
                var dp = _deathVolume.sharedProfile;
                for (var i = 0; i < dp.components.Count; i++)
                {
                    if (dp.components[i] != null) Destroy(dp.components[i]);
                }
                Destroy(dp);
            }
            if (_sky != null) Destroy(_sky);
        }

        /// <summary>
        /// Requires Configure to have run, since the cached override fields are dereferenced
        /// without null checks. Theme values replace the starting values set in BuildVolume.
        /// </summary>
        public void ApplyTheme(ArenaTheme theme, Light sun)
        {
            EnvironmentBuilder.Apply(theme, _sky, sun);

            var post = theme.post;
            _colorAdjustments.postExposure.value = post.exposure;
            _colorAdjustments.contrast.value = post.contrast;
            _colorAdjustments.saturation.value = post.saturation;
            _colorAdjustments.colorFilter.value = post.colorFilter;
            _whiteBalance.temperature.value = post.temperature;
            _whiteBalance.tint.value = post.tint;
            _bloom.intensity.value = post.bloomIntensity;
            // A theme threshold of 0 or below means "use the settings default": 0 falls back to
            // _settings.bloomThreshold, while 1.1 is used as given.
            _bloom.threshold.value = post.bloomThreshold > 0f ? post.bloomThreshold : _settings.bloomThreshold;
            _vignette.intensity.value = post.vignette;
            if (_menuCamera != null) _menuCamera.backgroundColor = theme.palette.background;
        }

        /// <summary>
        /// Applies the same HDR/post flags to the active scene camera; the menu camera is
        /// configured by <see cref="BuildMenuCamera"/> and is hidden while a world camera is set.
        /// </summary>
        public void SetWorldCamera(Camera worldCamera)
        {
            // Passing null returns to the menu: it drops the viewmodel reference, and with
            // _worldCamera null, AttachViewmodelCamera and ConfigureStackPost do nothing.
            _worldCamera = worldCamera;
            if (worldCamera == null) _viewmodelCamera = null;
            if (worldCamera != null) ConfigureCamera(worldCamera);
            // The menu camera, and the AudioListener on its object, is active only while no world
            // camera is set.
            if (_menuCamera != null) _menuCamera.gameObject.SetActive(worldCamera == null);
        }

        /// <summary>
        /// Layered weapon rendering: the world camera stops drawing <paramref name="layerMask"/>
        /// layers and stacks a depth-cleared overlay camera that draws only those layers with the
        /// viewmodel URP renderer (overlay stack, no shadows).
        /// </summary>
        public void AttachViewmodelCamera(Camera overlay, int layerMask)
        {
            // SetWorldCamera must have been called first, or this returns without changes.
            if (_worldCamera == null || overlay == null) return;
            _viewmodelCamera = overlay;
            // Clears only the given bits: a world mask covering all layers with layerMask 1<<8
            // loses just layer 8, which the overlay then draws alone.
            _worldCamera.cullingMask &= ~layerMask;

            overlay.cullingMask = layerMask;
            // A depth-only clear keeps the world image underneath while letting the weapon draw
            // over nearby world geometry instead of clipping into it.
            overlay.clearFlags = CameraClearFlags.Depth;
            overlay.allowHDR = true;
            overlay.allowMSAA = true;
            var overlayData = overlay.GetUniversalAdditionalCameraData();
            overlayData.renderType = CameraRenderType.Overlay;
            overlayData.renderShadows = false;
            overlayData.requiresColorOption = CameraOverrideOption.Off;
            overlayData.requiresDepthOption = CameraOverrideOption.Off;
            if (HasRenderer(ViewmodelRendererIndex)) overlayData.SetRenderer(ViewmodelRendererIndex);

            var world = _worldCamera.GetUniversalAdditionalCameraData();
            // The Contains check stops repeated calls from adding the same overlay to the stack
            // twice.
            if (!world.cameraStack.Contains(overlay)) world.cameraStack.Add(overlay);
            // This must come after the world camera's ConfigureCamera settings, because it
            // switches their post-processing back off.
            ConfigureStackPost();
        }

        /// <summary>
        /// The overlay supplies the frame's single post-processing pass, its dithering and its
        /// post-AA, so the weapon and the scene are filtered together; the world camera renders
        /// without post-processing.
        /// </summary>
        private void ConfigureStackPost()
        {
            // Without both cameras, the world camera keeps the post pass that ConfigureCamera gave
            // it.
            if (_worldCamera == null || _viewmodelCamera == null) return;
            var world = _worldCamera.GetUniversalAdditionalCameraData();
            var overlay = _viewmodelCamera.GetUniversalAdditionalCameraData();
            // Post-processing runs once per frame, on the last camera in the stack, so the world's
            // own pass and anti-aliasing are turned off.
            world.renderPostProcessing = false;
            world.antialiasing = AntialiasingMode.None;
            overlay.renderPostProcessing = true;
            overlay.dithering = true;
            overlay.stopNaN = false;
            // FXAA only on the Low tier.
            overlay.antialiasing = GraphicsQualitySettings.Current == GraphicsQuality.Low
                ? AntialiasingMode.FastApproximateAntialiasing
                : AntialiasingMode.None;
        }

        /// <summary>
        /// Shared by the world and menu cameras. It turns post-processing on, which undoes
        /// ConfigureStackPost's split; that is why OnQualityChanged calls ConfigureStackPost after
        /// it.
        /// </summary>
        public void ConfigureCamera(Camera cam)
        {
            // This guard lets OnQualityChanged pass an unset world camera or menu camera.
            if (cam == null) return;
            cam.clearFlags = CameraClearFlags.Skybox;
            cam.allowHDR = true;
            cam.allowMSAA = true;

            // Full-scene filtering stays on the world camera; the weapon overlay (when one is
            // attached by AttachViewmodelCamera) takes over the frame's post pass afterwards.
            var data = cam.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.dithering = true;
            data.stopNaN = false;
            data.renderShadows = true;
            data.requiresColorOption = CameraOverrideOption.Off;
            data.requiresDepthOption = CameraOverrideOption.UsePipelineSettings;
            data.antialiasing = GraphicsQualitySettings.Current == GraphicsQuality.Low
                ? AntialiasingMode.FastApproximateAntialiasing
                : AntialiasingMode.None;
        }

        /// <summary>
        /// Re-run on every tier change because anti-aliasing and bloom filtering depend on the
        /// current tier.
        /// </summary>
        private void OnQualityChanged(GraphicsQuality quality)
        {
            // High-quality bloom filtering is enabled only on the High tier.
            if (_bloom != null) _bloom.highQualityFiltering.value = quality == GraphicsQuality.High;
            ConfigureCamera(_worldCamera);
            ConfigureCamera(_menuCamera);
            // TryGetComponent reads the existing URP camera data without adding a component.
            // SetRenderer(-1) selects the pipeline's default renderer.
            if (_viewmodelCamera != null
                && _viewmodelCamera.TryGetComponent(out UniversalAdditionalCameraData vmData))
            {
                // Fall back to the default renderer if the viewmodel one is missing.
                if (HasRenderer(ViewmodelRendererIndex)) vmData.SetRenderer(ViewmodelRendererIndex);
                else vmData.SetRenderer(-1);
            }
            ConfigureStackPost();
        }

        private void BuildVolume()
        {
            // Created at runtime and owned by this service; OnDestroy destroys it.
            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _profile.name = "HeadPoper_GlobalPost";

            // Adding with true marks all of the component's parameters as overridden, so the
            // values set below take effect.
            _tonemapping = _profile.Add<Tonemapping>(true);
            _tonemapping.mode.value = TonemappingMode.ACES;

            _bloom = _profile.Add<Bloom>(true);
            _bloom.threshold.value = _settings.bloomThreshold;
            // Starting values hold until ApplyTheme writes per-theme ones.
            _bloom.intensity.value = 0.7f;
            _bloom.scatter.value = _settings.bloomScatter;
            _bloom.tint.value = _settings.bloomTint;
            _bloom.highQualityFiltering.value = GraphicsQualitySettings.Current == GraphicsQuality.High;
            _bloom.downscale.value = BloomDownscaleMode.Half;
            // No lens-dirt texture is used.
            _bloom.dirtIntensity.value = 0f;

            _vignette = _profile.Add<Vignette>(true);
            _vignette.color.value = Color.black;
            _vignette.intensity.value = 0.2f;
            _vignette.smoothness.value = _settings.vignetteSmoothness;
            _vignette.rounded.value = false;

            _colorAdjustments = _profile.Add<ColorAdjustments>(true);
            _colorAdjustments.postExposure.value = 0.35f;
            _colorAdjustments.contrast.value = 8f;
            _colorAdjustments.saturation.value = 8f;
            _colorAdjustments.hueShift.value = 0f;
            _colorAdjustments.colorFilter.value = Color.white;

            _whiteBalance = _profile.Add<WhiteBalance>(true);
            _whiteBalance.temperature.value = 0f;
            _whiteBalance.tint.value = 0f;

            var volumeObject = new GameObject("GlobalPostVolume");
            volumeObject.transform.SetParent(transform, false);
            _volume = volumeObject.AddComponent<Volume>();
            _volume.isGlobal = true;
            // Priority 0 sits below the death volume's 10, so the death look wins as its weight
            // rises.
            _volume.priority = 0f;
            _volume.weight = 1f;
            _volume.sharedProfile = _profile;

            BuildDeathVolume();
        }

        /// <summary>
        /// Death look: the blend weight desaturates and reddens the image; a weight near 0
        /// disables the volume for normal play.
        /// </summary>
        public void SetDeathBlend(float amount)
        {
            if (_deathVolume == null) return;
            // The amount is clamped: 1.4 gives weight 1, and -0.2 gives weight 0 with the volume
            // disabled.
            var w = Mathf.Clamp01(amount);
            _deathVolume.weight = w;
            // Weights up to 0.001, for example 0.0005, also disable the volume so it stops
            // contributing to normal play.
            _deathVolume.enabled = w > 0.001f;
        }

        private void BuildDeathVolume()
        {
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "HeadPoper_DeathPost";
            var colors = profile.Add<ColorAdjustments>(true);
            colors.saturation.value = -78f;
            colors.postExposure.value = -0.9f;
            colors.contrast.value = 14f;
            colors.colorFilter.value = new Color(1f, 0.52f, 0.46f, 1f);
            var vignette = profile.Add<Vignette>(true);
            vignette.color.value = new Color(0.3f, 0f, 0f, 1f);
            vignette.intensity.value = 0.62f;
            vignette.smoothness.value = 0.7f;
            vignette.rounded.value = false;

            var obj = new GameObject("DeathPostVolume");
            obj.transform.SetParent(transform, false);
            _deathVolume = obj.AddComponent<Volume>();
            _deathVolume.isGlobal = true;
            _deathVolume.priority = 10f;
            _deathVolume.weight = 0f;
            // Starts disabled at weight 0; only SetDeathBlend turns it on.
            _deathVolume.enabled = false;
            _deathVolume.sharedProfile = profile;
        }

        private void BuildMenuCamera()
        {
            var camObject = new GameObject("MenuCamera");
            camObject.transform.SetParent(transform, false);
            // Placed at 1.7 m height, with a -6 degree pitch that tilts the view slightly upward.
            camObject.transform.SetPositionAndRotation(
                new Vector3(0f, 1.7f, 0f), Quaternion.Euler(-6f, 0f, 0f));

            _menuCamera = camObject.AddComponent<Camera>();
            _menuCamera.nearClipPlane = 0.1f;
            _menuCamera.farClipPlane = 50f;
            _menuCamera.cullingMask = 0; // nothing to render behind the menu
            // The menu needs its own listener because the whole camera object, listener included,
            // is deactivated once a world camera is set.
            camObject.AddComponent<AudioListener>();
            // Sets skybox clearing, so with an empty culling mask this camera shows only the sky.
            ConfigureCamera(_menuCamera);
        }
    }
}
