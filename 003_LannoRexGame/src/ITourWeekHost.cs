/*
 * Declares host services: settings, cloud, applying settings generally or for a round, starting a
 * round, and main-thread dispatch.
 */
using System;
using LannoRex.Core;

namespace LannoRex.Game
{
    public interface ITourWeekHost
    {
        LannoRexSettings Settings { get; }
        CloudService Cloud { get; }
        void ApplySettings(LannoRexSettings settings);
        void ApplyForRound(LannoRexSettings settings);
        void StartRound(CourseSpec course, TeeSet tees, RoundTie tie, string courseSceneName);
        void RunOnMainThread(Action action);
    }
}
