using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace LannoRex.Game
{
    /// Plays one clip on a private Playables graph that an Animator writes into, outside its state machine.
    /// Sample(clip, t) leaves the pose at that instant.
    public sealed class ClipSampler : System.IDisposable
    {
        public ClipSampler(Animator animator)
        {
            // Culling off-screen would stop the Animator writing bones, so sampling would return
            // stale poses.
            if (animator != null) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            _graph = PlayableGraph.Create("GolferClipSampler");
            // Manual mode makes the graph advance only when Evaluate is called, never on its own
            // each frame.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            _output = AnimationPlayableOutput.Create(_graph, "Pose", animator);
            _graph.Play();
        }

        /// Move the bones to clip at time (seconds).
        public void Sample(AnimationClip clip, float time)
        {
            // The playable is reused while the clip is the same; a different clip replaces it and
            // destroys the old one.
            if (clip != _clip)
            {
                if (_playable.IsValid()) _playable.Destroy();
                _playable = AnimationClipPlayable.Create(_graph, clip);
                // Foot IK off leaves the clip's own pose, with no feet pulled toward targets.
                _playable.SetApplyFootIK(false);
                _output.SetSourcePlayable(_playable);
                _clip = clip;
            }

            _playable.SetTime(time);
            // Evaluating with zero delta applies the time set above without moving it on.
            _graph.Evaluate(0f);
        }

        public void Dispose() { if (_graph.IsValid()) _graph.Destroy(); }

        private PlayableGraph _graph;
        private AnimationPlayableOutput _output;
        private AnimationClipPlayable _playable;
        private AnimationClip _clip;
    }
}
