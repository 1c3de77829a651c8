using HeadPoper.Net;

namespace HeadPoper.UI
{
    /// <summary>
    /// Tooltip texts that several screens share: what each setting does, what each weapon stat
    /// measures, and how a multiplayer peer is connected. Null means there is nothing to add.
    /// </summary>
    public static class UiTips
    {
        /// <summary>What the settings row with this label does, keyed by the label as shown.</summary>
        public static string Setting(string label)
        {
            // Labels are matched exactly, including case, spaces and slashes, so a row whose shown
            // label is renamed silently gets no tip and this returns null. A label that appears on
            // two screens gets the same text on both.
            switch (label)
            {
                // Gameplay
                case "Sensitivity": return "How far the view turns per mouse count: 0.022 degrees times this value, the same scale as most shooters, so a value carries over from them.";
                case "Mouse DPI": return "Your mouse's counts per inch. It changes nothing in game; it only turns the sensitivity into the cm/360 readout, the hand travel for one full turn.";
                case "Field of view": return "Vertical field of view in degrees. Wider shows more around you but makes targets smaller.";
                case "Stats panel": return "Shows live headshot percentage, accuracy, kills per minute and time to kill during a run.";
                case "Sprint": return "Left Shift runs faster. Hold it, or tap it to toggle, as set under Gameplay.";
                case "Player name": return "The name other players see in multiplayer lobbies, the scoreboard and the kill feed.";
                case "Size": return "Length of the crosshair arms.";
                case "Thickness": return "Width of the crosshair arms and the dot.";
                case "Gap": return "Empty space between the centre and the arms.";
                case "Outline": return "Dark border around the crosshair, so it reads on bright backgrounds. 0 turns it off.";
                case "Dynamic gap": return "The arms open up with the weapon's current spread, so the crosshair shows where shots can land.";
                // Video
                case "Monitor": return "Moves the game window to another connected display.";
                case "Window mode": return "Borderless or fullscreen covers the screen, exclusive takes the display over, windowed runs in a movable window.";
                case "Show FPS": return "Shows a smoothed frames-per-second counter in menus and in game.";
                case "FPS position": return "The corner or edge of the screen the FPS counter sits at.";
                case "FPS detail": return "Adds the frame time in milliseconds and the 1% low to the FPS counter.";
                case "Graphics quality": return "Low, Medium or High shadows, ambient occlusion and anti-aliasing. Lower quality gives more frames.";
                case "VSync": return "Waits for the display's refresh before showing a frame. Removes tearing but adds input latency.";
                case "Frame cap": return "Upper limit on frames per second. Max runs uncapped. Ignored while VSync is on.";
                // Audio
                case "Master": return "Overall volume of the game.";
                case "Effects": return "Volume of gunshots, hits and enemies.";
                case "Interface": return "Volume of menu and HUD sounds.";
                // Controls
                case "Move": return "Walk forward, left, back and right.";
                case "Jump": return "Jump.";
                case "Fire": return "Fire the held weapon.";
                case "Aim / scope": return "Aim down sights, or look through the scope on scoped weapons.";
                case "Reload": return "Reload the held weapon from its reserve.";
                case "Pick up": return "Take the weapon or ammo you are looking at.";
                case "Primary / secondary": return "Switch straight to the primary (pickup) or secondary (handgun) slot.";
                case "Swap weapon": return "Switch to the other weapon slot.";
                case "Restart run": return "Starts the current run over at once.";
                case "Pause / back": return "Pauses a run, or goes back one screen in the menus.";
                case "Debug: weapon pickup": return "Debug key: drops a weapon pickup in front of you.";
                case "Debug: ammo crate": return "Debug key: drops an ammo pickup in front of you.";
                // About
                case "Installed version": return "The version of the game you are running.";
                case "Updates": return "New versions are checked for at the main menu. Updates are checksum-verified and never touch your profile or settings.";
                case "Reset progress": return "Starts your profile over: level, XP, unlocked guns, stars, stats and achievements. Settings are kept.";
                default: return null;
            }
        }

        /// <summary>What a weapon stat bar measures, headed by its name and the value shown.</summary>
        public static string WeaponStat(int stat, string value)
        {
            // Every case assigns both head and body before breaking, and default returns early.
            // That keeps them definitely assigned by the time they are joined below.
            string head;
            string body;
            // The numbers 0 to 5 are the stat bar positions, in the order of the cases below. Any
            // other number returns null, so a new stat needs its own case here.
            switch (stat)
            {
                case 0:
                    head = "HEAD DAMAGE";
                    // ONE-TAP and "x N" describe the value as the stat bar shows it, so this text
                    // has to change whenever that display changes.
                    body = "Damage of a hit to the head. ONE-TAP kills with any headshot; x N is the number of pellets per shot.";
                    break;
                case 1:
                    head = "BODY DAMAGE";
                    body = "Damage of a hit to the body, per pellet for guns that fire several.";
                    break;
                case 2:
                    head = "FIRE RATE";
                    body = "Rounds per minute when firing as fast as the gun cycles. A burst counts each of its rounds.";
                    break;
                case 3:
                    head = "MAGAZINE";
                    body = "Rounds fired before a reload is needed.";
                    break;
                case 4:
                    head = "MOBILITY";
                    body = "Movement speed while holding this gun, as a share of the normal speed.";
                    break;
                case 5:
                    head = "ACCURACY";
                    body = "How tightly shots group, from spread and bloom. Guns that can aim show hip fire / aimed.";
                    break;
                default:
                    return null;
            }
            // A null or empty value gives the heading alone. Otherwise the value follows after two
            // spaces, so stat 2 with "600" gives "FIRE RATE  600", then a line break, then the
            // body.
            return string.IsNullOrEmpty(value) ? head + "\n" + body : head + "  " + value + "\n" + body;
        }

        /// <summary>How a peer is connected, for the path column of the lobby and scoreboard.</summary>
        public static string Path(NetLinkPath path)
        {
            // Only these four paths have text. Any other value of NetLinkPath, including one added
            // later, falls to default and shows no tip until a case is added here.
            switch (path)
            {
                case NetLinkPath.Lan: return "LAN: connected over the local network.";
                case NetLinkPath.Direct: return "DIRECT: a peer-to-peer link with the host, the shortest path online.";
                case NetLinkPath.Turn: return "TURN: peer-to-peer through a TURN server, used when a direct link cannot be opened.";
                case NetLinkPath.Relay: return "RELAY: traffic goes through the game's relay server. Play is fine; latency can be a little higher.";
                // The host row, and a path not known yet, have nothing to explain.
                default: return null;
            }
        }
    }
}
