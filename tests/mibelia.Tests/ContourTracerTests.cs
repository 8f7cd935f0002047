/*
 * Checks the binary image code used for contour finding. Draw builds a BinaryBitmap from rows of
 * '#' and '.', and Read turns one back into rows joined by '|'. The tests compare those strings,
 * or traced point lists, with expected values. Pixel access happens between Lock and Unlock: Draw
 * and Read wrap SetBit and CheckBit that way, and CalcBoundingBox is called the same way. The
 * tests cover outer and inner tracing, single pixels and one-pixel lines, 3x3 morphology, and the
 * byte-based bounding box.
 */
using System.Collections;
using System.Drawing;
using System.Linq;
using Snakes.ImageHandling;
using Xunit;

namespace mibelia.Tests
{
    public class ContourTracerTests
    {
        /// <summary>
        /// Clear(0) runs first, so only '#' pixels end up set. Rows shorter than the width, missing
        /// rows and empty strings all stay background.
        /// </summary>
        private static BinaryBitmap Draw(int width, int height, params string[] rows)
        {
            BinaryBitmap bitmap = new BinaryBitmap(width, height);
            bitmap.Lock();
            bitmap.Clear(0);
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                    if (rows[y][x] == '#')
                        bitmap.SetBit(x, y);
            bitmap.Unlock();
            return bitmap;
        }

        /// <summary>
        /// Reads rows top to bottom. For example, a 3x2 bitmap with only (1,0) set reads ".#.|...".
        /// </summary>
        private static string Read(BinaryBitmap bitmap)
        {
            bitmap.Lock();
            string s = string.Join("|", Enumerable.Range(0, bitmap.Bmp.Height).Select(y =>
                new string(Enumerable.Range(0, bitmap.Bmp.Width).Select(x => bitmap.CheckBit(x, y) ? '#' : '.').ToArray())));
            bitmap.Unlock();
            return s;
        }

        [Fact]
        public void TracesOuterAndInnerContourOfARing()
        {
            // The ring is the border of a 5x5 square from (1,1) to (5,5): 5*4-4 = 16 pixels,
            // around a 3x3 hole.
            BinaryBitmap ring = Draw(8, 7,
                "........",
                ".#####..",
                ".#...#..",
                ".#...#..",
                ".#...#..",
                ".#####..",
                "........");
            ContourTracer tracer = new ContourTracer();
            tracer.AssignBitmap(ring);
            tracer.FindContours();

            Assert.Single(tracer.OuterContours);
            Assert.Single(tracer.InnerContours);
            ArrayList outer = (ArrayList)tracer.OuterContours[0];
            ArrayList inner = (ArrayList)tracer.InnerContours[0];
            // Clockwise from the top-left pixel, every border pixel once.
            Assert.Equal(16, outer.Count);
            // Indexes 0 to 4 run along the top from (1,1) to (5,1), and index 5 turns down the
            // right side. The walk ends at index 15 with (1,2), just below the start.
            Assert.Equal(new Point(1, 1), outer[0]);
            Assert.Equal(new Point(2, 1), outer[1]);
            Assert.Equal(new Point(5, 1), outer[4]);
            Assert.Equal(new Point(5, 2), outer[5]);
            Assert.Equal(new Point(1, 2), outer[15]);
            // The hole's border starts at the last pixel before the hole, heading down.
            Assert.Equal(16, inner.Count);
            Assert.Equal(new Point(1, 2), inner[0]);
            Assert.Equal(new Point(1, 3), inner[1]);
            // MaxContourLength is the point count of the longest contour; outer and inner are both
            // 16.
            Assert.Equal(16, tracer.MaxContourLength);
        }

