// The user's part for a run: an input script played between frames, one command a line.
//   wait N | wait Ns      wait N frames, or N seconds of unscaled game time
//   until S TEXT          wait until TEXT is on screen (as print shows it), at most S real seconds; a warning says when they pass
//   press KEY             press and release a key (Unity's Key names: Escape, Enter, W, Digit1, ...)
//   hold KEY | release KEY
//   mouse DX DY           move the mouse by DX, DY
//   aim NAME              move the mouse so the crosshair is on the nearest object in plain view whose name starts with NAME
//                         (one named exactly NAME first; the user's eye and hand: the counts come from the game's look sensitivity)
//   mousepos X Y          put the pointer at X, Y (screen pixels from the bottom left)
//   mousebutton B down|up (B: 0 left, 1 right, 2 middle) | mouseclick B
//   scroll Y
//   click LABEL           click the button or toggle whose label is LABEL
//   type TEXT             type TEXT into the focused input field
//   print                 print what is on screen
//   quit [CODE]           end the run with CODE (default 0)
// Lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

public sealed class InputScript
{
    private readonly Queue<string> _lines;
    private int _untilFrame;
    private float _untilTime;
    private string _untilText;
    private DateTime _untilDeadline;

    public InputScript(string path) => _lines = new Queue<string>(File.ReadAllLines(path));

    /// <summary>Runs the commands that are due before the next frame.</summary>
    public void Step()
    {
        while (_lines.Count > 0 && Time.frameCount >= _untilFrame && Time.unscaledTime >= _untilTime && !Waiting())
        {
            string line = _lines.Dequeue().Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Debug.Log("[Input] " + line);
            switch (verb)
            {
                case "wait":
                    if (rest.EndsWith("s")) _untilTime = Time.unscaledTime + F(rest.TrimEnd('s'));
                    else _untilFrame = Time.frameCount + int.Parse(rest, CultureInfo.InvariantCulture);
                    break;
                case "until":
                    _untilDeadline = DateTime.UtcNow.AddSeconds(F(a[0]));
                    _untilText = rest.Substring(a[0].Length).Trim();
                    break;
                case "press": ScriptedInput.Press(KeyOf(rest)); break;
                case "hold": ScriptedInput.Hold(KeyOf(rest)); break;
                case "release": ScriptedInput.Release(KeyOf(rest)); break;
                case "mouse": ScriptedInput.MoveMouse(new Vector2(F(a[0]), F(a[1]))); break;
                case "aim": Aim(rest); break;
                case "mousepos": ScriptedInput.SetMousePosition(new Vector2(F(a[0]), F(a[1]))); break;
                case "mousebutton": ScriptedInput.MouseButton(int.Parse(a[0], CultureInfo.InvariantCulture), a[1] == "down"); break;
                case "mouseclick": ScriptedInput.Click(int.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "scroll": ScriptedInput.Scroll(F(rest)); break;
                case "click":
                    if (!UiProbe.Click(rest)) Debug.LogWarning("[Input] no button labelled '" + rest + "'");
                    break;
                case "type":
                    if (!UiProbe.Type(rest)) Debug.LogWarning("[Input] no focused input field");
                    break;
                case "print": Console.Out.WriteLine(Program.ScreenText()); break;
                case "quit": Application.Quit(a.Length > 0 ? int.Parse(a[0], CultureInfo.InvariantCulture) : 0); break;
                default: Debug.LogWarning("[Input] unknown command: " + line); break;
            }
        }
    }

    /// <summary>True while an until's text is not on screen and its limit in real seconds has not passed.</summary>
    private bool Waiting()
    {
        if (_untilText == null) return false;
        if (!Program.ScreenText().Contains(_untilText, StringComparison.Ordinal))
        {
            if (DateTime.UtcNow < _untilDeadline) return true;
            Debug.LogWarning("[Input] '" + _untilText + "' is not on screen after the limit");
        }
        _untilText = null;
        return false;
    }

    /// <summary>Turns the player's view onto the nearest object whose name starts with NAME and which the eye sees unblocked;
    /// an object named exactly NAME comes first (a "Head" before a "HeadFlash").</summary>
    private static void Aim(string name)
    {
        var rig = HeadPoper.Core.GameContext.Current != null ? HeadPoper.Core.GameContext.Current.Player : null;
        if (rig == null) { Debug.LogWarning("[Input] no player to aim"); return; }
        Vector3 eye = rig.Camera.transform.position;
        Transform best = null;
        float bestDistance = float.MaxValue;
        bool bestExact = false;
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            Vector3 to = t.position - eye;
            bool exact = t.name == name;
            if (!t.name.StartsWith(name, StringComparison.Ordinal) || bestExact && !exact || exact == bestExact && to.magnitude >= bestDistance) continue;
            // In view when nothing stands between the eye and the object but the object itself.
            if (!Physics.Raycast(eye, to, out var hit, to.magnitude) || hit.transform.IsChildOf(t)) { best = t; bestDistance = to.magnitude; bestExact = exact; }
        }
        if (best == null) { Debug.LogWarning("[Input] nothing named '" + name + "' in view"); return; }
        Vector3 d = best.position - eye;
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        float degreesPerCount = HeadPoper.Core.GameSettings.DegreesPerCountScaled * rig.Look.SensitivityMultiplier;
        Debug.Log("[Input] aim at " + best.name + " " + best.position + ", " + bestDistance.ToString("0.0", CultureInfo.InvariantCulture) + " m");
        // Mouse right turns right (yaw up), mouse up looks up (pitch down).
        ScriptedInput.MoveMouse(new Vector2(Mathf.DeltaAngle(rig.Look.Yaw, yaw), rig.Look.Pitch - pitch) / degreesPerCount);
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Key KeyOf(string name) => (Key)Enum.Parse(typeof(Key), name, true);
}
