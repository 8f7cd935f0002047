using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace Snakes.ImageHandling
{
    public class ContourPoint
    {
        public double X { get; set; }
        public double Y { get; set; }

        public ContourPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// A traced contour, or the corners the user confirmed for it.
    /// </summary>
    public class Contour
    {
        public List<ContourPoint> points = new List<ContourPoint>();

        public Contour()
        {
        }

        /// <summary>
        /// Takes a contour as ContourTracer lists it, one System.Drawing.Point per border pixel.
        /// </summary>
        public Contour(ArrayList tracedPoints)
        {
            foreach (Point p in tracedPoints)
                points.Add(new ContourPoint(p.X, p.Y));
        }

        public int Count()
        {
            return points.Count;
        }

        /// <summary>
        /// The mean of all points.
        /// </summary>
        public ContourPoint GetMidPoint()
        {
            double x = 0, y = 0;
            foreach (ContourPoint p in points)
            {
                x += p.X;
                y += p.Y;
            }
            return new ContourPoint(x / points.Count, y / points.Count);
        }
    }
}
