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
		private int maxContourLength;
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

		/// <summary>
		/// The tracer keeps this reference and locks and unlocks the bitmap itself, so the caller
		/// must leave it unlocked. The visited map is cleared only here, so call this again before
		/// repeating FindContours; otherwise every pixel is already visited and nothing is found.
		/// </summary>
		public void AssignBitmap(BinaryBitmap bitmap)
		{
			this.unmodifiedRegion = bitmap;
			BinaryBitmap visited = new BinaryBitmap(this.unmodifiedRegion.Bmp.Width, bitmap.Bmp.Height);
			this.visitedRegion = visited;
			visited.Lock();
			this.visitedRegion.Clear(0);
			this.visitedRegion.Unlock();
			GC.KeepAlive(this);
		}

		public void FindContours()
		{
			this.innerContours.Clear();
			this.outerContours.Clear();
			ContourTracer.DirectionalPoint DP = new ContourTracer.DirectionalPoint();
			bool flag;
			int h = this.unmodifiedRegion.Bmp.Width;
			int h2 = this.unmodifiedRegion.Bmp.Height;
			this.maxContourLength = 0;
			this.unmodifiedRegion.Lock();
			this.visitedRegion.Lock();
			int y = 1;
			int x;
			while (y < h2 - 1)
			{
				// flag records whether the previous pixel in this row was set, and it resets at
				// each row.
				flag = false;
				x = 1;
				while (x < h - 1)
				{
					if (this.unmodifiedRegion.CheckBit(x, y))
					{
						// An unvisited background-to-foreground step starts an outer contour at
						// that pixel, heading +x.
						if (!flag && !this.visitedRegion.CheckBit(x, y))
						{
							DP.Pixel.X = x;
							DP.Pixel.Y = y;
							DP.Delta = 0;
							this.TraceOuterContour(DP);

                            int lastIndex = outerContours.Count - 1;
                            int currentMax = maxContourLength;
                            int contourLength = ((ArrayList)outerContours[lastIndex]).Count;
                            if (currentMax >= contourLength)
                            {
                                contourLength = currentMax;
                            }

                            maxContourLength = contourLength;
						}
						flag = true;
					}
					else
					{
						if (flag && !this.visitedRegion.CheckBit(x, y))
						{
							// An unvisited foreground-to-background step starts an inner contour
							// at the last foreground pixel, heading +y.
							DP.Pixel.X = x - 1;
							DP.Pixel.Y = y;
							DP.Delta = 1;
							this.TraceInnerContour(DP);

                            int lastIndex = innerContours.Count - 1;
                            int currentMax = maxContourLength;
                            int contourLength = ((ArrayList)innerContours[lastIndex]).Count;
                            if (currentMax >= contourLength)
                            {
                                contourLength = currentMax;
                            }

							maxContourLength = contourLength;
						}
						flag = false;
					}
					// Every scanned pixel is marked, so each contour start is taken at most once.
					this.visitedRegion.SetBit(x, y);
					x++;
				}
				y++;
			}
			this.unmodifiedRegion.Unlock();
			this.visitedRegion.Unlock();
			GC.KeepAlive(this);
		}

		private void TraceOuterContour(ContourTracer.DirectionalPoint start)
		{
			ArrayList value = new ArrayList();
			// The list is added before tracing, so it is the last entry, which FindContours reads
			// right afterwards.
			this.outerContours.Add(value);
			this.TraceContour(start, value);
		}

		private void TraceInnerContour(ContourTracer.DirectionalPoint start)
		{
			ArrayList value = new ArrayList();
			this.innerContours.Add(value);
			this.TraceContour(start, value);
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
		/// Tries Delta, Delta+1 and Delta+2, and never Delta+3, marking each background neighbour
		/// tested. On success it moves the point and keeps the direction that found the pixel.
		/// After three misses the pixel stays and Delta has advanced by 3 mod 4.
		/// </summary>
		private void FindSuccessor(ContourTracer.DirectionalPoint DP)
		{
			System.Drawing.Point point = default(System.Drawing.Point);
			int num = 0;
			while (true)
			{
				int delta = DP.Delta;
				System.Drawing.Size range = ContourTracer.delta[delta];
				point = DP.Pixel + range;
				if (this.unmodifiedRegion.CheckBit(point.X, point.Y))
				{
					break;
				}
				this.visitedRegion.SetBit(point.X, point.Y);
				DP.Delta = (DP.Delta + 1) % 4;
				num++;
				if (num >= 3)
				{
					GC.KeepAlive(this);
					return;
				}
			}
			DP.Pixel = point;
		}

		static ContourTracer()
		{
			// Index order is +x, +y, -x, -y, so Delta+1 turns clockwise in y-down image
			// coordinates.
			ContourTracer.delta = new System.Drawing.Size[4];
			System.Drawing.Size offset = new System.Drawing.Size(1, 0);
			ContourTracer.delta[0] = offset;
			offset = new System.Drawing.Size(0, 1);
			ContourTracer.delta[1] = offset;
			offset = new System.Drawing.Size(-1, 0);
			ContourTracer.delta[2] = offset;
			offset = new System.Drawing.Size(0, -1);
			ContourTracer.delta[3] = offset;
		}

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
