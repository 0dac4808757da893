/*
 * Pins down the daylight, grid-distance and tee-height helpers in Core with small numeric cases.
 * It checks the golden-hour clock time and its shift with the second FromSettings argument. It
 * checks the squared distance field over a boolean grid. It checks how sanitized tee heights fall
 * back to a given default by club category.
 */
using LannoRex.Core;
using Xunit;

namespace LannoRex.Core.Tests
{
    public sealed class ConditionsTests
    {
        [Fact]
        public void GoldenHourFallsLaterInTheNorthernSummer()
        {
            var settings = new LannoRexSettings { dayTime = DayTime.GoldenHour };
            double chosen = PlayingConditions.FromSettings(settings).hour;
            double north = PlayingConditions.FromSettings(settings, 60).hour;

            Assert.InRange(chosen, 19.7, 19.9);
            Assert.True(north > chosen && north <= 20.0);
            Assert.Equal(chosen, CourseConditionValues.Hour(DayTime.GoldenHour), 9);
            Assert.Equal(19.0, DayLight.GoldenHourClock(89, 172, 6, 20), 9);
            Assert.Equal(DayLight.LowestDrawnDegrees, DayLight.DrawnSunDegrees(-3, false));
            Assert.Equal(DayLight.GoldenHourDegrees, DayLight.DrawnSunDegrees(30, true));
            Assert.True(DayLight.GrazingLift(5) > DayLight.GrazingLift(45));
        }

        [Fact]
        public void GridDistanceIsTheSquaredDistanceToTheNearestSetCell()
        {
            // A grid 5 wide and 4 tall stored row-major, index = row × 5 + column, with only row
            // 1, column 1 set.
            var set = new bool[5 * 4];
            set[1 * 5 + 1] = true;
            float[] squared = GridDistance.Squared(set, 5, 4);

            Assert.Equal(0f, squared[1 * 5 + 1]);
            Assert.Equal(1f, squared[1 * 5 + 2]);
            // Cell 0 is one row and one column from the set cell: 1² + 1² = 2.
            Assert.Equal(2f, squared[0]);
            // Row 3, column 4 is 2 rows and 3 columns away: 2² + 3² = 4 + 9 = 13.
            Assert.Equal(9f + 4f, squared[3 * 5 + 4]);
            // With no cell set, every entry holds GridDistance.None.
            Assert.Equal(GridDistance.None, GridDistance.Squared(new bool[6], 3, 2)[5]);
        }

        [Fact]
        public void TeeHeightsFallBackToTheDefaultsByClub()
        {
            // Sanitize turns the 5 m driver height into -1 and returns true here, while the 0.0127
            // wood height is kept.
            var player = new PlayerProfile { teeDriverMeters = 5, teeWoodMeters = 0.0127 };
            Assert.True(player.Sanitize(1));

            Assert.Equal(-1, player.teeDriverMeters);
            // A -1 height falls back to the default passed in. The hybrid takes the wood height, a
            // wedge gets 0, and a putter gets null, meaning no tee.
            Assert.Equal(0.05, TeeHeights.For(player, ClubCategory.Driver, 0.05));
            Assert.Equal(0.0127, TeeHeights.For(player, ClubCategory.Hybrid, 0.05));
            Assert.Equal(0.0, TeeHeights.For(player, ClubCategory.Wedge, 0.05));
            Assert.Null(TeeHeights.For(player, ClubCategory.Putter, 0.05));
        }
    }
}
