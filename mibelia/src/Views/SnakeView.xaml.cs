/*
 * Lets the user edit a four-corner polygon drawn over a zoomable, scrollable image. Points in
 * Snake.Points are held in image coordinates. Mouse input is mapped back into them through
 * DPIRetransformedPoint. DrawPolygon maps them forward by zoom and DPI into crosses and gapped
 * edges, added as Line children of GridSV and kept in _currentPolygon so each redraw first removes
 * the previous set. A left drag moves the corner nearest the mouse. Scroll, wheel and
 * middle-button handlers keep zoom, panning and the overview marker rectangle in step, and caught
 * errors go to the log text box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Shapes;

using System.Windows.Data;
using System.Windows.Interop;


using mibelia;
using mibelia.Views.Helpers;

namespace mibelia.Views
{
    /// <summary>
    /// Interaction logic for SnakeView
    /// </summary>
    public partial class SnakeView : UserControl
    {
        public SnakeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Appends to the log box, silently doing nothing when the box or its text is missing or
        /// the assignment throws, so logging never breaks the caller's own error handling.
        /// </summary>
        void _appendLogText(string text)
        {
            if (this.textBoxLog==null)
                return;

            if (this.textBoxLog.Text == null)
                return;

            try
            {
                this.textBoxLog.Text += text;
            }
            catch
            {
                // for any reason the Application.Current.Dispatcher may complain - let it be
            }
        }

        private void buttonTextBoxLogClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.textBoxLog.Text = string.Empty;
            }
            catch
            {
                // best effort; nothing to do
            }

        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            // Keeps the newest log line in view after each append.
            tb.ScrollToEnd();
        }

        /// <summary>
        /// Scales p to unit length by dividing by its distance from the origin; a zero vector gives
        /// NaN components.
        /// </summary>
        private Point Normalize(Point p)
        {
            return new Point(p.X / DistanceBetween(p, new Point(0, 0)), p.Y / DistanceBetween(p, new Point(0, 0)));
        }

        /// <summary>
        /// Returns the cosine of the angle between the two vectors, not the angle: the dot product
        /// of their unit vectors, e.g. (1,0) and (1,1) give about 0.707.
        /// </summary>
        private double AngleBetween(Point p1, Point p2)
        {
            Point p1Norm = Normalize(p1);
            Point p2Norm = Normalize(p2);
            return p1Norm.X * p2Norm.X + p1Norm.Y * p2Norm.Y;
        }

        private double DistanceBetween(Point p1, Point P2)
        {
            return Math.Sqrt(Math.Pow(p1.X - P2.X, 2) + Math.Pow(p1.Y - P2.Y, 2));
        }

        List<double> getSystemDPI()
        {
            List<double> dpiList = new List<double>();

            // The device transform's M11/M22 are the main window's scale from device-independent
            // units to pixels, e.g. 1.5 at 144 DPI.
            Matrix m = PresentationSource.FromVisual(Application.Current.MainWindow).CompositionTarget.TransformToDevice;
            DisplayDPIHelper helper = new DisplayDPIHelper();
            List<uint> outDPI = helper.GetDpiForWindow(((HwndSource)PresentationSource.FromVisual(this)).Handle);
            // The helper's values are divided by that scale, e.g. 144 / 1.5 = 96. A zero or
            // negative scale keeps the raw values so nothing is divided by zero.
            if (m.M11 > 0.0 && m.M22 > 0.0)
            {
                dpiList.Add(outDPI[0] / m.M11);//scaled DPI
                dpiList.Add(outDPI[1] / m.M22);//scaled DPI
            }
            else
            {
                dpiList.Add(outDPI[0]);//scaled DPI
                dpiList.Add(outDPI[1]);//scaled DPI
            }
            return dpiList;
        }

        List<double> getImageDPI(System.Windows.Controls.Image image)
        {
            List<double> dpiList = new List<double>();

            // Only a BitmapImage source is supported; any other source type leaves imageBitmap
            // null and the next line throws.
            var imageBitmap = image.Source as System.Windows.Media.Imaging.BitmapImage;
            dpiList.Add(imageBitmap.DpiX);
            dpiList.Add(imageBitmap.DpiY);
            return dpiList;
        }

        /// <summary>
        /// Converts image coordinates to displayed coordinates by the system-to-image DPI ratio,
        /// e.g. x = 100 with a 72 DPI image on a 96 DPI system gives 100 × 96 / 72 ≈ 133.3.
        /// DPIRetransformedPoint is its exact inverse.
        /// </summary>
        private Point DPITransformedPoint(Point p)
        {
            List<double> dpiListSystem = getSystemDPI();
            List<double> dpiListImage = getImageDPI(this.ZoomableImage);
            var retP = new Point();
            retP.X = p.X * dpiListSystem[0] / dpiListImage[0];
            retP.Y = p.Y * dpiListSystem[1] / dpiListImage[1];
            return retP;
        }

        private Point DPIRetransformedPoint(Point p)
        {
            List<double> dpiListSystem = getSystemDPI();
            List<double> dpiListImage = getImageDPI(this.ZoomableImage);
            var retP = new Point();
            retP.X = p.X / dpiListSystem[0] * dpiListImage[0];
            retP.Y = p.Y / dpiListSystem[1] * dpiListImage[1];
            return retP;
        }

        private Point ZoomAndDPITransformedPoint(Point p)
        {
            // Zero zoom is rejected here so a collapsed polygon is never drawn.
            if (this.Zoom.Value == 0)
                throw new ArgumentException("CalculateLineCross: Zoom.Value == 0", "Zoom.Value");

            // Zoom is applied before the DPI ratio; both are plain multiplications, so the order
            // does not change the result.
            Point pZoomed = new Point(p.X * this.Zoom.Value, p.Y * this.Zoom.Value);

            return DPITransformedPoint(pZoomed);
        }

        private int Orientation(Point p1, Point p2, Point p)
        {
            double val;

            if (p1 == p2)
                throw new ArgumentException("Orientation: line p1-->p2 required but p1 == p2", "p1==p2");

            // This is the z component of the cross product of p1→p2 and p1→p, e.g. p1=(0,0),
            // p2=(1,0), p=(0,1) gives 1 and so returns -1; the sign alone selects the result.
            val= (p2.X - p1.X) * (p.Y - p1.Y) - (p.X - p1.X) * (p2.Y - p1.Y);
            if (val > 0)
                return -1; // Counter clock wise
            else if (val < 0)
                return 1; // Clock wise
            else
                return 0; // Colinear
        }

        /// <summary>
        /// Gift-wrapping hull: from the leftmost point it repeatedly picks the point that leaves no
        /// other point on the positive-Orientation side, until it wraps back to the start. The
        /// result holds only hull vertices in walk order, so an interior point drops out and the
        /// count can fall below the input's.
        /// </summary>
        private PointCollection CalculateConvexHull(List<Point> points)
        {
            if (points == null)
                throw new ArgumentException("CalculateConvexHull: point set required", "points");

            if (points.Count < 3)
                throw new ArgumentException("CalculateConvexHull: at least 3 points required", "points");

            PointCollection retPoints = new PointCollection();
            // The first point with the smallest X starts the walk; that point is always on the
            // hull.
            Point startPoint = points.Where(p => p.X == points.Min(min => min.X)).First();
            Point narrowestPoint;

            do
            {
                retPoints.Add(startPoint);
                narrowestPoint = points[0];

                for (int i = 1; i < points.Count; ++i)
                {
                    // Any candidate that is still the start point is replaced unconditionally,
                    // since Orientation rejects a zero-length line. Collinear points (Orientation
                    // 0) never replace the candidate.
                    if (startPoint == narrowestPoint || Orientation(startPoint, narrowestPoint, points[i]) > 0)
                    {
                        narrowestPoint = points[i];
                    }
                }

                startPoint = narrowestPoint;
            } while (narrowestPoint != retPoints[0]);

            return retPoints;
        }

        /// <summary>
        /// Linear scan by Euclidean distance. An empty collection returns 0, and ties keep the
        /// lowest index because the comparison is strict.
        /// </summary>
        private int FindClosestPointIdx(PointCollection points, Point point)
        {
            int closestPointIdx;
            double minDist;
            double newDist;

            if (points == null)
                throw new ArgumentException("FindClosestPointIdx:  point set required", "points");

            closestPointIdx = 0;
            minDist = double.MaxValue;

            for (int i = 0; i < points.Count; ++i)
            {
                newDist = this.DistanceBetween(points[i], point);
                if (newDist < minDist)
                {
                    closestPointIdx = i;
                    minDist = newDist;
                }
            }

            return closestPointIdx;
        }

        /// <summary>
        /// Moves the corner nearest the mouse to the mouse position and returns the points in hull
        /// order when they still form a four-vertex convex hull.
        /// </summary>
        private PointCollection AdjustQuad(PointCollection oldQuad, Point mousePoint)
        {
            PointCollection retQuad;
            PointCollection mqQuad;
            int closestPointIdx;

            if (oldQuad == null)
                throw new ArgumentException("AdjustQuad: oldQuad == null", "oldQuad");

            if (oldQuad.Count != 4)
                throw new ArgumentException("AdjustQuad: 4 points required", "oldQuad");

            retQuad = new PointCollection();
            mqQuad = new PointCollection();

            try
            {
                closestPointIdx = FindClosestPointIdx(oldQuad, mousePoint);
                // This edits oldQuad itself, so even when the hull check fails, the returned
                // oldQuad already contains the moved point in its previous order.
                oldQuad[closestPointIdx] = mousePoint;
                mqQuad = CalculateConvexHull(oldQuad.ToList());
                // Fewer than four hull vertices means the moved corner made the shape non-convex
                // or collinear, so the reordered hull is not used.
                if(mqQuad.Count==4)
                    return mqQuad;
            }
            catch (Exception e)
            {
                _appendLogText(string.Format("AdjustQuad: Exception: {0}",
                    e.Message));
                // The message is logged and then rethrown, so callers still see the failure.
                throw;
            }
            return oldQuad;
        }

        /// <summary>
        /// Builds an X of two diagonal lines centred on p, each spanning crossSize in both axes.
        /// For p = (100,100) and size 15, l1 runs (92.5,92.5)→(107.5,107.5) and l2 runs
        /// (107.5,92.5)→(92.5,107.5).
        /// </summary>
        Collection<Line> CalculateLineCross(Point p, double crossSize, Brush brush)
        {
            Collection<Line> retVal;
            Point old;
            Point p1;
            Point p2;
            Line l1;
            Line l2;

            if (brush == null)
                throw new ArgumentException("CalculateLineCross: Brush brush required", "brush");
            
            if (crossSize == 0)
                throw new ArgumentException("CalculateLineCross: crossSize == 0", "crossSize");

            retVal = new Collection<Line>();
            old = new Point(p.X, p.Y);

            p1 = new Point(old.X - crossSize / 2, old.Y - crossSize / 2);
            p2 = new Point(p1.X + crossSize, p1.Y + crossSize);

            l1 = new Line();
            l2 = new Line();

            l1.Stroke = l2.Stroke = brush;
            l1.StrokeThickness = l2.StrokeThickness = 1;

            l1.X1 = p1.X;
            l1.X2 = p2.X;
            l1.Y1 = p1.Y;
            l1.Y2 = p2.Y;

            l2.X1 = p1.X + crossSize;
            l2.X2 = p1.X;
            l2.Y1 = p1.Y;
            l2.Y2 = p2.Y;

            retVal.Add(l1);
            retVal.Add(l2);

            return retVal;
        }

        /// <summary>
        /// Produces every Line of the display: one cross per transformed point, with the
        /// currentPoint cross in currentBrush, then one edge per consecutive pair, including a
        /// closing edge from the last point back to the first. Each edge is shortened at both ends
        /// by gapSize so it stops short of the crosses.
        /// </summary>
        Collection<Line> CalculatePolygon(PointCollection points, int currentPoint, Brush normalBrush, Brush currentBrush)
        {
            PointCollection transformedP;
            double crossSize;
            Collection<Line> allLines;
            Collection<Line> tempLines;
            double gapSize;

            if (points == null || points.Count < 4)
                throw new ArgumentException("CalculatePolygon: at least 4 points required", "points");

            if (normalBrush == null)
                throw new ArgumentException("CalculatePolygon: Brush required", "normalBrush");

            if (currentBrush == null)
                throw new ArgumentException("CalculatePolygon: Brush required", "currentBrush");

            if (currentPoint < 0 || currentPoint >= points.Count)
                throw new ArgumentException("CalculatePolygon: currentPoint out of range", "currentPoint");

            transformedP = new PointCollection();

            foreach (Point p in points)
            {
                transformedP.Add(ZoomAndDPITransformedPoint(p));
            }

            // calculate line cross size
            crossSize = CROSS_SIZE * this.Zoom.Value;

            allLines = new Collection<Line>();

            foreach (Point p in transformedP)
            {
                // The comparison is by value, so any other point with identical coordinates is
                // also drawn with currentBrush.
                if(p == transformedP[currentPoint])
                    tempLines = CalculateLineCross(p, crossSize, currentBrush);
                else
                    tempLines = CalculateLineCross(p, crossSize, normalBrush);
                foreach (Line l in tempLines)
                {
                    allLines.Add(l);
                }
                // Only the temporary collection is cleared; the Line objects are already held by
                // allLines.
                tempLines.Clear();
            }

            // calculate the quad gap
            gapSize = 1.5 * crossSize;

            for (int i = 0; i < transformedP.Count; ++i)
            {
                Line l = new Line();
                l.Stroke = Brushes.LightSkyBlue;
                l.StrokeThickness = 1;

                Point p1 = transformedP[i];
                Point p2 = i < transformedP.Count - 1 ? transformedP[i + 1] : transformedP[0];

                Point diff = new Point(p2.X - p1.X, p2.Y - p1.Y);
                Point xAxis = new Point(1, 0);
                Point yAxis = new Point(0, 1);

                // These cosines are the edge's unit direction (dx/len, dy/len), so the offsets
                // below move each endpoint gapSize along the edge. For example, with zoom 1 the
                // gap is 22.5, and an edge (0,0)→(100,0) is drawn from 22.5 to 77.5. A zero-length
                // edge gives NaN coordinates.
                double   cosXalpha = AngleBetween(xAxis, diff);
                double   cosYalpha = AngleBetween(diff, yAxis);

                l.X1 = p1.X + cosXalpha * gapSize;
                l.Y1 = p1.Y + cosYalpha * gapSize;
                l.X2 = p2.X - cosXalpha * gapSize;
                l.Y2 = p2.Y - cosYalpha * gapSize;

                allLines.Add(l);
            }

            return allLines;
        }

        /// <summary>
        /// Replaces the lines currently in grid with a fresh drawing of points. Null or
        /// non-four-point input only clears the old lines, which is how onSnakeUpdated empties the
        /// display.
        /// </summary>
        void DrawPolygon(Grid grid, PointCollection points, int currentPoint, Brush normalBrush, Brush currentBrush)
        {
            if (grid == null)
                throw new ArgumentException("DrawPolygon: grid to render to required", "grid");

            if (normalBrush == null)
                throw new ArgumentException("DrawPolygon: Brush required", "normalBrush");

            if (currentBrush == null)
                throw new ArgumentException("DrawPolygon: Brush required", "currentBrush");

            // The index check applies only when there are points, so an empty or null list passes
            // with any currentPoint.
            if (points?.Count > 0 && (currentPoint < 0 || currentPoint >= points?.Count))
                throw new ArgumentException("DrawPolygon: currentPoint out of range", "currentPoint");

            // While the control is hidden, the return happens before removal, so lines from the
            // last visible draw stay in the grid.
            if (this.IsVisible == false)
                return;

            foreach (Line l in _currentPolygon)
            {
                grid.Children.Remove(l);
            }

            _currentPolygon.Clear();

            if (points?.Count == 4)
            {
                try
                {
                    // _currentPolygon is replaced only on success. If CalculatePolygon throws, the
                    // field keeps the just-cleared collection and nothing stays drawn.
                    _currentPolygon = this.CalculatePolygon(points, currentPoint, normalBrush, currentBrush);
                    if (_currentPolygon.Count > 0)
                    {
                        foreach (Line l in _currentPolygon)
                        {
                            grid.Children.Add(l);
                        }
                    }
                }
                catch (Exception e)
                {
                    _appendLogText(string.Format("DrawPolygon: Exception: {0}", e.Message));
                    throw;
                }
            }
        }

        void ManipulatePolygon(System.Windows.Input.MouseEventArgs e)
        {
            // Dragging needs a full quad; with fewer points the mouse is ignored.
            if (this.Snake.Points.Count < 4)
                return;

            try
            {
                Point mousePoint = e.GetPosition(ZoomableImage);
                    
                // The position relative to ZoomableImage is only DPI-converted back into image
                // coordinates; no zoom division is applied here.
                Point dpiRetransfPoint = DPIRetransformedPoint(mousePoint);

                this.Snake.Points = AdjustQuad(this.Snake.Points, dpiRetransfPoint);
                // Recomputed after AdjustQuad because the hull can reorder the points, which
                // changes the moved corner's index.
                _currentPoint = FindClosestPointIdx(this.Snake.Points, dpiRetransfPoint);

                this.DrawPolygon(GridSV, this.Snake.Points, _currentPoint, _normalBrush, _activeBrush);

                TBMouseCoords.Text = string.Format("Click Coordinates: [{0} ; {1}] Current: {2}", Math.Round(dpiRetransfPoint.X), Math.Round(dpiRetransfPoint.Y), _currentPoint);
            }
            catch (Exception ex)
            {
                _appendLogText(string.Format("ManipulatePolygon: Exception: {0}", ex.Message));
            }


        }

        void OnScollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                // A changed extent means the content was resized (e.g. by zooming). The saved
                // relative centre is then restored, e.g. 0.5 × 2000 − 0.5 × 400 = 800 as the new
                // horizontal offset. Otherwise the current centre is recorded as a fraction of the
                // extent.
                if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
                {
                    ScrollViewer scrollViewer = (ScrollViewer)sender;
                    scrollViewer.ScrollToHorizontalOffset(Math.Max(_RelScrollX * e.ExtentWidth - 0.5 * e.ViewportWidth, 0));
                    scrollViewer.ScrollToVerticalOffset(Math.Max(_RelScrollY * e.ExtentHeight - 0.5 * e.ViewportHeight, 0));
                }
                else
                {
                    if (e.ExtentWidth > 0)
                        _RelScrollX = (e.HorizontalOffset + 0.5 * e.ViewportWidth) / e.ExtentWidth;
                    if (e.ExtentHeight > 0)
                        _RelScrollY = (e.VerticalOffset + 0.5 * e.ViewportHeight) / e.ExtentHeight;
                }

                // Guards the divisions below; this also writes 1 back into the zoom control.
                if (this.Zoom.Value == 0)
                    this.Zoom.Value = 1;

                // The overview marker shows the visible region in unzoomed units, e.g. an 800-wide
                // viewport at zoom 2 covers 400, clipped to the overview canvas size.
                double width  = this.ScrollViewer_ZommableImage.ViewportWidth  / this.Zoom.Value;
                double height = this.ScrollViewer_ZommableImage.ViewportHeight / this.Zoom.Value;

                if (width > CanvOverallImage.ActualWidth)
                    width = CanvOverallImage.ActualWidth;

                this.HRect.Width = width;

                if (height > CanvOverallImage.ActualHeight)
                    height = CanvOverallImage.ActualHeight;

                this.HRect.Height = height;

                this.HRect.Width = width;

                // The marker is placed at the content offset divided by zoom, the visible region's
                // origin in the same unzoomed units.
                this.HRect.RenderTransform = new TranslateTransform(this.ScrollViewer_ZommableImage.ContentHorizontalOffset / this.Zoom.Value,
                    this.ScrollViewer_ZommableImage.ContentVerticalOffset / this.Zoom.Value);
            }
            catch (Exception ex)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", ex.Message));
            }
        }

        void OnOverallImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point p = e.GetPosition(CanvOverallImage);
                // Centres the main view on the clicked overview point. The point and the half
                // marker size are in image units, so both are scaled by the zoom.
                ScrollViewer_ZommableImage.ScrollToHorizontalOffset((p.X - HRect.Width / 2) * Zoom.Value);
                ScrollViewer_ZommableImage.ScrollToVerticalOffset((p.Y - HRect.Height / 2) * Zoom.Value);
            }
        }

        private void OnZoomableImage_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    this.ManipulatePolygon(e);
                }

                if (e.MiddleButton == MouseButtonState.Pressed)
                {
                    Point actualPos = e.GetPosition(ScrollViewer_ZommableImage);

                    // Middle-button drag pans by the raw mouse movement since _oldMousePos,
                    // measured against the scroll viewer so the image moving under the cursor does
                    // not change the delta.
                    double horizontalScaler = getImageDPI(ZoomableImage)[0] / getSystemDPI()[0];
                    double verticalScaler = getImageDPI(ZoomableImage)[1] / getSystemDPI()[1];

                    double hShift = (actualPos.X - _oldMousePos.X);
                    double vShift = (actualPos.Y - _oldMousePos.Y);

                    // Updated before scrolling so the next move event measures only its own delta.
                    _oldMousePos = actualPos;

                    ScrollViewer_ZommableImage.ScrollToHorizontalOffset(ScrollViewer_ZommableImage.HorizontalOffset - hShift);
                    ScrollViewer_ZommableImage.ScrollToVerticalOffset(ScrollViewer_ZommableImage.VerticalOffset - vShift);
                }
            }
            catch (Exception ex)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", ex.Message));
            }
        }

        private void OnZoomableImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A left click moves a corner at once, the same as a left drag.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    this.ManipulatePolygon(e);
                }

                if (e.MiddleButton == MouseButtonState.Pressed)
                {
                    // Records the pan start point and captures the mouse so move events keep
                    // arriving while the middle button is held.
                    _oldMousePos = e.GetPosition(ScrollViewer_ZommableImage);
                    ZoomableImage.CaptureMouse();
                    _imageHeight = ScrollViewer_ZommableImage.ActualHeight;
                }
            }
            catch (Exception ex)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", ex.Message));
            }
        }

        private void OnZoomableImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Capture is released once the middle button is up.
                if (e.MiddleButton == MouseButtonState.Released)
                {
                    ZoomableImage.ReleaseMouseCapture();
                }
            }
            catch (Exception ex)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", ex.Message));
            }
        }

        private void OnZoomableImage_MouseLeave(object sender, MouseEventArgs e)
        {
            ZoomableImage.ReleaseMouseCapture();
        }

        /// <summary>
        /// Computes the zoom at which the whole image fits the viewer: the smaller of the width and
        /// height ratios. For example, an 800×600 viewer and a 1600×1600 image give 0.5 and 0.375,
        /// so 0.375. It raises the current zoom to at least that and uses it as the minimum.
        /// </summary>
        private void OnScrollViewer_ZommableImageLayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                double widthMaximum = this.ScrollViewer_ZommableImage.ActualWidth / this.ZoomableImage.Source.Width;
                double heightMaximum = this.ScrollViewer_ZommableImage.ActualHeight / this.ZoomableImage.Source.Height;

                double hMaximum = widthMaximum;
                if (hMaximum > heightMaximum)
                    hMaximum = heightMaximum;

                if (this.Zoom.Value < hMaximum)
                    this.Zoom.Value = hMaximum;
                this.Zoom.Minimum = hMaximum;
            }
            catch
            {
                // Any failure here, such as no image source or zero source size, falls back to a
                // fixed 0.1 minimum.
                this.Zoom.Minimum = 0.1d;
            }
        }

        private void OnZoomValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Nothing can be drawn until Snake is set.
            if (this.Snake == null)
                return;

            try
            {
                // Redraws because the crosses, gaps and transformed points all depend on the zoom.
                this.DrawPolygon(GridSV, this.Snake.Points, _currentPoint, _normalBrush, _activeBrush);
            }
            catch (Exception ex)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", ex.Message));
            }
        }

        private void OnScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Stores the cursor position so a later pan starts from where the wheel was used.
            _oldMousePos = Mouse.GetPosition(ScrollViewer_ZommableImage);
            if (e.MiddleButton != MouseButtonState.Pressed)
            {
                // Each wheel event changes zoom by a fixed 0.1, whatever the size of Delta.
                // Handling the event stops the scroll viewer from also scrolling.
                if (e.Delta > 0)
                {
                    Zoom.Value += 0.1;
                }
                if (e.Delta < 0)
                {
                    Zoom.Value -= 0.1;
                }
                e.Handled = true;
            }
        }

        private void OnButtonCornerAdjClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Button eventeer = (Button)sender;
                Point point = this.Snake.Points[_currentPoint];

                this.Snake.Points[_currentPoint] = point;

                // Redraws the polygon with the current corner highlighted.
                this.DrawPolygon(GridSV, this.Snake.Points, _currentPoint, _normalBrush, _activeBrush);
            }
            catch (Exception ex)
            {
                _appendLogText(string.Format("OnZoomValueChanged: Exception: {0}", ex.Message));
            }

        }

        private void onSnakeUpdated(object sender, DataTransferEventArgs e)
        {

            if (this.Snake.Points.Count >= 3)
            {
                // Any newly bound or edited point list of three or more points is brought into
                // hull order before it is drawn.
                this.Snake.Points = this.CalculateConvexHull(this.Snake.Points.ToList());
                this.DrawPolygon(GridSV, this.Snake.Points, _currentPoint, _normalBrush, _activeBrush);
            }
            else
            {
                // Fewer than three points cannot form a hull; DrawPolygon then only clears the
                // previous lines.
                this.DrawPolygon(GridSV, this.Snake.Points, _currentPoint, _normalBrush, _activeBrush);
            }
        }

        #region overall fields 
        /// <summary>
        /// Cross size in image units before zoom; CalculatePolygon also uses it for the edge gap
        /// (1.5 × cross size).
        /// </summary>
        private int CROSS_SIZE = 15;
        /// <summary>
        /// Index into Snake.Points of the highlighted corner, set by ManipulatePolygon and used by
        /// every redraw.
        /// </summary>
        private int _currentPoint = 0;
        /// <summary>
        /// Centre of the viewport as a fraction of the scroll extent, recorded and restored by
        /// OnScollViewer_ScrollChanged to keep the view centred across zoom changes.
        /// </summary>
        private double _RelScrollX;
        private double _RelScrollY;
        private Brush _normalBrush = Brushes.Blue;
        private Brush _activeBrush = Brushes.Red;
        /// <summary>
        /// The Line objects this control has currently added to GridSV. DrawPolygon removes exactly
        /// these before each redraw.
        /// </summary>
        private Collection<Line> _currentPolygon = new Collection<Line>();
        private double _imageHeight;
        /// <summary>
        /// Last pointer position in scroll-viewer coordinates, used as the reference point for
        /// middle-button panning.
        /// </summary>
        private Point _oldMousePos = new Point();

        #endregion
    }

}
