/*
 * Serializable data holder for the title and flow layer: the arena id whose sky backs the menu,
 * the fade-out and fade-in durations in seconds, and the command-line flag name. It has no logic
 * and does no validation.
 */
using System;
using UnityEngine;

namespace HeadPoper.Core.Flow
{
    /// <summary>
    /// Inspector-tunable timings and options for the title/flow layer.
    /// </summary>
    [Serializable]
    public sealed class FlowSettings
    {
        [Tooltip("Arena whose sky backs the main menu (null/unknown = the registry default).")]
        public string menuArenaId;
        /// <summary>
        /// Durations are in seconds, so the default fade-out of 0.18 is shorter than the fade-in of
        /// 0.30.
        /// </summary>
        public float fadeOutSeconds = 0.18f;
        public float fadeInSeconds = 0.30f;
        [Tooltip("Command-line flag that skips the menu: -hp-start <mode>[@<arena>], e.g. -hp-start waves@rooftop.")]
        public string startArgument = "-hp-start";
    }
}
