using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    using HeadPoper.Core;
    using HeadPoper.Modes;
    using HeadPoper.Modes.Waves;
    using HeadPoper.Modes.Defense;

    [GameModule(Order = 500)]
    public sealed class UiModule : IGameModule
    {
        public void Install(GameContext context)
        {
            var modes = ModeManager.Current;

            // Display tuning is per-UI-stack, not global.
            var theme = new HudSettings();

            if (EventSystem.current == null)
            {
                var es = context.CreateSystemObject("EventSystem");
                es.AddComponent<EventSystem>();
                // Default Input System UI actions give pointer and navigation input without an
                // actions asset.
                es.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>().AssignDefaultActions();
            }

            var canvasGo = context.CreateSystemObject("HudCanvas");
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 100;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // 0.5 averages width and height matching logarithmically; at 3840x1080 the scale is
            // sqrt(2 x 1), about 1.41.
            scaler.matchWidthOrHeight = 0.5f;

            // Without a raycaster, the buttons, sliders and fields on this canvas receive no
            // pointer input.
            canvasGo.AddComponent<GraphicRaycaster>();

            var root = (RectTransform)canvasGo.transform;
            // Each Create adds a child to root and later siblings draw on top, so the call order
            // below is the layering order.
            var crosshair = CrosshairView.Create(root, context.Weapon);

            if (context.Player != null && context.Player.Ads != null)
                crosshair.BindAds(context.Player.Ads);

            if (context.Player != null)
                crosshair.BindCamera(context.Player.Camera);

            WeaponHud.CreateAll(root, context.Player, theme, crosshair.gameObject);

            // Hitmarkers before the kill callout/popup so they sit behind status text.
            HitmarkerView.Create(root, theme);

            // Directional damage readout, only with a local player that has health.
            if (context.Player != null && context.Player.Health != null)
            {
                DamageIndicatorView.Create(
                    root, context.Player.transform, context.Player.Health, new DamageHudSettings());
            }

            StatsHud.Create(root, modes, theme);
            KillCallout.Create(root, modes, context.Weapon);

            // Every registered mode is checked, not just the current one, so each Waves or Defense
            // mode has its HUD built at install.
            for (int i = 0; i < modes.ModeCount; i++)
            {
                var waves = modes.GetMode(i) as WavesMode;
                if (waves != null) WavesHud.Create(root, modes, waves, theme);

                var defense = modes.GetMode(i) as DefenseMode;
                if (defense != null) DefenseHud.Create(root, modes, defense, defense.Builder);
            }

            // The boss HUD is created whenever a boss director exists, independent of mode.
            if (HeadPoper.Bosses.BossDirector.Current != null)
                BossHud.Create(root, HeadPoper.Bosses.BossDirector.Current, context.Player);

            // Banners sit above the in-match HUD.
            LevelUpBanner.Create(root, modes);
            EndBeatBanner.Create(root, modes);

            // Full-screen pages layer over everything above: the results slate must land on top of the
            // kill toast and xp banner it displaces, or their last lines read through it.
            ResultsScreen.Create(root, context, modes, theme);
            PauseMenu.Create(root, context, modes, theme);
        }
    }
}
