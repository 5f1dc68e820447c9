/*
 * Calls two ForestFunctions helpers directly, without the processor. One converts a latitude and
 * longitude into RT90 grid coordinates; the other splits a grid of stem cells into site index
 * areas.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BioMassFunctions;
using Xunit;

namespace BRINEZA.Tests
{
    public class ForestFunctionsTests
    {
        [Fact]
        public void Convert_RT90PutsASwedishPositionInTheRT90Grid()
        {
            double x = 0, y = 0, h = 0;

            // Converts latitude 59.3293 and longitude 18.0686; only coarse ranges of the result
            // are checked.
            Assert.True(new ForestFunctions().Convert_RT90(59.3293, 18.0686, ref x, ref y, ref h));

            Assert.InRange(x, 6100000, 7700000);
            Assert.InRange(y, 1200000, 1900000);
        }

        [Fact]
        public void GetSIAreasCoversTheGridWithoutOverlapEachAreaWithTheMinimumCount()
        {
            var stems = new Dictionary<Point, IList<int>>();
            for (int x = 0; x < 20; x++)
                for (int y = 0; y < 20; y++)
                    stems[new Point(x, y)] = new List<int> { stems.Count };

            // The 20 × 20 grid holds 400 cells with one stem index each, and x0 and y0 are left at
            // zero. With a minimum of 100 stems per area and no overlap, the grid can split into
            // at most four areas.
            List<IntRectangle> areas = new ForestFunctions().GetSIAreas(stems, new IntRectangle { x1 = 19, y1 = 19 }, 100, 0);

            Assert.True(areas.Count > 1);
            Assert.All(stems.Keys, cell => Assert.Single(areas, a => Inside(a, cell)));
            Assert.All(areas, a => Assert.True(stems.Keys.Count(cell => Inside(a, cell)) >= 100));
        }

        static bool Inside(IntRectangle area, Point cell)
        {
            return cell.X >= area.x0 && cell.X <= area.x1 && cell.Y >= area.y0 && cell.Y <= area.y1;
        }
    }
}
