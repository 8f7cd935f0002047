/*
 * Collects the borders of set regions in a BinaryBitmap as lists of Points, keeping outer borders
 * apart from the borders of holes. AssignBitmap has to run first: it keeps the image and creates a
 * cleared visitedRegion of the same size. FindContours scans the rows and starts a trace at each
 * unvisited edge it meets. TraceContour then follows that border through FindSuccessor, which
 * marks traced and probed pixels in visitedRegion so that no border is started twice.
 */
using System;
using System.Collections;
using System.Drawing;

namespace Snakes.ImageHandling
{
    public partial class ContourTracer
	{
		private BinaryBitmap unmodifiedRegion;
		private BinaryBitmap visitedRegion;
		private ArrayList innerContours;
		private ArrayList outerContours;
		/// <summary>
		/// Point count of the longest contour found by the last FindContours.
		/// </summary>
		private int maxContourLength;
		/// <summary>
		/// Four steps indexed by direction: 0 is right, 1 down, 2 left and 3 up, with y growing
		/// downward, so adding 1 turns clockwise on screen.
		/// </summary>
		private static System.Drawing.Size[] delta;

		public ArrayList InnerContours
		{
			get
			{
				return this.innerContours;
			}
		}

		public ArrayList OuterContours
		{
			get
			{
				return this.outerContours;
			}
		}

		public int MaxContourLength
		{
			get
			{
				return this.maxContourLength;
			}
		}

		public ContourTracer()
		{
			this.unmodifiedRegion = null;
			this.visitedRegion = null;
			this.innerContours = new ArrayList();
			this.outerContours = new ArrayList();
		}

		public void AssignBitmap(BinaryBitmap bitmap)
		{
			this.unmodifiedRegion = bitmap;
			this.visitedRegion = new BinaryBitmap(this.unmodifiedRegion.Bmp.Width, bitmap.Bmp.Height);
			this.visitedRegion.Lock();
			// The visited marks are cleared only here, not at each FindContours.
			this.visitedRegion.Clear(0);
			this.visitedRegion.Unlock();
		}

		/// <summary>
		/// Scans x and y from 1 to size - 2. A change from unset to set at an unvisited pixel
		/// starts an outer contour heading right. A change from set to unset at an unvisited pixel
		/// starts an inner contour from the set pixel before it, heading down. Both images stay
		/// locked for the whole scan, which the traces rely on.
		/// </summary>
		public void FindContours()
		{
			this.innerContours.Clear();
			this.outerContours.Clear();
			ContourTracer.DirectionalPoint DP = new ContourTracer.DirectionalPoint();
			bool previousSet;
			int width = this.unmodifiedRegion.Bmp.Width;
			int height = this.unmodifiedRegion.Bmp.Height;
			this.maxContourLength = 0;
			this.unmodifiedRegion.Lock();
			this.visitedRegion.Lock();
			int y = 1;
			int x;
			while (y < height - 1)
			{
				// previousSet records whether the previous pixel in this row was set, and it resets
				// at each row.
				previousSet = false;
				x = 1;
				while (x < width - 1)
				{
					if (this.unmodifiedRegion.CheckBit(x, y))
					{
						if (!previousSet && !this.visitedRegion.CheckBit(x, y))
						{
							DP.Pixel.X = x;
							DP.Pixel.Y = y;
							DP.Delta = 0;
							this.TraceOuterContour(DP);

                            // The trace has just appended its list, so the last entry is that
                            // contour.
                            maxContourLength = Math.Max(maxContourLength, ((ArrayList)outerContours[outerContours.Count - 1]).Count);
						}
						previousSet = true;
					}
					else
					{
						if (previousSet && !this.visitedRegion.CheckBit(x, y))
						{
							DP.Pixel.X = x - 1;
							DP.Pixel.Y = y;
							DP.Delta = 1;
							this.TraceInnerContour(DP);

                            maxContourLength = Math.Max(maxContourLength, ((ArrayList)innerContours[innerContours.Count - 1]).Count);
						}
						previousSet = false;
					}
					// Every scanned pixel is marked after its test, whatever its value.
					this.visitedRegion.SetBit(x, y);
					x++;
				}
				y++;
			}
			this.unmodifiedRegion.Unlock();
			this.visitedRegion.Unlock();
		}

