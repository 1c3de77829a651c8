/*
 * Holds the build data of a husk on its Bot: the variant, navmesh agent, rig and both arm
 * transforms. Initialize sets all of them together. It reads rig.localRotation into RigRest, so
 * rig must be non-null.
 */
using HeadPoper.Targets;
using UnityEngine;
using UnityEngine.AI;

namespace HeadPoper.Targets.Husks
{
    // Husk identity on a Bot: the variant it was built from and handles into the rig
    // and arm children.
    [RequireComponent(typeof(Bot))]
    public sealed class Husk : MonoBehaviour
    {
        public Bot Bot { get; private set; }

        public HuskVariant Variant { get; private set; }
        public NavMeshAgent Agent { get; private set; }
        public Transform Rig { get; private set; }
        public Transform LeftArm { get; private set; }
        public Transform RightArm { get; private set; }
        public Quaternion RigRest { get; private set; }

        internal void Initialize(Bot bot, HuskVariant variant, NavMeshAgent agent, Transform rig,
                                 Transform leftArm, Transform rightArm)
        {
            Bot = bot;
            Variant = variant;
            Agent = agent;
            Rig = rig;
            LeftArm = leftArm;
            RightArm = rightArm;
            // This captures the rig's pose at setup, which later code can restore after turning
            // the rig.
            RigRest = rig.localRotation;
        }
    }
}
