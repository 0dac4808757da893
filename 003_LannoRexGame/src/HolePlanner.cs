using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LannoRex.Game
{
    /// <summary>
    /// All of a hole's planning in one blocking function. <see cref="Repaint"/>
    /// repaints an existing plan for other green edges. A hole can also be planned
    /// off the main thread through <see cref="PlanInBackground"/>.
    /// </summary>
    public static class HolePlanner
    {
        /// <summary>The fan-out a quiet plan uses: half the processors, at least one.</summary>
        public static readonly int QuietParallelism = Math.Max(1, Environment.ProcessorCount / 2);

        /// <summary>The default: however many processors there are.</summary>
        static readonly ParallelOptions s_allOfIt = new ParallelOptions();

        /// <summary>
        /// The fan-out in force on the thread that is planning. <c>0</c> means
        /// the default.
        /// </summary>
        [ThreadStatic] static int t_parallelism;

        /// <summary>
        /// Read by the planning steps to size their parallel loops; a worker thread sees the quiet
        /// limit only while PlanInBackground's task body runs on it.
        /// </summary>
        internal static ParallelOptions Options
        {
            get
            {
                // Zero or below falls back to the shared default options, so threads that never
                // set the field fan out over every processor.
                if (t_parallelism <= 0)
                {
                    return s_allOfIt;
                }

                // A fresh instance each read, so one thread's limit never leaks into the shared
                // default.
                return new ParallelOptions { MaxDegreeOfParallelism = t_parallelism };
            }
        }

        public static HolePlan Plan(CourseSpec course, int index, HolePlanKit kit)
        {
            return Plan(HolePlanStamp.Of(course, index), kit, CancellationToken.None);
        }

        public static HolePlan Plan(IHoleLayout layout, HolePlanKit kit)
        {
            return Plan(layout, kit, CancellationToken.None, new HolePlanTimer());
        }

        /// <summary>
        /// A hole planned on a worker thread.
        /// <para><paramref name="quiet"/> limits the fan-out to
        /// <see cref="QuietParallelism"/>.</para>
        /// </summary>
        public static Task<HolePlan> PlanInBackground(HolePlanStamp stamp, HolePlanKit kit,
            bool quiet, CancellationToken cancel)
        {
            if (stamp == null)
            {
                throw new ArgumentNullException(nameof(stamp));
            }

            // Passing the token to Task.Run lets a plan cancelled before it starts end as Canceled
            // without running at all.
            var task = Task.Run(() =>
            {
                // The field is per thread, and pool threads are reused, so it is set on entry and
                // reset in the finally; otherwise a later task on the same thread would inherit
                // this plan's limit.
                t_parallelism = quiet ? QuietParallelism : 0;
                try
                {
                    return Plan(stamp, kit, cancel);
                }
                finally
                {
                    t_parallelism = 0;
                }
            }, cancel);
            // A plan may be abandoned: observe its exception so it is not reported
            // as unobserved.
            task.ContinueWith(Seen, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted |
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }

        static void Seen(Task<HolePlan> task)
        {
            // Reading Exception marks the fault as observed; the value itself is unused.
            _ = task.Exception;
        }

        /// <summary>The decor: trees, then what grows around them.</summary>
        public static void Dress(HolePlan plan, HolePlanKit kit, HolePlanTimer timer)
        {
            Dress(plan, kit, Dressing(plan, kit));
            timer?.Step("dressing", plan.Dressing.Trees != null ? plan.Dressing.Trees.Length : 0);
        }

        /// <summary>A decor already computed; whatever was planned around the previous one is cleared.</summary>
        public static void Dress(HolePlan plan, HolePlanKit kit, TerrainDressing.DressingPlan dressing)
        {
            // Shrubs, floor, event dressing, woods and buildings were all built against the old
            // trees, so they are dropped and must be replanned with PlanScenery.
            plan.Dressing = dressing;
            plan.Kit = kit;
            plan.Shrubs = null;
            plan.Floor = null;
            plan.Woods = null;
            plan.Buildings = null;
            plan.Event = null;
        }

        /// <summary>
        /// Paint a plan's terrain for different green edges.
        /// </summary>
        public static void Repaint(HolePlan plan, GreenEdges edges)
        {
            var layout = plan.Layout;
            var size = layout.TerrainSize;
            // Must match the relief arguments used when the plan was first painted, or a repaint
            // would shade slopes differently from the original.
            var relief = TerrainPainting.ReliefOf(plan.Heights, layout.TerrainHeight, size, 7f, 0.33f);
            // Only the alphamaps and edges change; surfaces and heights are reused as they stand.
            plan.Alphamaps = TerrainPainting.BuildAlphamaps(plan.Surfaces,
                1024, size, size, relief, edges);
            plan.GreenEdges = edges;
        }

        /// <summary>
        /// The decor: trees from the kit for this layout, and grass if the kit has it.
        /// </summary>
        public static TerrainDressing.DressingPlan Dressing(HolePlan plan, HolePlanKit kit)
        {
            return TerrainDressing.PlanDressing(plan.Layout, plan.Surfaces,
                kit != null ? kit.TreesFor(plan.Layout) : null, kit != null && kit.Grass);
        }

        /// <summary>
        /// Everything that follows the plan's own decor: ground, paths, reeds,
        /// event art, and, with a kit and a decor, shrubs, forest floor, event
        /// dressing, and for surveyed layouts woods and buildings.
        /// </summary>
        public static void PlanScenery(HolePlan plan, HolePlanKit kit, CancellationToken cancel, HolePlanTimer timer)
        {
            var layout = plan.Layout;
            cancel.ThrowIfCancellationRequested();
            // Everything after this samples plan.Ground, so it is built first; paths, reeds,
            // shrubs and floor all depend on it.
            plan.Ground = HolePlanGround.Of(plan.Heights, layout.TerrainSize, layout.TerrainHeight);
            timer?.Step("ground", -1);

            cancel.ThrowIfCancellationRequested();
            plan.Paved = HolePlanPaths.Plan(layout, plan.Ground, Vector3.zero);
            timer?.Step("paths", plan.Paved.Count);

            // The water's bed is ground, so the reeds are planted on the plan's ground too.
            cancel.ThrowIfCancellationRequested();
            plan.Reeds = WaterReeds.Bed(layout, plan.Surfaces, plan.Ground);
            if (plan.Reeds != null)
            {
                // Started only when there are reeds to draw.
                WaterReeds.PaintAhead();
            }
            timer?.Step("reeds", -1);

            // The event art is painted ahead while an event is on.
            var eventOn = EventOccasion.IsOn;
            if (eventOn)
            {
                EventDressingArt.PaintAhead();
            }

            // Without a kit or a decor there are no trees to plant around, so the kit-bound steps
            // are skipped; ground, paths and reeds are still planned.
            if (kit == null || plan.Dressing == null)
            {
                return;
            }

            cancel.ThrowIfCancellationRequested();
            plan.Shrubs = Shrubs(plan, kit, plan.Ground);
            // Shrubs is assumed to return a planting with Spots; unlike the floor, no null check
            // is made here.
            timer?.Step("shrubs", plan.Shrubs.Spots.Length);

            cancel.ThrowIfCancellationRequested();
            plan.Floor = Floor(plan, kit, plan.Ground);
            timer?.Step("forest floor", plan.Floor != null ? plan.Floor.Count : -1);

            if (eventOn)
            {
                cancel.ThrowIfCancellationRequested();
                plan.Event = EventDressing.Plan(layout, plan.Dressing.Trees, kit.TreesFor(layout));
                timer?.Step("event dressing", plan.Event.Ropes.Count);
            }

            var surveyed = layout as SurveyedHoleLayout;
            if (surveyed != null)
            {
                // The survey's woods are prepared once, against this kit's trees.
                cancel.ThrowIfCancellationRequested();
                plan.Woods = SurveyWoods.Prepare(surveyed, kit.TreesFor(layout));
                timer?.Step("woods", plan.Woods != null ? plan.Woods.Count : -1);

                // The survey's buildings are prepared once, with the kit's wall and roof kinds.
                cancel.ThrowIfCancellationRequested();
                plan.Buildings = SurveyBuildings.Prepare(surveyed.SurveyData, kit.WallKinds, kit.RoofKinds);
                timer?.Step("buildings", -1);
            }
        }

        /// <summary>
        /// The understory planted around a plan's decor trees on the given ground.
        /// </summary>
        public static Understory.Planting Shrubs(HolePlan plan, HolePlanKit kit, IHoleGround ground)
        {
            var trees = kit.TreesFor(plan.Layout);
            // A decor with no trees still plants an understory, against an empty tree list.
            return Understory.Plan(plan.Layout, plan.Dressing.Trees ?? new TreeInstance[0],
                trees.Crowns, kit.ShrubsFor(plan.Layout), ground, Vector3.zero);
        }

        /// <summary>
        /// The forest floor for a plan's own canopy and the given ground, or
        /// <c>null</c> when the kit has none.
        /// </summary>
        public static List<ForestFloor.Patch> Floor(HolePlan plan, HolePlanKit kit, IHoleGround ground)
        {
            if (!kit.HasForestFloor)
            {
                // A null floor means the kit has none; the timer then logs -1 instead of a count.
                return null;
            }
            var trees = kit.TreesFor(plan.Layout);
            return ForestFloor.Plan(plan.Layout, ForestFloor.TreesOf(plan.Dressing.Trees, ground.Size,
                trees.Crowns, trees.Floors), ground);
        }

        static HolePlan Plan(HolePlanStamp stamp, HolePlanKit kit, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            var timer = new HolePlanTimer();
            // Cancellation is checked before the layout is built, since building it may be costly.
            var layout = HoleLayouts.Create(stamp.Course, stamp.Index);
            timer.Step("layout", -1);
            var plan = Plan(layout, kit, cancel, timer);
            plan.Stamp = stamp;
            return plan;
        }

        static HolePlan Plan(IHoleLayout layout, HolePlanKit kit, CancellationToken cancel, HolePlanTimer timer)
        {
            var plan = new HolePlan { Layout = layout, Timer = timer };
            var size = layout.TerrainSize;

            cancel.ThrowIfCancellationRequested();
            // Surfaces at 1024 per side and heights at 1025; the extra height sample gives a
            // vertex on both edges of each of the 1024 cells.
            plan.Surfaces = layout.BuildSurfaces(1024);
            timer.Step("surfaces", -1);
            cancel.ThrowIfCancellationRequested();
            plan.Heights = layout.BuildHeights(1025);
            timer.Step("heights", -1);
            cancel.ThrowIfCancellationRequested();
            var relief = TerrainPainting.ReliefOf(plan.Heights, layout.TerrainHeight, size, 7f, 0.33f);
            timer.Step("relief", -1);
            // A fresh plan takes whatever edges the painter wants now; Repaint can switch them
            // later.
            plan.GreenEdges = TerrainPainting.EdgesWanted;
            plan.Alphamaps = TerrainPainting.BuildAlphamaps(plan.Surfaces,
                1024, size, size, relief, plan.GreenEdges);
            timer.Step("paint", -1);

            cancel.ThrowIfCancellationRequested();
            int pins;
            try
            {
                // The pin count only feeds the timer, so a failing pin sheet is logged as -1
                // without failing the plan; cancellation still propagates.
                pins = layout.Pins.Count;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                pins = -1;
            }
            timer.Step("pin sheet", pins);

            cancel.ThrowIfCancellationRequested();
            if (kit != null)
            {
                Dress(plan, kit, timer);
            }
            // Runs even without a kit, so ground, paths and reeds exist for every plan.
            PlanScenery(plan, kit, cancel, timer);

            plan.Milliseconds = timer.ElapsedMilliseconds;
            return plan;
        }
    }
}
