/*
 * Builds one playable golf hole from a hole plan and a course kit, and returns it as a BuiltHole
 * that owns every object it created. Build checks its arguments, makes the root object and calls
 * Fill; if any step throws, the half-built hole is disposed before the exception goes on. Fill
 * puts the plan's heights, paint and trees onto a new terrain and gives the CourseTerrain its rule
 * lookups. It then adds scenery, water, paths and props in a fixed order. Background tasks held in
 * a Scenery rebuild dressing, woods, buildings, paths, reeds, shrubs and forest floor when the
 * plan's own copies can't be used, and each is waited for where its result is first needed. A few
 * statics cache one tinted mountain layer across holes until Forget clears them.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Connectors;
using LannoRex.Cloud;

namespace LannoRex.Game
{
    /// <summary>
    /// Builds a complete golf hole at runtime from a planned layout and a
    /// shared course kit: a terrain with a generated heightmap and splatmap, trees
    /// and grass, water bodies and streams, paths, bunkers, a flagstick, and the tee,
    /// hazard and yardage markers. It returns a BuiltHole whose Tee, Pin, Terrain and
    /// Course members are ready for the game.
    /// </summary>
    public static partial class RuntimeHoleBuilder
    {
        /// <summary>
        /// A heightmap resolution that supports LOD: (2^k, k > 1) + 1.
        /// </summary>
        public const int HeightmapResolution = 1025;

        /// <summary>Alpha-map resolution per terrain tile.</summary>
        public const int SurfaceResolution = 1024;

        /// <summary>
        /// Set once a terrain did not answer as the plan's copy of it did, so that is
        /// told to the log only once.
        /// </summary>
        private static bool s_toldGroundDiffers;

        /// <summary>
        /// How far the tee-marker pads glow, as a share of their colour.
        /// </summary>
        public const float TeeMarkerGlow = 0.55f;

        /// <summary>
        /// How far apart along the property line the stakes stand, in metres.
        /// </summary>
        public const double OutOfBoundsStakeSpacing = 25.0;

        /// <summary>
        /// How far along the property line a stake may reach, in metres.
        /// </summary>
        public const double OutOfBoundsStakeReach = 60.0;

        /// <summary>How far a post's edge keeps clear of a paved edge, in metres.</summary>
        public const float OutOfBoundsStakeClearance = 1.0f;

        /// <summary>
        /// Yellow tints the stakes of water marked yellow, and the white tint and the 2 × 2.4 × 2
        /// scale mark out-of-bounds stakes, multiplying the prefab's own scale.
        /// </summary>
        public static readonly UnityEngine.Color YellowStakeColor = new UnityEngine.Color(0.95f, 0.78f, 0.1f);
        public static readonly UnityEngine.Color OutOfBoundsStakeColor = new UnityEngine.Color(0.93f, 0.93f, 0.9f);
        public static readonly UnityEngine.Vector3 OutOfBoundsStakeScale = new UnityEngine.Vector3(2f, 2.4f, 2f);

        /// <summary>A neutral per-set tee box tint (red / white / blue / black).</summary>
        public static UnityEngine.Color TeeColor(TeeSet tees)
        {
            // Any set not listed, Championship included, falls to the near-black default.
            switch (tees)
            {
                case TeeSet.Forward: return new UnityEngine.Color(0.8f, 0.1f, 0.08f);
                case TeeSet.Middle: return new UnityEngine.Color(0.93f, 0.93f, 0.9f);
                case TeeSet.Back: return new UnityEngine.Color(0.12f, 0.28f, 0.75f);
                default: return new UnityEngine.Color(0.05f, 0.05f, 0.06f);
            }
        }

        /// <summary>
        /// Cache for GrownNative: s_nativeOf is the library layer that was tinted, s_native is the
        /// tinted result, and s_nativeOwned collects every object the tinting created so Forget can
        /// release them.
        /// </summary>
        private static UnityEngine.TerrainLayer s_nativeOf;
        private static UnityEngine.TerrainLayer s_native;
        private static readonly System.Collections.Generic.List<UnityEngine.Object> s_nativeOwned =
            new System.Collections.Generic.List<UnityEngine.Object>();

        /// <summary>
        /// Convenience overload that plans the layout with this kit first, then builds from that
        /// fresh plan.
        /// </summary>
        public static BuiltHole Build(IHoleLayout layout, CourseKit kit, int holeNumber, DistanceUnit unit, TeeSet tees, UnityEngine.Transform parent = null)
        {
            return Build(HolePlanner.Plan(layout, HolePlanKit.Of(kit)), kit, holeNumber, unit, tees, parent);
        }

        public static BuiltHole Build(HolePlan plan, CourseKit kit,
            int holeNumber, DistanceUnit unit, TeeSet tees, UnityEngine.Transform parent = null, HolePlanTimer timer = null)
        {
            // A plan without a layout can't be built, so it is reported as a null plan.
            if (plan == null || plan.Layout == null) { throw new System.ArgumentNullException(nameof(plan)); }
            if (kit == null) { throw new System.ArgumentNullException(nameof(kit)); }
            // Callers that don't pass a timer still get one, so every later timer.Step call has a
            // target.
            timer = timer ?? new HolePlanTimer();
            var built = new BuiltHole { Layout = plan.Layout, Root = new UnityEngine.GameObject($"Hole {holeNumber}") };
            try
            {
                // The root is parented without keeping world position (false), so the hole sits at
                // the parent's local origin.
                if (parent != null) { built.Root.transform.SetParent(parent, false); }
                Fill(built, plan, kit, holeNumber, unit, tees, timer);
                timer.Step("scenery", -1);
                return built;
            }
            catch
            {
                // Whatever Fill had created and handed to built.Own is released here before the
                // original exception is rethrown.
                built.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The task's result, noting on the timer any time spent waiting for it.
        /// </summary>
        private static T Wait<T>(System.Threading.Tasks.Task<T> task, HolePlanTimer timer, string what)
        {
            // A task that has already finished adds no timer step, so the timer only records time
            // spent blocked on the main thread.
            if (!task.IsCompleted)
            {
                // A faulted task throws here; Build's catch then disposes the hole.
                task.Wait();
                timer.Step("waiting for the " + what, -1);
            }
            return task.Result;
        }

        /// <summary>
        /// Works in a fixed order: terrain data first, then the terrain object and its rules, then
        /// everything placed on it. Later steps read built.Terrain, built.Pin and the Scenery that
        /// TakeScenery fills in.
        /// </summary>
        private static BuiltHole Fill(BuiltHole built, HolePlan plan, CourseKit kit,
            int holeNumber, DistanceUnit unit, TeeSet tees, HolePlanTimer timer)
        {
            IHoleLayout layout = plan.Layout;
            HolePlanKit planKit = HolePlanKit.Of(kit);
            var ownedScenery = new Scenery();
            // The plan's dressing is redone off the main thread when it has none or was made for
            // another kit; HolePlanKit.Of(kit) is compared by reference. Woods and buildings for a
            // surveyed hole are redone only in that case, otherwise the plan's own copies are
            // used.
            if (plan.Dressing == null || !ReferenceEquals(plan.Kit, planKit))
            {
                ownedScenery.Dressing = System.Threading.Tasks.Task.Run(() => HolePlanner.Dressing(plan, planKit));
                if (layout is SurveyedHoleLayout surveyed)
                {
                    ownedScenery.Woods = System.Threading.Tasks.Task.Run(
                        () => SurveyWoods.Prepare(surveyed, planKit.TreesFor(surveyed)));
                    ownedScenery.Buildings = System.Threading.Tasks.Task.Run(
                        () => SurveyBuildings.Prepare(surveyed.SurveyData, planKit.WallKinds, planKit.RoofKinds));
                }
            }
            float size = layout.TerrainSize;
            byte[,] surfaces = plan.Surfaces;
            RegionalCourseAssets region = kit.RegionFor(layout);

            // A kit template is copied rather than used directly, so its asset is never changed;
            // the copy goes to built.Own so it is released with the hole.
            UnityEngine.TerrainData data = kit.holeTerrainTemplate != null
                ? UnityEngine.Object.Instantiate(kit.holeTerrainTemplate)
                : new UnityEngine.TerrainData();
            data.name = $"Hole {holeNumber} Terrain";
            built.Own(data);
            // The resolution is set before size and heights, so SetHeights gets a 1025 × 1025
            // grid.
            data.heightmapResolution = HeightmapResolution;
            data.size = new UnityEngine.Vector3(size, layout.TerrainHeight, size);
            float[,] heights = plan.Heights;
            data.SetHeights(0, 0, heights);
            timer.Step("heightmap", -1);

            HolePlanGround ground = null;
            bool groundRemade = false;
            // The plan's copy of the ground is only trusted when it matches the terrain's
            // resolution and size; otherwise ground stays null and all later steps lay scenery on
            // the terrain itself.
            if (plan.Ground != null
                && plan.Ground.Resolution == HeightmapResolution
                && plan.Ground.SameSize(data.size))
            {
                // Heights are read back because the terrain can store them a little differently
                // from the floats it was given.
                float[,] onTerrain = data.GetHeights(0, 0, HeightmapResolution, HeightmapResolution);
                ground = plan.Ground;
                if (!ground.Holds(onTerrain))
                {
                    // Learn reports whether the terrain rounds heights another way. In either case
                    // the ground is rebuilt from the read-back heights, and groundRemade tells
                    // TakeScenery that paths, reeds, shrubs and floor must be laid again.
                    bool rounded = HolePlanGround.Learn(heights, onTerrain);
                    ground = HolePlanGround.FromTerrain(onTerrain, plan.Ground.Size);
                    groundRemade = true;
                    // Unlike the warning in TakeScenery, this message is logged at Info every time
                    // it happens.
                    LannoRex.Core.GolfLog.Info("Course",
                        "The terrain did not keep every height as the plan's copy of it had them"
                        + (rounded ? " (it rounds them another way, which the next plans follow)" : string.Empty)
                        + ", so what stands on it is worked out again on the terrain's own heights.");
                }
            }
            timer.Step("ground check", -1);

            // The kit's terrain layers; a mountain hole has its rock layer grown from the library's.
            UnityEngine.TerrainLayer[] layers = kit.terrainLayers;
            // Only a Rocky Mountains region loads the rock library; when it isn't found, the kit's
            // layers are used unchanged.
            if (region != null && region.region == CourseRegion.RockyMountains)
            {
                MountainEnvironmentRockLibrary native = UnityEngine.Resources.Load<MountainEnvironmentRockLibrary>(
                    "LannoRex/MountainEnvironmentRockLibrary");
                if (native != null)
                {
                    UnityEngine.TerrainLayer[] grown = native.TerrainLayersFor(layers);
                    // Index 11 is only touched when the library returned a new array, not the
                    // kit's own, and that array has an entry at that index; a null from
                    // GrownNative keeps the library's layer.
                    if (!ReferenceEquals(grown, layers) && grown.Length > 11)
                    {
                        UnityEngine.TerrainLayer nativeRock = GrownNative(grown[11], built);
                        if (nativeRock != null) { grown[11] = nativeRock; }
                    }
                    layers = grown;
                }
            }
            data.terrainLayers = layers;
            data.alphamapResolution = SurfaceResolution;
            // The base map (the distant, pre-blended texture) is set to 2048.
            data.baseMapResolution = 2048;
            // The plan is repainted when it was painted with a different green-edge setting than
            // is wanted now; this runs before SetAlphamaps reads plan.Alphamaps.
            if (plan.GreenEdges != TerrainPainting.EdgesWanted)
            {
                HolePlanner.Repaint(plan, TerrainPainting.EdgesWanted);
                timer.Step("paint again", -1);
            }
            data.SetAlphamaps(0, 0, plan.Alphamaps);
            timer.Step("splatmap", -1);

            // The prefabs the region's vegetation gathered, else the kit's trees.
            UnityEngine.GameObject[] vegetation = region != null && region.trees != null && region.trees.Length > 0
                ? region.trees
                : kit.treePrefabs;
            // The waited dressing is handed to Dress, and plan.Dressing is read on the next line,
            // so Dress has to leave it set.
            if (ownedScenery.Dressing != null)
            {
                HolePlanner.Dress(plan, planKit, Wait(ownedScenery.Dressing, timer, "trees"));
                timer.Step("dressing", plan.Dressing.Trees != null ? plan.Dressing.Trees.Length : 0);
            }
            // Event dressing is planned in the background only when the plan has none, the trees
            // are known and an event is on; it is collected just before props go down.
            if (plan.Event == null && plan.Dressing != null && EventOccasion.IsOn)
            {
                UnityEngine.TreeInstance[] planted = plan.Dressing.Trees;
                HolePlanKit.Trees kinds = planKit == null ? null : planKit.TreesFor(layout);
                ownedScenery.Event = System.Threading.Tasks.Task.Run(
                    () => EventDressing.Plan(layout, planted, kinds));
            }
            // Trees and grass go into the terrain data before the terrain object exists, so it
            // starts out with them.
            TerrainDressing.Apply(data, plan.Dressing, vegetation, kit.RoughTuft, kit.TallTuft);
            timer.Step("trees and grass", -1);

            UnityEngine.GameObject terrainObj = UnityEngine.Terrain.CreateTerrainGameObject(data);
            terrainObj.name = "Terrain";
            terrainObj.transform.SetParent(built.Root.transform, false);
            built.Terrain = terrainObj.GetComponent<UnityEngine.Terrain>();
            // Rendering settings are applied right after creation, before anything reads the
            // terrain.
            ConfigureTerrain(built.Terrain, kit);

            // Layout coordinates are metres from this corner. Each lookup below subtracts origin
            // from the world x and z first: with origin (100, 5, -50), a world x of 130 is layout
            // x 30.
            UnityEngine.Vector3 origin = terrainObj.transform.position;
            built.Course = terrainObj.AddComponent<CourseTerrain>();
            // Water level is returned in world height by adding origin.y to the layout's level.
            built.Course.Configure(
                TerrainPainting.LayerSurfaces, 0f,
                (x, z) => origin.y + layout.WaterLevelAt(x - origin.x, z - origin.z));
            int rules = TourWeekEntry.RulesInForce;
            // Out-of-bounds is set only when a rule set is in force and the surveyed hole has a
            // property line under it, so the cast to SurveyedHoleLayout can't fail here.
            if (PropertyLineInForce(layout, rules))
            {
                var fenced = (SurveyedHoleLayout)layout;
                OutOfBoundsRules lineRules = EventRules.OutOfBoundsRulesFor(rules);
                var lines = fenced.OutOfBoundsLinesUnder(lineRules);
                // Each line is turned into world points at y 0, offset by origin; heights are not
                // sampled.
                var world = new System.Collections.Generic.List<UnityEngine.Vector3[]>(lines.Count);
                foreach (UnityEngine.Vector2[] line in lines)
                {
                    var points = new UnityEngine.Vector3[line.Length];
                    for (int p = 0; p < line.Length; p++)
                    {
                        points[p] = origin + new UnityEngine.Vector3(line[p].x, 0f, line[p].y);
                    }
                    world.Add(points);
                }
                built.Course.SetOutOfBounds(
                    (x, z) => fenced.OutOfBoundsUnder(lineRules, (float)(x - origin.x), (float)(z - origin.z)), world);
            }
            built.Course.SetPenaltyAreas(
                (x, z) => layout.PenaltyAreaAt((float)(x - origin.x), (float)(z - origin.z)));
            // Keep-clear rings and the line of play are flattened to x,y pairs for LinesOfPlay,
            // which decides which ground belongs to this hole.
            var keepClearRings = new System.Collections.Generic.List<double[]>(layout.KeepClear.Count);
            foreach (UnityEngine.Vector2[] ring in layout.KeepClear)
            {
                keepClearRings.Add(Flat(ring));
            }
            var linesOfPlay = new LinesOfPlay(Flat(layout.LineOfPlay), keepClearRings);
            built.Course.SetThisHole((x, z) => linesOfPlay.IsOwn(x - origin.x, z - origin.z));

            // This one wrapper of the live terrain is used later to check the plan's ground and to
            // lay streams and paths.
            var snowSurface = new TerrainGround(built.Terrain);
            // Must run after the terrain object exists, because it checks the terrain's position
            // and heights; it fills ownedScenery.Ground and the relay tasks that the steps below
            // read.
            TakeScenery(ownedScenery, plan, planKit, ground, groundRemade, snowSurface, origin, data);
            timer.Step("terrain", -1);

            // Bunker faces, lips and rake lines are built after the terrain is in place; the rake
            // lines read the same alphamaps painted above.
            BunkerFaceVisual.Build(built);
            timer.Step("bunker faces", -1);
            BunkerLip.Build(built, kit);
            timer.Step("bunker lips", -1);
            SandRaking.Build(built, plan.Alphamaps);
            timer.Step("rake lines", -1);

            // Tee, aim point and pin are set here, before props, because BuildProps puts the
            // flagstick at built.Pin.
            built.Tee = OnTerrain(built.Terrain, layout.TeePosition(tees));
            built.TeeAimPoint = OnTerrain(built.Terrain, layout.AimPointFrom(tees));
            built.Pin = OnTerrain(built.Terrain, layout.Pin);

            SurveyedHoleLayout real = layout as SurveyedHoleLayout;
            // Surroundings and woods need both a surveyed layout and a surroundings material; the
            // pieces SurveySurroundings made are passed to built.Own.
            if (real != null && kit.surroundingsMaterial != null)
            {
                var approxFaces = new System.Collections.Generic.List<UnityEngine.Object>();
                SurveySurroundings.Build(real, kit.surroundingsMaterial, built.Root.transform, origin, approxFaces);
                foreach (UnityEngine.Object approxFace in approxFaces)
                {
                    built.Own(approxFace);
                }
                timer.Step("surroundings", -1);
                // The woods task exists only when the plan's dressing was redone; otherwise the
                // plan's woods are used.
                SurveyWoods.Plan woodsPlan = ownedScenery.Woods != null ? Wait(ownedScenery.Woods, timer, "woods") : plan.Woods;
                UnityEngine.GameObject woodsHolder = SurveyWoods.Build(real, vegetation, built.Root.transform, origin, woodsPlan);
                timer.Step("woods", woodsHolder != null ? woodsHolder.transform.childCount : 0);
            }
            // Buildings are built for every surveyed hole, whether or not the kit has a
            // surroundings material.
            if (layout is SurveyedHoleLayout realBuildings)
            {
                SurveyBuildings.Prepared preparedBuildings = ownedScenery.Buildings != null
                    ? Wait(ownedScenery.Buildings, timer, "buildings") : plan.Buildings;
                SurveyBuildings.Build(realBuildings, kit, built.Root.transform, origin, preparedBuildings);
                timer.Step("buildings", -1);
            }

            foreach (WaterBody water in layout.Waters)
            {
                // A sea body is laid as a coast where it can be; otherwise its polygon stands.
                if (water.Sea && Coast.Build(built, kit, region, water, heights, surfaces))
                {
                    continue;
                }
                BuildWater(built, kit, water);
            }
            timer.Step("water", -1);
            // A stream is laid lengthwise as a ribbon at its own levels.
            foreach (WaterRibbon stream in layout.Streams)
            {
                // Streams are skipped without a water material. Each is laid on the live terrain,
                // with each point's height taken from stream.Levels.
                if (kit.waterMaterial != null)
                {
                    HolePlanPaths.RibbonMesh band = HolePlanPaths.Lay(stream.Line, stream.Width, 1f,
                        i => stream.Levels[i], 0f, false, null, 1, false, false,
                        layout, snowSurface, origin);
                    BuildRibbon(built, "Stream", band, kit.waterMaterial);
                }
            }
            // When the plan's ground was taken, reeds come from the relay task or the plan;
            // otherwise they are worked out from the painted surfaces alone.
            if (ownedScenery.Ground != null)
            {
                WaterReeds.Build(built, ownedScenery.Reeds != null ? Wait(ownedScenery.Reeds, timer, "reeds") : plan.Reeds);
            }
            else
            {
                WaterReeds.Build(built, surfaces);
            }
            timer.Step("streams and reeds", -1);
            RealisticWater.Dress(built);
            timer.Step("realistic water", -1);

            // Without the plan's ground the paths are planned now on the live terrain; with it
            // they come from the relay task, or from plan.Paved when no relay was needed.
            var ribbons = ownedScenery.Ground == null
                ? HolePlanPaths.Plan(layout, snowSurface, origin)
                : ownedScenery.Paved != null ? Wait(ownedScenery.Paved, timer, "paths") : plan.Paved;
            // The flag tells BuildPaved whether the ribbons were laid on the plan's ground, so
            // ribbons that fell off it can be laid again on the terrain.
            BuildPaved(built, kit, ribbons, ownedScenery.Ground != null, snowSurface, origin);
            timer.Step("paths", ribbons.Count);

            // Props need Tee, Pin and Terrain already set; BuildProps also places the tee
            // furniture.
            BuildProps(built, kit, holeNumber, unit, tees);
            TeeBoxWear.Build(built, kit);
            CourseFurniture.Build(built, tees);
            EventDressing.Build(built, kit, ownedScenery.Event != null ? Wait(ownedScenery.Event, timer, "event dressing") : plan.Event);
            timer.Step("props", -1);

            if (region != null) { RegionalScenery.Build(built, region); }

            // Shrubs and forest floor from the plan or its tasks are only used when the plan's
            // ground was taken and the terrain's trees match the planned ones; otherwise null goes
            // to Understory.Build and the library-only ForestFloor.Build overload is used.
            bool asPlanned = ownedScenery.Ground != null && ownedScenery.TreesAsPlanned;
            Understory.Planting understory = !asPlanned ? null
                : ownedScenery.Shrubs != null ? Wait(ownedScenery.Shrubs, timer, "shrubs") : plan.Shrubs;
            Understory.Build(built, kit.UnderstoryFor(layout), understory);
            timer.Step("shrubs", -1);
            SignatureGarden.Build(built);
            System.Collections.Generic.List<ForestFloor.Patch> floor = !asPlanned ? null
                : ownedScenery.Floor != null ? Wait(ownedScenery.Floor, timer, "forest floor") : plan.Floor;
            var floorLibrary = ForestFloorLibrary.Load();
            if (floor != null)
            {
                ForestFloor.Build(built, floorLibrary, floor);
            }
            else
            {
                ForestFloor.Build(built, floorLibrary);
            }
            timer.Step("forest floor", -1);
            // The horizon treeline is the last step; the hole is complete when Fill returns.
            HorizonTreeline.Build(built, kit);
            timer.Step("horizon", -1);
            return built;
        }

        /// <summary>
        /// Takes the plan's scenery for the hole when the plan's ground agrees with the
        /// terrain, and starts work on what has to be laid again.
        /// </summary>
        private static void TakeScenery(Scenery scenery, HolePlan plan, HolePlanKit planKit,
            HolePlanGround ground, bool groundRemade,
            TerrainGround onTerrain,
            UnityEngine.Vector3 origin, UnityEngine.TerrainData data)
        {
            // With no usable ground, or no planned paths, Scenery.Ground stays null and Fill lays
            // paths, reeds, shrubs and floor without the plan.
            if (ground == null || plan.Paved == null)
            {
                return;
            }

            // The plan laid its scenery with the terrain at the world origin, so its copy only
            // applies when the terrain stands exactly there.
            bool onACopy = origin.x == 0f && origin.y == 0f && origin.z == 0f;
            if (!onACopy || !ground.AgreesWith(onTerrain))
            {
                // The warning is logged once per session; ForgetOnStart clears the flag.
                if (!s_toldGroundDiffers)
                {
                    s_toldGroundDiffers = true;
                    LannoRex.Core.GolfLog.Warn("Course",
                        (onACopy ? "The plan's copy of the terrain does not answer as the terrain does"
                                 : "The terrain does not stand where the plan laid its scenery")
                        + ", so what stands on the hole is laid on the terrain itself.");
                }
                return;
            }

            scenery.Ground = ground;
            // Tree placement decides whether planned shrubs and floor can be used, since both sit
            // among the trees.
            scenery.TreesAsPlanned = SameTrees(data.treeInstances, plan.Dressing.Trees);
            IHoleLayout layout = plan.Layout;
            // When the ground was rebuilt from the terrain's heights, paths and reeds are laid
            // again on it at the zero origin, which onACopy has just confirmed.
            if (groundRemade)
            {
                // The ground was taken again off the terrain, so the paths and reeds are laid on it again.
                scenery.Paved = System.Threading.Tasks.Task.Run(
                    () => HolePlanPaths.Plan(layout, ground, UnityEngine.Vector3.zero));
                scenery.Reeds = System.Threading.Tasks.Task.Run(
                    () => WaterReeds.Bed(layout, plan.Surfaces, ground));
            }
            // Shrubs are replanned when the ground changed or the plan has none, but only if the
            // trees are as planned.
            if (scenery.TreesAsPlanned && (groundRemade || plan.Shrubs == null))
            {
                scenery.Shrubs = System.Threading.Tasks.Task.Run(
                    () => HolePlanner.Shrubs(plan, planKit, ground));
            }
            // The forest floor follows the same rule as shrubs and also needs the kit to offer a
            // forest floor.
            if (scenery.TreesAsPlanned && (groundRemade || plan.Floor == null) && planKit.HasForestFloor)
            {
                scenery.Floor = System.Threading.Tasks.Task.Run(
                    () => HolePlanner.Floor(plan, planKit, ground));
            }
        }

        /// <summary>
        /// Whether the trees planted on the terrain are the ones the plan laid out.
        /// </summary>
        private static bool SameTrees(UnityEngine.TreeInstance[] planted, UnityEngine.TreeInstance[] planned)
        {
            // A null array counts as empty, so null and a zero-length array match.
            int count = planted == null ? 0 : planted.Length;
            if (count != (planned == null ? 0 : planned.Length))
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                // Only prototype, x, z and width scale are compared, exactly; y and other fields
                // are not looked at.
                if (planted[i].prototypeIndex != planned[i].prototypeIndex
                    || planted[i].position.x != planned[i].position.x
                    || planted[i].position.z != planned[i].position.z
                    || planted[i].widthScale != planned[i].widthScale)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool PropertyLineInForce(IHoleLayout layout)
        {
            return PropertyLineInForce(layout, TourWeekEntry.RulesInForce);
        }

        /// <summary>
        /// Rule set 0 or below, or a layout that isn't surveyed, never has a property line in
        /// force.
        /// </summary>
        public static bool PropertyLineInForce(IHoleLayout layout, int rulesOfPlay)
        {
            if (rulesOfPlay >= 1 && layout is SurveyedHoleLayout surveyed)
            {
                return surveyed.HasPropertyLineUnder(EventRules.OutOfBoundsRulesFor(rulesOfPlay));
            }
            return false;
        }

        public static System.Collections.Generic.List<UnityEngine.Vector2> OutOfBoundsStakes(IHoleLayout layout)
        {
            return OutOfBoundsStakes(layout, layout.OutOfBoundsLines);
        }

        /// <summary>
        /// Turns each boundary line into stake spots, spaced 25 m apart and reaching up to 60 m,
        /// measured against the line of play. Null or no lines gives an empty list.
        /// </summary>
        public static System.Collections.Generic.List<UnityEngine.Vector2> OutOfBoundsStakes(IHoleLayout layout,
            System.Collections.Generic.IReadOnlyList<UnityEngine.Vector2[]> lines)
        {
            var stakes = new System.Collections.Generic.List<UnityEngine.Vector2>();
            if (lines == null || lines.Count == 0)
            {
                return stakes;
            }
            double[] lineOfPlay = Flat(layout.LineOfPlay);
            foreach (UnityEngine.Vector2[] line in lines)
            {
                System.Collections.Generic.List<double> along = LannoRex.Core.OutOfBounds.StakesAlong(
                    Flat(line), lineOfPlay, OutOfBoundsStakeSpacing, OutOfBoundsStakeReach);
                // StakesAlong returns x,y pairs in one flat list; stepping by two ignores a
                // trailing odd value.
                for (int i = 0; i + 1 < along.Count; i += 2)
                {
                    var stake = new UnityEngine.Vector2((float)along[i], (float)along[i + 1]);
                    // A stake must stand more than 3 m inside every terrain edge, outside
                    // buildings and clear of paving. On a 500 m terrain, (2, 100) and (498, 100)
                    // are both dropped.
                    if (stake.x > 3f && stake.y > 3f
                        && stake.x < layout.TerrainSize - 3f && stake.y < layout.TerrainSize - 3f
                        && !layout.InBuilding(stake.x, stake.y)
                        && !BesidePaving(layout, stake, OutOfBoundsStakeClearance))
                    {
                        stakes.Add(stake);
                    }
                }
            }
            return stakes;
        }

        /// <summary>
        /// True when the spot lies within half a road's or driveway's width plus clearance of its
        /// centre line. With a 6 m road and 1 m clearance, that is within 4 m. Cart paths count as
        /// 1.3 m half-width.
        /// </summary>
        private static bool BesidePaving(IHoleLayout layout, UnityEngine.Vector2 at, float clearance)
        {
            foreach (RoadRun road in layout.Roads)
            {
                if (DistanceToLine(road.Line, at) <= road.Width * 0.5f + clearance)
                {
                    return true;
                }
            }
            foreach (RoadRun driveway in layout.Driveways)
            {
                if (DistanceToLine(driveway.Line, at) <= driveway.Width * 0.5f + clearance)
                {
                    return true;
                }
            }
            foreach (UnityEngine.Vector2[] cartPath in layout.CartPaths)
            {
                if (DistanceToLine(cartPath, at) <= 1.3f + clearance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shortest distance from the point to a polyline, over every segment's nearest point. An
        /// empty or null line returns float.MaxValue, so it is never near; a single point gives the
        /// distance to that point.
        /// </summary>
        private static float DistanceToLine(UnityEngine.Vector2[] line, UnityEngine.Vector2 at)
        {
            if (line == null || line.Length == 0)
            {
                return float.MaxValue;
            }
            float nearest = UnityEngine.Vector2.Distance(line[0], at);
            for (int i = 1; i < line.Length; i++)
            {
                UnityEngine.Vector2 start = line[i - 1];
                UnityEngine.Vector2 span = line[i] - start;
                // t is the clamped projection onto the segment: for segment (0,0)→(10,0) and point
                // (4,3), t is 0.4, the nearest point is (4,0) and the distance is 3. A segment of
                // near-zero length uses its start.
                float t = span.sqrMagnitude > 1e-06f
                    ? UnityEngine.Mathf.Clamp01(UnityEngine.Vector2.Dot(at - start, span) / span.sqrMagnitude)
                    : 0f;
                nearest = UnityEngine.Mathf.Min(nearest, UnityEngine.Vector2.Distance(at, start + span * t));
            }
            return nearest;
        }

        /// <summary>
        /// Interleaves points as x0,y0,x1,y1…, so the result has twice the points' count.
        /// </summary>
        private static double[] Flat(UnityEngine.Vector2[] points)
        {
            var flat = new double[points.Length * 2];
            for (int i = 0; i < points.Length; i++)
            {
                flat[2 * i] = points[i].x;
                flat[2 * i + 1] = points[i].y;
            }
            return flat;
        }

        /// <summary>
        /// SampleHeight gives height above the terrain's own position, so the terrain's y is added
        /// back to reach world height, then lift; x and z are layout metres from the terrain
        /// corner.
        /// </summary>
        public static UnityEngine.Vector3 OnTerrain(UnityEngine.Terrain terrain, UnityEngine.Vector2 local, float lift = 0f)
        {
            UnityEngine.Vector3 world = terrain.transform.position + new UnityEngine.Vector3(local.x, 0f, local.y);
            world.y = terrain.SampleHeight(world) + terrain.transform.position.y + lift;
            return world;
        }

        /// <summary>
        /// Runs at startup before the first scene loads and clears the static cache without
        /// releasing what it held.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetOnStart()
        {
            s_native = null;
            s_nativeOf = null;
            s_nativeOwned.Clear();
            s_toldGroundDiffers = false;
        }

        /// <summary>
        /// Releases every object the tinting made, then clears the cache, so the next mountain hole
        /// tints its layer again.
        /// </summary>
        public static void Forget()
        {
            foreach (UnityEngine.Object owned in s_nativeOwned)
            {
                if (owned != null)
                {
                    BuiltHole.Release(owned);
                }
            }
            s_nativeOwned.Clear();
            s_native = null;
            s_nativeOf = null;
        }

        /// <summary>
        /// The native layer a mountain hole grows on dry-grass ground (NativeGround): the library's
        /// rock native tinted to the dry grass once, then kept for every later hole until Forget.
        /// Null elsewhere, which keeps the library's own layer.
        /// </summary>
        private static UnityEngine.TerrainLayer GrownNative(UnityEngine.TerrainLayer native, BuiltHole built)
        {
            var surveyed = built.Layout as SurveyedHoleLayout;
            // Only a surveyed hole on dry-grass ground is tinted; every other case returns null,
            // and the library's layer stays.
            if (native == null || surveyed == null || !NativeGround.IsDryGrass(surveyed.SurveyData)) return null;
            // The cache is keyed by reference to the library's layer, so a different source layer
            // is tinted again and replaces the cached one.
            if (ReferenceEquals(s_nativeOf, native) && s_native != null) return s_native;
            // Each object the tinting creates is added to s_nativeOwned through the passed Add
            // callback, not to the hole, so it outlives the hole.
            s_native = NativeGround.InTheColorOf(native, NativeGround.DryGrass, s_nativeOwned.Add);
            s_nativeOf = native;
            return s_native;
        }

        private static void ConfigureTerrain(UnityEngine.Terrain terrain, CourseKit kit)
        {
            UnityEngine.Material material = kit.terrainMaterial;
            // Without a kit material the render pipeline's default terrain material is used; if
            // neither exists, the terrain keeps its own.
            if (material == null && UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline != null)
            {
                material = UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline.defaultTerrainMaterial;
            }
            if (material != null)
            {
                terrain.materialTemplate = material;
            }
            // Draw distances and LOD limits are fixed here, the same for every hole.
            terrain.heightmapPixelError = 2f;
            terrain.basemapDistance = 1500f;
            terrain.drawInstanced = true;
            terrain.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            terrain.drawTreesAndFoliage = true;
            terrain.detailObjectDistance = 110f;
            terrain.detailObjectDensity = 1f;
            terrain.treeDistance = 2000f;
            terrain.treeBillboardDistance = 2000f;
            terrain.treeCrossFadeLength = 20f;
            terrain.treeMaximumFullLODCount = 5000;
        }

        private static void BuildWater(BuiltHole built, CourseKit kit, WaterBody body)
        {
            UnityEngine.Vector2[] outline = body.Outline;
            // Outlines with fewer than three points, no levels or no water material build nothing.
            if (outline == null || outline.Length < 3 || body.Levels == null || body.Levels.Length == 0
                || kit.waterMaterial == null)
            {
                return;
            }
            UnityEngine.Vector2 centre = UnityEngine.Vector2.zero;
            float level = 0f;
            // The centre is the mean of the outline points and the level the mean of the per-point
            // levels. Points past the end of Levels reuse its last value: four points with levels
            // [1, 2] count as 1, 2, 2, 2 and average 1.75.
            for (int i = 0; i < outline.Length; i++)
            {
                centre += outline[i] / outline.Length;
                level += body.Levels[UnityEngine.Mathf.Min(i, body.Levels.Length - 1)] / outline.Length;
            }
            // Vertices are relative to that centre and level, so the object's position carries
            // them; each point keeps its own height offset.
            var vertices = new UnityEngine.Vector3[outline.Length];
            for (int i = 0; i < outline.Length; i++)
            {
                vertices[i] = new UnityEngine.Vector3(
                    outline[i].x - centre.x,
                    body.Levels[UnityEngine.Mathf.Min(i, body.Levels.Length - 1)] - level,
                    outline[i].y - centre.y);
            }
            int[] triangles = PolygonTriangulator.Triangulate(outline);
            // When triangulation gives no triangle, nothing is built.
            if (triangles.Length < 3)
            {
                return;
            }
            var mesh = new UnityEngine.Mesh { name = "Water", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The mesh goes to built.Own so it is released with the hole.
            built.Own(mesh);
            var waterObj = new UnityEngine.GameObject("Water");
            waterObj.transform.SetParent(built.Root.transform, false);
            waterObj.transform.position = built.Terrain.transform.position + new UnityEngine.Vector3(centre.x, level, centre.y);
            waterObj.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            UnityEngine.MeshRenderer renderer = waterObj.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterial = kit.waterMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            waterObj.layer = 4;
            waterObj.AddComponent<ReflectiveWater>();
        }

        private static void BuildPaved(BuiltHole built, CourseKit kit,
            System.Collections.Generic.List<HolePlanPaths.Ribbon> ribbons, bool onACopy,
            IHoleGround terrain, UnityEngine.Vector3 origin)
        {
            // Asphalt ribbons fall back to the cart-path material when the kit has no road
            // material; a ribbon with no material is skipped.
            UnityEngine.Material asphalt = kit.roadMaterial != null ? kit.roadMaterial : kit.cartPathMaterial;
            foreach (HolePlanPaths.Ribbon ribbon in ribbons)
            {
                UnityEngine.Material material = ribbon.Asphalt ? asphalt : kit.cartPathMaterial;
                if (material == null)
                {
                    continue;
                }
                HolePlanPaths.RibbonMesh laid = ribbon.Mesh;
                // The planned mesh is used unless it is missing, or was laid on the plan's ground
                // and runs off the terrain; either way it is laid again on the live terrain.
                if (laid == null || (onACopy && laid.OffTheTerrain))
                {
                    laid = HolePlanPaths.Lay(ribbon, built.Layout, terrain, origin);
                }
                BuildRibbon(built, ribbon.Name, laid, material);
            }
        }

        /// <summary>
        /// Builds one mesh object under the root; tangents are computed after normals and UVs are
        /// set, because they depend on both.
        /// </summary>
        private static void BuildRibbon(BuiltHole built, string name, HolePlanPaths.RibbonMesh laid, UnityEngine.Material material)
        {
            if (laid == null || material == null)
            {
                return;
            }
            var mesh = new UnityEngine.Mesh { name = name };
            mesh.SetVertices(laid.Vertices);
            mesh.SetNormals(laid.Normals);
            mesh.SetUVs(0, laid.Uvs);
            mesh.SetTriangles(laid.Triangles, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            built.Own(mesh);
            var ribbonObj = new UnityEngine.GameObject(name);
            ribbonObj.transform.SetParent(built.Root.transform, false);
            ribbonObj.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            UnityEngine.MeshRenderer renderer = ribbonObj.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
        }

        private static void BuildProps(BuiltHole built, CourseKit kit, int holeNumber, DistanceUnit unit, TeeSet tees)
        {
            IHoleLayout layout = built.Layout;
            UnityEngine.Terrain terrain = built.Terrain;
            UnityEngine.Transform root = built.Root.transform;
            UnityEngine.Vector2 forward = layout.TeeForwardOf(tees);
            var facing = new UnityEngine.Vector3(forward.x, 0f, forward.y);

            if (kit.flagstick != null)
            {
                // The flagstick goes at the pin already set in Fill, with a fixed facing.
                built.Flagstick = Place(kit.flagstick, root, built.Pin, UnityEngine.Vector3.forward).transform;
            }

            if (kit.teeMarker != null)
            {
                var markerBlock = new UnityEngine.MaterialPropertyBlock();
                // Markers go down for all four tee sets, whichever set is played.
                foreach (TeeSet set in new[] { TeeSet.Forward, TeeSet.Middle, TeeSet.Back, TeeSet.Championship })
                {
                    UnityEngine.Vector2 setForward = layout.TeeForwardOf(set);
                    // side is forward turned a right angle: forward (0, 1) gives side (1, 0).
                    var side = new UnityEngine.Vector2(setForward.y, -setForward.x);
                    markerBlock.SetColor("_BaseColor", TeeColor(set));
                    markerBlock.SetColor("_EmissionColor", TeeColor(set) * TeeMarkerGlow);
                    foreach (float sideSign in new[] { -1f, 1f })
                    {
                        // Two markers per set, 2.6 m to each side of the tee and 0.4 m ahead of
                        // it.
                        UnityEngine.Vector2 spot = layout.TeePosition(set) + side * (sideSign * 2.6f) + setForward * 0.4f;
                        UnityEngine.GameObject marker = Place(kit.teeMarker, root, OnTerrain(terrain, spot),
                            new UnityEngine.Vector3(setForward.x, 0f, setForward.y));
                        foreach (UnityEngine.Renderer renderer in marker.GetComponentsInChildren<UnityEngine.Renderer>())
                        {
                            // Children named "Base" keep their own colour; all other renderers
                            // take the set's tint and glow.
                            if (renderer.name != "Base")
                            {
                                renderer.SetPropertyBlock(markerBlock);
                            }
                        }
                    }
                }
            }

            PlaceTeeFurniture(built, kit, holeNumber, unit, tees);

            if (kit.hazardStake != null)
            {
                var yellowBlock = new UnityEngine.MaterialPropertyBlock();
                yellowBlock.SetColor("_BaseColor", YellowStakeColor);
                foreach (WaterBody water in layout.Waters)
                {
                    foreach (UnityEngine.Vector2 spot in water.Stakes)
                    {
                        UnityEngine.Vector3 at = OnTerrain(terrain, spot);
                        LannoRex.Physics.SurfaceType surface = layout.SurfaceAt(spot.x, spot.y);
                        // A water stake is placed only on rough or native ground standing more
                        // than 5 cm above the water level there, so stakes don't go into the
                        // water.
                        if (surface == LannoRex.Physics.SurfaceType.Rough || surface == LannoRex.Physics.SurfaceType.Native)
                        {
                            if (at.y > layout.WaterLevelAt(spot.x, spot.y) + terrain.transform.position.y + 0.05f)
                            {
                                UnityEngine.GameObject stake = Place(kit.hazardStake, root, at, UnityEngine.Vector3.forward);
                                if (water.Yellow)
                                {
                                    stake.name = "Yellow Hazard Stake";
                                    foreach (UnityEngine.Renderer renderer in stake.GetComponentsInChildren<UnityEngine.Renderer>())
                                    {
                                        renderer.SetPropertyBlock(yellowBlock);
                                    }
                                }
                            }
                        }
                    }
                }

                var whiteBlock = new UnityEngine.MaterialPropertyBlock();
                whiteBlock.SetColor("_BaseColor", OutOfBoundsStakeColor);
                int rules = TourWeekEntry.RulesInForce;
                // Out-of-bounds stakes are worked out only when a property line is in force, which
                // also makes the cast safe to perform; otherwise the list is empty.
                System.Collections.Generic.List<UnityEngine.Vector2> boundaryStakes = PropertyLineInForce(layout, rules)
                    ? OutOfBoundsStakes(layout, ((SurveyedHoleLayout)layout).OutOfBoundsLinesUnder(EventRules.OutOfBoundsRulesFor(rules)))
                    : new System.Collections.Generic.List<UnityEngine.Vector2>();
                foreach (UnityEngine.Vector2 spot in boundaryStakes)
                {
                    LannoRex.Physics.SurfaceType surface = layout.SurfaceAt(spot.x, spot.y);
                    // Boundary stakes also stand only on rough or native ground.
                    if (surface == LannoRex.Physics.SurfaceType.Rough || surface == LannoRex.Physics.SurfaceType.Native)
                    {
                        UnityEngine.GameObject stake = Place(kit.hazardStake, root, OnTerrain(terrain, spot), UnityEngine.Vector3.forward);
                        stake.name = "Out Of Bounds Stake";
                        stake.transform.localScale = UnityEngine.Vector3.Scale(stake.transform.localScale, OutOfBoundsStakeScale);
                        foreach (UnityEngine.Renderer renderer in stake.GetComponentsInChildren<UnityEngine.Renderer>())
                        {
                            renderer.SetPropertyBlock(whiteBlock);
                        }
                    }
                }
            }

            if (kit.yardageDisc != null)
            {
                foreach (int mark in new[] { 100, 150, 200 })
                {
                    // Marks are in the chosen unit, so yards are turned into metres before the
                    // spot is looked up.
                    float metres = unit == DistanceUnit.Yards ? (float)UnitConversion.YardsToMeters(mark) : mark;
                    if (layout.PointShortOfGreen(metres, out UnityEngine.Vector2 spot))
                    {
                        UnityEngine.GameObject disc = Place(kit.yardageDisc, root, OnTerrain(terrain, spot, 0.02f), facing);
                        // The disc is tilted to the ground's normal, looked up with x and z
                        // divided by the terrain size; this relies on the terrain's size matching
                        // layout.TerrainSize, as set in Fill.
                        disc.transform.up = terrain.terrainData.GetInterpolatedNormal(spot.x / layout.TerrainSize, spot.y / layout.TerrainSize);
                        UnityEngine.Color discColor;
                        // 200 is blue, 100 red, and 150 falls to the default near-white.
                        switch (mark)
                        {
                            case 200: discColor = new UnityEngine.Color(0.15f, 0.3f, 0.75f); break;
                            case 100: discColor = new UnityEngine.Color(0.8f, 0.12f, 0.1f); break;
                            default: discColor = new UnityEngine.Color(0.92f, 0.92f, 0.9f); break;
                        }
                        var discBlock = new UnityEngine.MaterialPropertyBlock();
                        discBlock.SetColor("_BaseColor", discColor);
                        foreach (UnityEngine.Renderer renderer in disc.GetComponentsInChildren<UnityEngine.Renderer>())
                        {
                            renderer.SetPropertyBlock(discBlock);
                        }
                    }
                }
            }
        }

        private static void PlaceTeeFurniture(BuiltHole built, CourseKit kit, int holeNumber, DistanceUnit unit, TeeSet tees)
        {
            // TeeFurniture is cleared first, so it ends up null when there is nothing to place; in
            // that case the course and event tee furniture are not built either.
            built.TeeFurniture = null;
            if (kit.teeSign == null && kit.bench == null)
            {
                return;
            }
            IHoleLayout layout = built.Layout;
            UnityEngine.Terrain terrain = built.Terrain;
            UnityEngine.Vector2 tee = layout.TeePosition(tees);
            UnityEngine.Vector2 forward = layout.TeeForwardOf(tees);
            var facing = new UnityEngine.Vector3(forward.x, 0f, forward.y);
            // right is the tee's right-hand side: facing (0, 0, 1) gives (1, 0, 0).
            UnityEngine.Vector3 right = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, facing);
            var holder = new UnityEngine.GameObject("Tee Furniture");
            holder.transform.SetParent(built.Root.transform, false);
            built.TeeFurniture = holder;
            UnityEngine.Transform parent = holder.transform;
            // The sign stands 7.5 m to the left of the tee and 2 m behind it.
            UnityEngine.Vector2 signSpot = tee - new UnityEngine.Vector2(right.x, right.z) * 7.5f - forward * 2f;
            if (kit.teeSign != null)
            {
                // The sign turns back toward the tee line, angled a little to the right.
                UnityEngine.GameObject sign = Place(kit.teeSign, parent, OnTerrain(terrain, signSpot), -facing + right * 0.5f);
                SetText(sign, "Hole", holeNumber.ToString());
                SetText(sign, "Par", "PAR " + layout.Par.ToString());
                double length = layout.LengthFrom(tees);
                double shown = unit == DistanceUnit.Yards ? UnitConversion.MetersToYards(length) : length;
                // The length is shown with no decimals in invariant culture, so the digits don't
                // change with the player's locale.
                SetText(sign, "Length", shown.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)
                    + (unit == DistanceUnit.Yards ? " YARDS" : " METERS"));
            }
            if (kit.bench != null)
            {
                // The bench stands 3.2 m behind the sign and 1.5 m to its right.
                Place(kit.bench, parent,
                    OnTerrain(terrain, signSpot - forward * 3.2f + new UnityEngine.Vector2(right.x, right.z) * 1.5f),
                    right + facing * 0.4f);
            }
            CourseFurniture.BuildAtTee(built, tees, parent);
            EventDressing.BuildTeeSign(built, kit, holeNumber, unit, tees, parent);
        }

        /// <summary>
        /// Moves the tee to another set without rebuilding the hole; the pin and all other props
        /// stay as they are. It does nothing when a needed piece is missing.
        /// </summary>
        public static void MoveTeeFurniture(BuiltHole built, CourseKit kit, int holeNumber, DistanceUnit unit, TeeSet tees)
        {
            if (built == null || built.Terrain == null || built.Layout == null || kit == null)
            {
                return;
            }
            if (built.TeeFurniture != null)
            {
                // The old holder is hidden before its release, so it doesn't show beside the new
                // one.
                built.TeeFurniture.SetActive(false);
                BuiltHole.Release(built.TeeFurniture);
            }
            built.Tee = OnTerrain(built.Terrain, built.Layout.TeePosition(tees));
            built.TeeAimPoint = OnTerrain(built.Terrain, built.Layout.AimPointFrom(tees));
            PlaceTeeFurniture(built, kit, holeNumber, unit, tees);
        }

        private static UnityEngine.GameObject Place(UnityEngine.GameObject prefab, UnityEngine.Transform parent,
            UnityEngine.Vector3 position, UnityEngine.Vector3 facing)
        {
            // Only the horizontal part of the facing counts; a near-vertical or zero facing leaves
            // the rotation at identity.
            facing.y = 0f;
            UnityEngine.Quaternion rotation = facing.sqrMagnitude > 1e-06f
                ? UnityEngine.Quaternion.LookRotation(facing.normalized, UnityEngine.Vector3.up)
                : UnityEngine.Quaternion.identity;
            UnityEngine.GameObject placed = UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
            // Instantiate adds "(Clone)" to the name, so the prefab's name is put back.
            placed.name = prefab.name;
            return placed;
        }

        private static void SetText(UnityEngine.GameObject root, string childName, string text)
        {
            // Inactive children are searched too, and every label with that name is set; with no
            // match, nothing changes.
            foreach (UnityEngine.TextMesh label in root.GetComponentsInChildren<UnityEngine.TextMesh>(true))
            {
                if (label.name == childName)
                {
                    label.text = text;
                }
            }
        }

        /// <summary>
        /// Background work for one hole, filled by Fill and TakeScenery. A null task means the
        /// plan's own copy is used, and a null Ground means everything is laid on the live terrain
        /// instead.
        /// </summary>
        private sealed class Scenery
        {
            public System.Threading.Tasks.Task<TerrainDressing.DressingPlan> Dressing;
            public System.Threading.Tasks.Task<SurveyWoods.Plan> Woods;
            public System.Threading.Tasks.Task<SurveyBuildings.Prepared> Buildings;
            public System.Threading.Tasks.Task<System.Collections.Generic.List<HolePlanPaths.Ribbon>> Paved;
            public System.Threading.Tasks.Task<WaterReeds.ReedBed> Reeds;
            public System.Threading.Tasks.Task<Understory.Planting> Shrubs;
            public System.Threading.Tasks.Task<System.Collections.Generic.List<ForestFloor.Patch>> Floor;
            public System.Threading.Tasks.Task<EventDressing.Placement> Event;
            public IHoleGround Ground;
            public bool TreesAsPlanned;
        }
    }
}
