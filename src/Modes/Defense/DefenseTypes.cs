/*
 * Declares the defense-mode enemy kinds and phases. It also declares IDefenseModels, which builds
 * tower, base, helmet and pad objects under a parent and returns sounds by id.
 */
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Modes.Defense
{
    public static class DefenseArtProvider
    {
        /// <summary>
        /// This is a static field, so it is null until something assigns it, and every reader
        /// shares the same instance.
        /// </summary>
        public static IDefenseModels Models;
    }

    public enum DefenseKind { Walker, Runner, Capped, Brute, Raider, Boss }

    public enum DefensePhase { Waiting, Build, Combat, GameOver }

    public interface IDefenseModels
    {
        GameObject BuildTower(string towerId, int level, Transform parent, MaterialLibrary materials);
        GameObject BuildBase(Transform parent, MaterialLibrary materials);
        GameObject BuildHelmet(float headDiameter, int tier, Transform parent, MaterialLibrary materials);
        GameObject BuildPad(float radius, Transform parent, MaterialLibrary materials);
        AudioClip Sound(string id);
    }
}
