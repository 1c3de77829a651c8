/*
 * Names the four boss body models with fixed integer values.
 */
using UnityEngine;
using HeadPoper.Audio;

namespace HeadPoper.Bosses
{
    public enum BossModelKind
    {
        Bloater = 0,
        Hurler = 1,
        Shrieker = 2,
        Warden = 3,
    }
}
