/*
 * Poses the first-person view model on the player's own arm rig: the root takes the rig's
 * rotation, the upper arms' midpoint is moved onto the player's, and the arms are aimed along the
 * player's arm bones.
 */
using System.Linq;
using UnityEngine;

namespace AdventSuit
{
    public class AdventViewModelPose : MonoBehaviour
    {
        private Transform leftUpper, rightUpper, metarig;
        private SkinnedMeshRenderer arms;

        public void Initialize()
        {
            if (leftUpper) return;
            Animator animator = GetComponentInChildren<Animator>(true);
            leftUpper = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            rightUpper = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
        }

        public void Bind(SkinnedMeshRenderer arms, Transform metarig)
        {
            this.arms = arms;
            this.metarig = metarig;
        }

        /// <summary>
        /// Returns false, leaving the pose to ModelReplacementAPI, until both the player's arm
        /// renderer and its rig are bound and alive.
        /// </summary>
        public bool Step()
        {
            if (!arms || !metarig) return false;
            transform.rotation = metarig.rotation;
            Transform[] bones = arms.bones;
            Vector3 player = bones.First(t => t.name == "arm.L_upper").position +
                             bones.First(t => t.name == "arm.R_upper").position;
            // Both sums are twice the midpoints, so half their difference moves one onto the other.
            transform.position += (player - leftUpper.position - rightUpper.position) * 0.5f;
            (GetComponent<AdventHandAlignment>() is AdventHandAlignment hand && hand ? hand : gameObject.AddComponent<AdventHandAlignment>()).Align(arms);
            return true;
        }
    }
}