        [Fact]
        public void IsolatedPixelIsAOnePointContourAndALineIsWalkedBothWays()
        {
            // A lone pixel at (1,1), and a one-pixel-thick line from x=1 to x=4 in row 3.
            BinaryBitmap bitmap = Draw(8, 5,
                "........",
                ".#......",
                "........",
                ".####...",
                "........");
            ContourTracer tracer = new ContourTracer();
            tracer.AssignBitmap(bitmap);
            tracer.FindContours();

            // The lone pixel in row 1 is listed before the line in row 3, matching top-to-bottom
            // scanning.
            Assert.Equal(2, tracer.OuterContours.Count);
            Assert.Equal(new ArrayList { new Point(1, 1) }, (ArrayList)tracer.OuterContours[0]);
            ArrayList line = (ArrayList)tracer.OuterContours[1];
            // A one-pixel line has no separate inside, so the trace goes out 1,2,3,4 and back 3,2.
            // Middle pixels appear twice, and the closing return to x=1 is not repeated.
            Assert.Equal(new[] { 1, 2, 3, 4, 3, 2 }, line.Cast<Point>().Select(p => p.X).ToArray());
            // Neither shape encloses background, so there is no inner contour.
            Assert.Empty(tracer.InnerContours);
        }

        [Fact]
        public void ErodeDilateClosingAndOpeningUseTheThreeByThreeSquare()
        {
            string[] square =
            {
                "..........",
                ".#####....",
                ".#####....",
                ".#####....",
                ".#####....",
                ".#####....",
                "..........",
            };
            BinaryBitmap eroded = Draw(10, 7, square);
            // Erosion keeps a pixel only if its whole 3x3 neighbourhood is set, so the 5x5 square
            // at x 1..5, y 1..5 shrinks to x 2..4, y 2..4.
            eroded.Erode_Ones();
            Assert.Equal("..........|..........|..###.....|..###.....|..###.....|..........|..........", Read(eroded));

            BinaryBitmap dilated = Draw(10, 7, "..........", "..........", "..........", "....#.....");
            // Dilation sets the 3x3 around each set pixel, so the pixel at (4,3) grows to x 3..5,
            // y 2..4.
            dilated.Dilate_Ones();
            Assert.Equal("..........|..........|...###....|...###....|...###....|..........|..........", Read(dilated));
            // A row of whole bytes and a rest: its first column is no centre, as in any row.
            BinaryBitmap edge = Draw(20, 7, "", "", "", "#....#");
            // Width 20 is two whole bytes plus four bits. Of the pixels at x=0 and x=5, only x=5
            // spreads, to x 4..6 in rows 2..4, and the pixel at x=0 does not survive.
            edge.Dilate_Ones();
            Assert.Equal("....................|....................|....###.............|....###.............|....###.............|....................|....................", Read(edge));

            // Closing fills a one-pixel hole; opening removes a one-pixel speck and keeps the square.
            BinaryBitmap holed = Draw(10, 7, "..........", ".#####....", ".#####....", ".##.##....", ".#####....", ".#####....");
            // The hole at (3,3) is surrounded by set pixels, so after closing the result equals
            // the unbroken square.
            holed.Closing_Ones();
            Assert.Equal(string.Join("|", square), Read(holed));

            BinaryBitmap speck = Draw(10, 7, "..........", ".#####....", ".#####....", ".#####....", ".#####....", ".#####.#..");
            // The speck at (7,5) is a single pixel, so erosion removes it, and the following
            // dilation grows back only what survived, the square.
            speck.Opening_Ones();
            Assert.Equal(string.Join("|", square), Read(speck));
        }

        [Fact]
        public void BoundingBoxIsInBytesAndOneUnitLargerOnEachSide()
        {
            // One set pixel at x=24, y=5, in a 64-pixel row of 8 bytes.
            BinaryBitmap bitmap = Draw(64, 10, "", "", "", "", "", "........................#");
            bitmap.Lock();
            bitmap.CalcBoundingBox();
            bitmap.Unlock();
            // Pixel 24 lies in byte 3 of row 5.
            Assert.Equal(Rectangle.FromLTRB(2, 4, 5, 7), (Rectangle)bitmap.ForeGroundRectangle);
        }
    }
}
