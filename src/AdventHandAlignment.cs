/*
 * Turns each of the model's upper and lower arms to point along the matching segment of the
 * player's arm skeleton, then restores the hand's world rotation.
 */
using System.Linq;
using UnityEngine;

namespace AdventSuit
{
    public class AdventHandAlignment : MonoBehaviour
    {
        private Arm[] arms;
        private SkinnedMeshRenderer source;

        public void Align(SkinnedMeshRenderer player)
        {
            if (!player) return;
            // Bones are looked up again only when the player renderer changes; with no humanoid
            // Animator, arms stays null and the next call retries.
            if (arms == null || source != player)
            {
                var animator = GetComponent<Animator>();
                if (!animator || !animator.isHuman) return;
                source = player;
                arms = new Arm[2];
                for (int side = 0; side < 2; side++)
                {
                    bool left = side == 0;
                    string suffix = left ? "L" : "R";
                    arms[side] = new Arm
                    {
                        Upper = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm),
                        Lower = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm),
                        Hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand),
                        PlayerUpper = player.bones.FirstOrDefault(
                            t => t.name == "arm." + suffix + "_upper"),
                        PlayerLower = player.bones.FirstOrDefault(
                            t => t.name == "arm." + suffix + "_lower"),
                        PlayerHand = player.bones.FirstOrDefault(
                            t => t.name == "hand." + suffix)
                    };
                }
            }
            foreach (Arm arm in arms)
            {
                if (!(arm.Upper && arm.Lower && arm.Hand &&
                      arm.PlayerUpper && arm.PlayerLower && arm.PlayerHand))
                    continue;
                // Saved because turning the upper and lower arm also turns the hand.
                Quaternion handRotation = arm.Hand.rotation;
                // Upper arm first: rotating it moves the lower arm and hand, so the second Aim
                // measures from their new positions. Only directions are matched, not bone
                // lengths.
                Aim(arm.Upper, arm.Lower,
                    arm.PlayerLower.position - arm.PlayerUpper.position);
                Aim(arm.Lower, arm.Hand,
                    arm.PlayerHand.position - arm.PlayerLower.position);
                arm.Hand.rotation = handRotation;
            }
        }

        private static void Aim(Transform joint, Transform end,
                                Vector3 direction)
        {
            Vector3 current = end.position - joint.position;
            // Skips segments shorter than 0.0001, where a from-to rotation has no defined
            // direction.
            if (current.sqrMagnitude <= 0.00000001f || direction.sqrMagnitude <= 0.00000001f)
                return;
            // Pre-multiplying applies the turn in world space, carrying the current segment onto
            // the target direction.
            joint.rotation = Quaternion.FromToRotation(current, direction) * joint.rotation;
        }

        private class Arm
        {
            public Transform Upper, Lower, Hand;
            public Transform PlayerUpper, PlayerLower, PlayerHand;
        }
    }
}
