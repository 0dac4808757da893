using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// Everything a hole is made of, worked out before anything is built.
    ///
    /// The planner computes one of these; the builder turns it into scene objects. A plan is
    /// plain data.
    /// </summary>
    public sealed class HolePlan
    {
        /// <summary>What the hole is, reduced to what a person sees of it.</summary>
        public IHoleLayout Layout;

        /// <summary>The hole's heights at its planning resolution, as stored values.</summary>
        public HolePlanGround Ground;

        /// <summary>
        /// Surface kind per grid point, as a byte.
        /// </summary>
        public byte[,] Surfaces;
        /// <summary>
        /// Heights per grid point, normalised for the terrain.
        /// </summary>
        public float[,] Heights;

        /// The terrain's own splat: one weight per painted portion of the ground.
        public float[,,] Alphamaps;

        /// Where the green's own ground begins.
        public GreenEdges GreenEdges;

        /// <summary>The dressing the hole places on its ground.</summary>
        public TerrainDressing.DressingPlan Dressing;

        /// <summary>
        /// The scene pieces the builder uses for this hole.
        /// </summary>
        public HolePlanKit Kit;

        /// <summary>
        /// The paved ribbons, such as cart paths, laid over the ground.
        /// </summary>
        public List<HolePlanPaths.Ribbon> Paved;

        /// <summary>The reeds that grow along the water.</summary>
        public WaterReeds.ReedBed Reeds;

        /// <summary>The shrubs planted beneath the trees.</summary>
        public Understory.Planting Shrubs;

        /// <summary>
        /// The patches of forest floor under the woods.
        /// </summary>
        public List<ForestFloor.Patch> Floor;

        /// <summary>The woodland planted from the survey, if there is one.</summary>
        public SurveyWoods.Plan Woods;

        /// <summary>The buildings from the survey, prepared against the ground.</summary>
        public SurveyBuildings.Prepared Buildings;

        /// <summary>The catalogued event on this course and hole, if it has one.</summary>
        public EventDressing.Placement Event;

        /// <summary>What the plan was worked out from, captured when the plan was made.</summary>
        public HolePlanStamp Stamp;

        /// <summary>
        /// Total planning time.
        /// </summary>
        public double Milliseconds;

        /// <summary>Where the plan's time went, section by section.</summary>
        public HolePlanTimer Timer = new HolePlanTimer();
    }
}
