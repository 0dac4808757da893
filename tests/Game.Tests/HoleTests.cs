/*
 * Checks that a seeded nine-hole course's first hole plans, dresses and builds with each feature
 * on allowed ground, then tests smaller pieces one by one: forest-floor litter, event dressing, a
 * house planned from a survey, and the fairway camera. Each fact builds its layout afresh through
 * WaterHole, so one fact's changes cannot reach another. Surface grids are read as [row from z,
 * column from x].
 */
using System;
using LannoRex.Core;
using LannoRex.Game;
using LannoRex.Physics;
using UnityEngine;
using Xunit;

public class HoleTests
{
    /// <summary>
    /// Seed 7 gives the same course on every run. Every hole's water is set to WaterKind.Left
    /// before the layout of hole 0 is built from it.
    /// </summary>
    static IHoleLayout WaterHole()
    {
        var course = CourseGenerator.Create(new CourseRequest { holeCount = 9, seed = 7 });
        foreach (var hole in course.holes) hole.water = WaterKind.Left;
        return HoleLayouts.Create(course, 0);
    }

    [Fact]
    public void AHoleIsPlannedAndBuiltWithReedsAtItsWaterAndTreesOnlyOnWildGround()
    {
        IHoleLayout layout = WaterHole();
        HolePlan plan = HolePlanner.Plan(layout, null);
        Assert.Equal(1024, plan.Surfaces.GetLength(0));
        Assert.NotNull(plan.Ground);

        // Reeds stand on wild ground with water within a few metres.
        Assert.NotNull(plan.Reeds);
        // Metres per surface cell. For example, a 512 m terrain gives 0.5 m cells, so a reed at x
        // = 100 falls in column 200.
        float cell = layout.TerrainSize / 1024f;
        foreach (Vector3 reed in plan.Reeds.Positions)
        {
            var here = (SurfaceType)plan.Surfaces[(int)(reed.z / cell), (int)(reed.x / cell)];
            Assert.True(here == SurfaceType.Rough || here == SurfaceType.Native || here == SurfaceType.Water, here.ToString());
        }

        var trees = new HolePlanKit.Trees(new[] { "Pine", "Fir", "Oak", "Ash" }, new[] { 14f, 12f, 11f, 10f }, new[] { true, true, false, false });
        var dressing = TerrainDressing.PlanDressing(layout, plan.Surfaces, trees, grass: true);
        Assert.NotEmpty(dressing.Trees);
        foreach (var tree in dressing.Trees)
        {
            // Tree positions are fractions of the terrain rather than metres, so they are scaled
            // by 1024. The clamp keeps a position of exactly 1 from indexing 1024.
            var under = (SurfaceType)plan.Surfaces[Math.Min(1023, (int)(tree.position.z * 1024)), Math.Min(1023, (int)(tree.position.x * 1024))];
            Assert.NotEqual(SurfaceType.Fairway, under);
            Assert.NotEqual(SurfaceType.Green, under);
            Assert.NotEqual(SurfaceType.Water, under);
        }
        Assert.NotNull(dressing.RoughGrass);

        BuiltHole built = RuntimeHoleBuilder.Build(plan, ScriptableObject.CreateInstance<CourseKit>(), 1, DistanceUnit.Yards, TeeSet.Middle);
        Assert.NotNull(built.Terrain);
        Assert.Equal(layout, built.Layout);
        Assert.True((new Vector2(built.Pin.x, built.Pin.z) - layout.Pin).magnitude < 1f);
    }

    [Fact]
    public void LitterUnderATreeLiesOnRoughAndIsClearedFromABunker()
    {
        IHoleLayout layout = WaterHole();
        // Cover cells per side, counting both edges. For example, a 100 m terrain with a 2 m cell
        // would give 51.
        int count = Mathf.FloorToInt(layout.TerrainSize / ForestFloor.Cell) + 1;
        // A cell of the cover map, row by row, and where it stands.
        Vector2 At(int cell) => new Vector2(cell % count * ForestFloor.Cell, cell / count * ForestFloor.Cell);
        // Scans row by row for the first cell of the wanted surface outside buildings. It throws
        // rather than falling back to cell 0, so a course lacking that surface fails plainly.
        int Find(SurfaceType wanted)
        {
            for (int cell = 0; cell < count * count; cell++)
            {
                Vector2 at = At(cell);
                if (layout.SurfaceAt(at.x, at.y) == wanted && !layout.InBuilding(at.x, at.y)) return cell;
            }
            throw new InvalidOperationException(wanted + " not found");
        }
        // The same single tree, with a 4 m crown, is placed on a rough cell and then on a bunker
        // cell. Its needles must cover the first and be cleared from the second. The last array
        // receives the other cover, which is not checked.
        foreach (var (surface, kept) in new[] { (SurfaceType.Rough, true), (SurfaceType.Bunker, false) })
        {
            int cell = Find(surface);
            var needles = new float[count * count];
            ForestFloor.Covers(layout, new[] { new ForestFloor.Tree { At = At(cell), Crown = 4f, Kind = ForestFloor.Kind.Needles } }, count, needles, new float[count * count]);
            Assert.Equal(kept, needles[cell] > 0f);
        }
    }

