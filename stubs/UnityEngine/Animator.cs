// Stand-in for the Unity engine's Animator (see README.md): humanoid bones come from a stand-in-only map (SetBone);
// parameters and the played state are kept; nothing animates.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21,
        RightEye = 22, Jaw = 23, LeftThumbProximal = 24, LeftThumbIntermediate = 25, LeftThumbDistal = 26,
        LeftIndexProximal = 27, LeftIndexIntermediate = 28, LeftIndexDistal = 29, LeftMiddleProximal = 30,
        LeftMiddleIntermediate = 31, LeftMiddleDistal = 32, LeftRingProximal = 33, LeftRingIntermediate = 34,
        LeftRingDistal = 35, LeftLittleProximal = 36, LeftLittleIntermediate = 37, LeftLittleDistal = 38,
        RightThumbProximal = 39, RightThumbIntermediate = 40, RightThumbDistal = 41, RightIndexProximal = 42,
        RightIndexIntermediate = 43, RightIndexDistal = 44, RightMiddleProximal = 45, RightMiddleIntermediate = 46,
        RightMiddleDistal = 47, RightRingProximal = 48, RightRingIntermediate = 49, RightRingDistal = 50,
        RightLittleProximal = 51, RightLittleIntermediate = 52, RightLittleDistal = 53, UpperChest = 54, LastBone = 55,
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        internal Dictionary<HumanBodyBones, Transform> m_bones = new();
        internal Dictionary<int, float> m_floats = new();
        internal Dictionary<int, int> m_ints = new();
        internal Dictionary<int, bool> m_bools = new();
        internal float m_speed = 1f;
        internal AnimatorCullingMode m_cullingMode = AnimatorCullingMode.AlwaysAnimate;
        internal AnimatorUpdateMode m_updateMode = AnimatorUpdateMode.Normal;
        internal bool m_applyRootMotion;
        internal RuntimeAnimatorController m_controller;
        internal string m_state;

        // Stand-in only: maps a humanoid bone to a transform (the rig's avatar would); null removes it.
        public void SetBone(HumanBodyBones bone, Transform t)
        {
            if (bone < 0 || bone >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException("Invalid human bone " + bone);
            if (t == null) m_bones.Remove(bone);
            else m_bones[bone] = t;
        }

        public bool isHuman => m_bones.Count > 0;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone)
                throw new IndexOutOfRangeException("humanBoneId must be between 0 and " + HumanBodyBones.LastBone);
            return m_bones.TryGetValue(humanBoneId, out Transform t) && t ? t : null;
        }

        public float speed { get => m_speed; set => m_speed = value; }
        public AnimatorCullingMode cullingMode { get => m_cullingMode; set => m_cullingMode = value; }
        public AnimatorUpdateMode updateMode { get => m_updateMode; set => m_updateMode = value; }
        public bool applyRootMotion { get => m_applyRootMotion; set => m_applyRootMotion = value; }
        public RuntimeAnimatorController runtimeAnimatorController { get => m_controller; set => m_controller = value; }

        public static int StringToHash(string name) => unchecked((int)Png.Crc32(System.Text.Encoding.UTF8.GetBytes(name ?? "")));

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => m_floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float v) ? v : 0f;

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => m_ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_ints.TryGetValue(id, out int v) ? v : 0;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => m_bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool v) && v;

        public void SetTrigger(string name) => SetBool(name, true);
        public void SetTrigger(int id) => SetBool(id, true);
        public void ResetTrigger(string name) => SetBool(name, false);
        public void ResetTrigger(int id) => SetBool(id, false);

        public void Play(string stateName) => m_state = stateName;
        public void Play(string stateName, int layer) => m_state = stateName;
        public void Play(string stateName, int layer, float normalizedTime) => m_state = stateName;
        public void CrossFade(string stateName, float normalizedTransitionDuration) => m_state = stateName;

        public void Update(float deltaTime) { }
        public void Rebind() { }
    }
}
