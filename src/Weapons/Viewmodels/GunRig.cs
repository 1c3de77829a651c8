using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Weapons.Viewmodels
{
    /// <summary>
    /// A generated gun model: the assembled Root plus the named parts the presenter
    /// animates, each with its rest pose.
    /// </summary>
    public sealed class GunRig
    {
        public string Id;
        public GameObject Root;
        public ViewmodelProfile Profile;
        public Transform Muzzle;

        public Transform Mag;
        public Vector3 MagRestPosition;
        /// <summary>
        /// Rest rotations default to identity because a default Quaternion is all zeros and is not
        /// a valid rotation. Rest positions default to the parent's origin.
        /// </summary>
        public Quaternion MagRestRotation = Quaternion.identity;

        /// <summary>Slide, pump or bolt part.</summary>
        public Transform Action;
        public Vector3 ActionRestPosition;
        public Quaternion ActionRestRotation = Quaternion.identity;

        /// <summary>Revolver cylinder.</summary>
        public Transform Cylinder;
        public Quaternion CylinderRestRotation = Quaternion.identity;

        /// <summary>Left-hand mesh with its rest and reload poses.</summary>
        public Transform LeftHand;
        public Vector3 LeftHandRestPosition;
        public Quaternion LeftHandRestRotation = Quaternion.identity;
        public Vector3 LeftHandReloadPosition;
        public Quaternion LeftHandReloadRotation = Quaternion.identity;

        /// <summary>In-hand item the left hand carries.</summary>
        public Transform HandItem;
        public Vector3 HandItemTarget;
        public Quaternion HandItemRotation = Quaternion.identity;

        /// <summary>Optic eyepiece; null for irons.</summary>
        public Transform Eyepiece;

        /// <summary>Offset of the magazine from the left hand while it is carried.</summary>
        public Vector3 MagInHandOffset = new Vector3(0f, 0.06f, 0f);

        /// <summary>Materials owned by this rig.</summary>
        public readonly List<Material> OwnedMaterials = new List<Material>(1);
    }
}