    [Fact]
    public void EventPiecesKeepOffTheGreenAndStandInTheWayOnlyAcrossTheLine()
    {
        IHoleLayout layout = WaterHole();
        var placement = EventDressing.Plan(layout, new TreeInstance[0], null);
        Assert.NotNull(placement.Grandstand);
        Assert.NotEqual(SurfaceType.Green, layout.SurfaceAt(placement.Grandstand.Center.x, placement.Grandstand.Center.y));
        // With zero clearance, the grandstand still blocks its own centre.
        Assert.True(placement.Blocks(placement.Grandstand.Center, 0f));

        var site = new EventDressing.Site { Center = new Vector2(0, 50), HalfSize = new Vector2(5, 2) };
        // The site spans x from -5 to 5, so the line along x = 0 crosses it and the line along x =
        // 30 misses. The two-point form crosses the line at y = 40.
        Assert.True(EventDressing.InTheWay(site, new Vector2(0, 0), new Vector2(0, 100)));
        Assert.False(EventDressing.InTheWay(site, new Vector2(30, 0), new Vector2(30, 100)));
        Assert.True(EventDressing.InTheWay(new[] { new Vector2(-10, 40), new Vector2(10, 40) }, new Vector2(0, 0), new Vector2(0, 100)));
    }

    [Fact]
    public void AMappedHouseStandsLevelWithADriveToTheNearestRoad()
    {
        int n = 101; var heights = new float[n, n];
        // 5 m cells rising 0.1 m per column, so height grows eastward. At x = 212, column 42.4
        // stands near 24.24 m.
        for (int r = 0; r < n; r++) for (int c = 0; c < n; c++) heights[r, c] = 20 + c * 0.1f;
        var survey = new CourseSurvey { terrain = SurveyTerrain.FromHeights(0, 0, 5, heights) };
        survey.areas.Add(new SurveyArea { kind = SurveyAreaKind.Green, outline = "0,0 10,0 10,10" });
        survey.areas.Add(new SurveyArea { kind = SurveyAreaKind.Building, outline = "200,200 212,200 212,210 200,210" });
        survey.lines.Add(new SurveyLine { kind = SurveyLineKind.Road, points = "150,240 260,240" });

        var plans = SurveyBuildings.PlansOf(survey, 3, 2);
        var house = Assert.Single(plans);
        Assert.Equal(1, house.area);
        // Level at its highest corner: the ground rises eastward, 0.1 m a 5 m cell.
        Assert.Equal(SurveyedHoleLayout.SurveyHeightAt(survey, 212, 205), house.floor, 1);
        Assert.True(house.pitched);
        // The drive runs from the wall facing the road to the road itself.
        Assert.NotNull(house.drive);
        Assert.Equal(240, house.drive[house.drive.Length - 1].y, 3);
        Assert.True(house.drive[0].y > 205);
        Assert.Equal(2, house.trees.Length);
        Assert.All(house.trees, tree => Assert.True(tree.y < 205));

        var prepared = SurveyBuildings.Prepare(survey, 3, 2);
        Assert.NotEmpty(Assert.Single(prepared.Houses).Roof);
        SurveyBuildings.Forget();
    }

    [Fact]
    public void TheFairwayCameraSetsOffForABallAtRestBeforeItsSetOffTime()
    {
        Vector3 rest = new Vector3(0, 0, 3);
        // The ball rolls linearly from the origin to rest at z = 3, reaching it at t = 0.3. The
        // camera starts at z = -5 and must have moved forward by the end.
        FairwayFlight plan = FairwayFlight.Plan(Vector3.zero, rest, new Vector3(0, 2, -5), t => rest * (float)(t / 0.3), 0.1, 0.3,
            _ => 0f, _ => 0f, FairwayFlight.Shape.Chip);
        Assert.True(plan.Duration > plan.LeavesAt);
        Assert.True(plan.At(plan.Duration).z > -4);
    }
}
