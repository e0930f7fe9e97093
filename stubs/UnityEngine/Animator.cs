// Stand-in for the Unity engine: Animator with a humanoid bone map and current state names, HumanBodyBones.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftEye = 21, RightEye, LastBone = 55
    }

    public struct AnimatorStateInfo
    {
        internal string name;
        public bool IsName(string name) => this.name == name;
    }

    public class Animator : Behaviour
    {
        [SerializeField] Transform[] m_HumanBones;
        readonly Dictionary<int, string> states = new Dictionary<int, string>();
        public bool isHuman => m_HumanBones != null;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => isHuman ? m_HumanBones[(int)humanBoneId] : null;
        // Host and tests only (Unity takes the map from the avatar): maps a humanoid bone, which makes the animator humanoid.
        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone)
        {
            if (m_HumanBones == null) m_HumanBones = new Transform[(int)HumanBodyBones.LastBone];
            m_HumanBones[(int)humanBoneId] = bone;
        }
        // Makes stateName the layer's current state.
        public void Play(string stateName, int layer) => states[layer] = stateName;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { name = states.TryGetValue(layerIndex, out string s) ? s : null };
    }
}
