// Part of the stand-in for the Unity engine: animation. Animators, avatars and clips hold their data; playable graphs
// keep their connections and their clips' times (advanced by the player loop when playing on game time); no pose is applied.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Graphs register in a static list on Play so that AdvanceAll can step their node times, and
    /// Evaluate steps them by hand; node times are all a graph keeps, and no pose ever reaches the
    /// transforms, unlike Unity.
    /// </summary>
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw, LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal, LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal, RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal, RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public struct HumanBone
    {
        public string boneName, humanName;
    }

    public struct HumanDescription
    {
        public SkeletonBone[] skeleton;
        public HumanBone[] human;
    }

    public sealed class Avatar : Object
    {
        public bool isHuman { get; set; }
        public HumanDescription humanDescription { get; set; } = new HumanDescription { skeleton = new SkeletonBone[0], human = new HumanBone[0] };

        // Which transform stands for each body bone, when the avatar was built from a rig.
        internal readonly Dictionary<HumanBodyBones, string> boneNames = new Dictionary<HumanBodyBones, string>();
    }

    public class RuntimeAnimatorController : Object { }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public bool isLooping { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;

        // The transform below the animator named for the bone in the avatar's description.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string boneName = null;
            foreach (HumanBone bone in avatar.humanDescription.human ?? new HumanBone[0])
                if (bone.humanName == humanBoneId.ToString()) boneName = bone.boneName;
            if (boneName == null) return null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == boneName) return t;
            return null;
        }
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public sealed class HumanPoseHandler : IDisposable
    {
        HumanPose _pose = new HumanPose { bodyRotation = Quaternion.identity, muscles = new float[95] };

        /// <summary>
        /// The avatar and root are ignored here, so GetHumanPose gives back only the last pose
        /// passed to SetHumanPose (all muscles zero at first), whereas Unity reads and writes the
        /// rig's transforms.
        /// </summary>
        public HumanPoseHandler(Avatar avatar, Transform root) { }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            humanPose = _pose;
            humanPose.muscles = (float[])_pose.muscles.Clone();
        }

        public void SetHumanPose(ref HumanPose humanPose) => _pose = humanPose;

        public void Dispose() { }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public interface IPlayable
    {
        PlayableNode Node { get; }
    }

    /// <summary>A playable's state: its time, its inputs and their weights.</summary>
    public sealed class PlayableNode
    {
        internal double time;
        internal bool destroyed;
        internal AnimationClip clip;
        internal readonly Dictionary<int, PlayableNode> inputs = new Dictionary<int, PlayableNode>();
        internal readonly Dictionary<int, float> weights = new Dictionary<int, float>();
    }

    public struct PlayableGraph
    {
        sealed class State
        {
            internal string name;
            internal bool playing, destroyed;
            internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
            internal readonly List<PlayableNode> nodes = new List<PlayableNode>();
        }

        static readonly List<State> s_playing = new List<State>();
        readonly State _state;

        PlayableGraph(State state) { _state = state; }

        public static PlayableGraph Create(string name) => new PlayableGraph(new State { name = name });

        public bool IsValid() => _state != null && !_state.destroyed;

        public void Play()
        {
            _state.playing = true;
            if (!s_playing.Contains(_state)) s_playing.Add(_state);
        }

        public void Destroy()
        {
            if (_state == null) return;
            _state.destroyed = true;
            s_playing.Remove(_state);
            foreach (PlayableNode node in _state.nodes) node.destroyed = true;
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value) => _state.mode = value;

        /// <summary>
        /// Only node times move here, whereas Unity's Evaluate also writes the resulting pose to
        /// the animators of the graph's outputs.
        /// </summary>
        public void Evaluate(float deltaTime = 0f)
        {
            foreach (PlayableNode node in _state.nodes) node.time += deltaTime;
        }

        internal PlayableNode Add(AnimationClip clip)
        {
            var node = new PlayableNode { clip = clip };
            _state.nodes.Add(node);
            return node;
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            destination.Node.inputs[destinationInputPort] = source.Node;
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable => input.Node.inputs.Remove(inputPort);

        // Graphs playing on game time move on with the frame.
        internal static void AdvanceAll(float deltaTime, float unscaledDeltaTime)
        {
            foreach (State state in s_playing.ToArray())
            {
                if (state.mode == DirectorUpdateMode.Manual) continue;
                // A DSPClock graph is stepped by scaled game time here, whereas Unity follows the
                // audio clock.
                float dt = state.mode == DirectorUpdateMode.UnscaledGameTime ? unscaledDeltaTime : deltaTime;
                foreach (PlayableNode node in state.nodes) node.time += dt;
            }
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        readonly PlayableNode _node;
        AnimationClipPlayable(PlayableNode node) { _node = node; }
        public PlayableNode Node => _node;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable(graph.Add(clip));

        public bool IsValid() => _node != null && !_node.destroyed;
        public void Destroy() { if (_node != null) _node.destroyed = true; }
        public double GetTime() => _node.time;
        public void SetTime(double value) => _node.time = value;
        public void SetApplyFootIK(bool value) { }
        /// <summary>
        /// Speed is ignored, so a clip's time always moves at rate one, whereas in Unity the speed
        /// scales how fast it advances.
        /// </summary>
        public void SetSpeed(double value) { }
        public AnimationClip GetAnimationClip() => _node.clip;
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        readonly PlayableNode _node;
        AnimationMixerPlayable(PlayableNode node) { _node = node; }
        public PlayableNode Node => _node;

        /// <summary>
        /// inputCount is ignored here, whereas Unity creates that many input ports.
        /// </summary>
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable(graph.Add(null));

        public bool IsValid() => _node != null && !_node.destroyed;
        public void Destroy() { if (_node != null) _node.destroyed = true; }

        public bool ConnectInput<V>(int inputIndex, V sourcePlayable, int sourceOutputIndex) where V : struct, IPlayable
        {
            _node.inputs[inputIndex] = sourcePlayable.Node;
            return true;
        }

        public void DisconnectInput(int inputPort) => _node.inputs.Remove(inputPort);
        public void SetInputWeight(int inputIndex, float weight) => _node.weights[inputIndex] = weight;
    }

    public struct AnimationPlayableOutput
    {
        PlayableNode _source;
        Animator _target;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { _target = target };

        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable => _source = value.Node;
        public void SetTarget(Animator value) => _target = value;
    }
}
