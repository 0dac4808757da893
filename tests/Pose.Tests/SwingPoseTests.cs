/*
 * Runs SentisPoseModel's load-time registrations through reflection and checks that pose models
 * count as installed. A body tracker given a face-on clip with no model then refuses to start and
 * reports NoModel. After the tracker is disposed, the clip is marked tracked and has no numbers.
 */
using System.Reflection;
using LannoRex.Core;
using LannoRex.Game;
using UnityEngine;
using Xunit;

namespace LannoRex.SwingPose.Tests
{
    public sealed class SwingPoseTests
    {
        [Fact]
        public void AClipEndsTrackedAsNoModelWhenNoWeightsShip()
        {
            // The host runs the part's load-time registrations, as Unity would on loading it.
            foreach (MethodInfo method in typeof(SentisPoseModel).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) method.Invoke(null, null);
            Assert.True(SwingPoseModels.Installed);

            var clip = new SwingClip("swing", 0, false, SwingLink.Manual, new[] { new SwingClipView(SwingAngle.FaceOn, null, 0) });
            using (var tracker = new SwingBodyTracker())
            {
                Assert.False(tracker.Start(clip));
                Assert.True(tracker.NoModel);
            }
            // These checks come after the using block, so they see the clip as it stands once the
            // tracker is disposed.
            Assert.True(clip.Tracked);
            Assert.Null(clip.Numbers);
        }
    }
}