		private void TraceOuterContour(ContourTracer.DirectionalPoint start)
		{
			ArrayList contour = new ArrayList();
			this.outerContours.Add(contour);
			this.TraceContour(start, contour);
		}

		private void TraceInnerContour(ContourTracer.DirectionalPoint start)
		{
			ArrayList contour = new ArrayList();
			this.innerContours.Add(contour);
			this.TraceContour(start, contour);
		}

		/// <summary>
		/// Follows the border of the region from start with four neighbours, adding each border
		/// pixel and marking it visited. Each search after a step starts at (Delta + 3) % 4, so the
		/// background stays on the left. Tracing stops back at the start pixel when the next step
		/// would repeat the first one; an isolated pixel is a one-point contour.
		/// </summary>
		private void TraceContour(ContourTracer.DirectionalPoint start, ArrayList contour)
		{
			System.Drawing.Point first = start.Pixel;
			// A fresh DirectionalPoint, so FindSuccessor's changes do not touch the caller's
			// start.
			ContourTracer.DirectionalPoint DP = new ContourTracer.DirectionalPoint();
			DP.Pixel = first;
			DP.Delta = start.Delta;
			contour.Add(first);
			this.visitedRegion.SetBit(first.X, first.Y);
			this.FindSuccessor(DP);
			if (DP.Pixel == first)
				return;
			System.Drawing.Point second = DP.Pixel;
			System.Drawing.Point current = first;
			while (true)
			{
				// An unchanged Pixel means FindSuccessor gave up after three misses, leaving Delta
				// at the untried fourth direction. The +3 below starts the next search two turns
				// on. For example, if it tried 0, 1 and 2, the next search tries 2 and then 3.
				if (DP.Pixel != current)
				{
					if (current == first && DP.Pixel == second && contour.Count > 1)
					{
						// The start pixel was added again on arrival; it already opens the list.
						contour.RemoveAt(contour.Count - 1);
						break;
					}
					current = DP.Pixel;
					contour.Add(current);
					this.visitedRegion.SetBit(current.X, current.Y);
				}
				DP.Delta = (DP.Delta + 3) % 4;
				this.FindSuccessor(DP);
			}
		}

		/// <summary>
		/// Tries DP.Delta first and turns clockwise after each miss, marking each missed background
		/// pixel visited. That marking is what later keeps FindContours from restarting a hole's
		/// border. On a hit it moves DP to that pixel and keeps the direction taken. After three
		/// misses it returns with Pixel unchanged.
		/// </summary>
		private void FindSuccessor(ContourTracer.DirectionalPoint DP)
		{
			Point point;
			int misses = 0;
			while (true)
			{
				point = DP.Pixel + ContourTracer.delta[DP.Delta];
				if (this.unmodifiedRegion.CheckBit(point.X, point.Y))
				{
					break;
				}
				this.visitedRegion.SetBit(point.X, point.Y);
				DP.Delta = (DP.Delta + 1) % 4;
				misses++;
				if (misses >= 3)
				{
					return;
				}
			}
			DP.Pixel = point;
		}

		static ContourTracer()
		{
			ContourTracer.delta = new Size[4];
			ContourTracer.delta[0] = new Size(1, 0);
			ContourTracer.delta[1] = new Size(0, 1);
			ContourTracer.delta[2] = new Size(-1, 0);
			ContourTracer.delta[3] = new Size(0, -1);
		}

        /// <summary>
        /// A class, not a struct, so FindSuccessor's changes reach the caller through the shared
        /// reference.
        /// </summary>
        private class DirectionalPoint
        {
            public Point Pixel;
            public int Delta;

            public DirectionalPoint()
            {
            }
        }
    }
}
