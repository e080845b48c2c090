// Stand-in for the Unity engine's Animator (UnityEngine.AnimationModule): no clips are played;
// each layer holds the state, time, transition, weight and clip infos that the host sets, and
// CrossFadeInFixedTime switches a layer's state.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }

        public AnimatorClipInfo(AnimationClip clip, float weight)
        {
            this.clip = clip;
            this.weight = weight;
        }
    }

    public class Animator : Behaviour
    {
        private sealed class Layer
        {
            public AnimatorStateInfo Current;
            public AnimatorStateInfo Next;
            public bool InTransition;
            public float Weight = 1f;
            public List<AnimatorClipInfo> CurrentClips = new List<AnimatorClipInfo>();
            public List<AnimatorClipInfo> NextClips = new List<AnimatorClipInfo>();
        }

        private readonly List<Layer> layers = new List<Layer> { new Layer() };
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();

        // CRC-32 of the name, as a signed value.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }

            return unchecked((int)~crc);
        }

        public int layerCount
        {
            get => layers.Count;
            // Stand-in only: the controller's layer count.
            set
            {
                while (layers.Count < value) layers.Add(new Layer { Weight = 0f });
                if (layers.Count > value) layers.RemoveRange(value, layers.Count - value);
            }
        }

        public bool GetBool(int id) => bools.TryGetValue(id, out bool value) && value;
        // Stand-in only: the controller's parameter as the host sets it.
        public void SetBool(int id, bool value) => bools[id] = value;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => layers[layer].Current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => layers[layer].InTransition ? layers[layer].Next : default;
        public bool IsInTransition(int layer) => layers[layer].InTransition;
        public float GetLayerWeight(int layer) => layers[layer].Weight;
        public void SetLayerWeight(int layer, float weight) => layers[layer].Weight = weight;

        public int GetCurrentAnimatorClipInfoCount(int layer) => layers[layer].CurrentClips.Count;

        public void GetCurrentAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            clips.AddRange(layers[layer].CurrentClips);
        }

        public void GetNextAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            if (layers[layer].InTransition) clips.AddRange(layers[layer].NextClips);
        }

        // The blend itself is not played: the layer switches to the new state at its start.
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
        {
            SetState(layer, stateHashName, 0f);
            layers[layer].InTransition = false;
        }

        // Stand-in only: what the playing controller would report for a layer.
        public void SetState(int layer, int shortNameHash, float normalizedTime, params AnimatorClipInfo[] clips)
        {
            Layer target = layers[layer];
            target.Current = new AnimatorStateInfo { shortNameHash = shortNameHash, normalizedTime = normalizedTime };
            target.CurrentClips = new List<AnimatorClipInfo>(clips);
        }

        public void SetState(int layer, string stateName, float normalizedTime, params AnimatorClipInfo[] clips) =>
            SetState(layer, StringToHash(stateName), normalizedTime, clips);

        // Stand-in only: starts a blend into another state.
        public void SetTransition(int layer, int nextShortNameHash, params AnimatorClipInfo[] clips)
        {
            Layer target = layers[layer];
            target.Next = new AnimatorStateInfo { shortNameHash = nextShortNameHash };
            target.NextClips = new List<AnimatorClipInfo>(clips);
            target.InTransition = true;
        }
    }
}
