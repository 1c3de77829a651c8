// The host's part of the stand-in: what the Unity player does at start (the load hooks by type, the
// boot object the missing scene held), then frames until Application.Quit or a frame or time limit.
// Runner options start with "--"; everything else is the game's own command line.
using System;
using System.Globalization;
using System.Threading;
using HeadPoper.Core;
using HeadPoper.Core.Bootstrap;
using UnityEngine;
using UnityEngine.StandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        int frames = int.MaxValue;
        double seconds = double.MaxValue;
        InputScript input = null;
        bool printAtEnd = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--print") { printAtEnd = true; continue; }
            if (i + 1 >= args.Length) break;
            switch (args[i])
            {
                case "--frames": frames = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--seconds": seconds = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--dt": Time.captureDeltaTime = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--data": Engine.DataPath = args[++i]; break;
                case "--input": input = new InputScript(args[++i]); break;
            }
        }

        var game = typeof(GameBootstrapper).Assembly;
        Engine.RunInitializeHooks(RuntimeInitializeLoadType.SubsystemRegistration, game);
        Engine.RunInitializeHooks(RuntimeInitializeLoadType.AfterAssembliesLoaded, game);
        Engine.RunInitializeHooks(RuntimeInitializeLoadType.BeforeSplashScreen, game);
        Engine.RunInitializeHooks(RuntimeInitializeLoadType.BeforeSceneLoad, game);
        GameEvents.FlowStateChanged += state => Debug.Log("[Runner] flow state " + state);
        new GameObject("Bootstrap").AddComponent<GameBootstrapper>();
        Engine.RunInitializeHooks(RuntimeInitializeLoadType.AfterSceneLoad, game);

        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int frame = 0; frame < frames && !Engine.QuitRequested && Time.unscaledTime < seconds; frame++)
        {
            double start = clock.Elapsed.TotalSeconds;
            input?.Step();
            Engine.Frame();
            if (Time.captureDeltaTime <= 0f)
            {
                double budget = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                double left = budget - (clock.Elapsed.TotalSeconds - start);
                if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
            }
        }

        if (printAtEnd) Console.Out.WriteLine(ScreenText());
        Engine.Shutdown();
        Debug.Log("[Runner] exit code " + Engine.ExitCode);
        return Engine.ExitCode;
    }

    /// <summary>What is on screen: each canvas's visible texts and buttons, and the labels OnGUI drew.</summary>
    public static string ScreenText()
    {
        var text = "[Screen]\n" + UiProbe.PrintScreen();
        foreach (var label in Engine.GuiLabels) text += "\n[gui] " + label;
        return text + "\n[/Screen]";
    }
}
