/*
 * Connects a SnakeServer to the WPF snake view model. CreateServer copies the barrier and
 * new-snake objects from snakeViewModel and wires the server's events to the handlers, so
 * snakeViewModel must be assigned first. Log and image-path events go straight to the view model.
 * Each snake change is reduced to four corner points and applied through the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using Snake;
using WPFApplication = System.Windows.Application;
using WPoint = System.Windows.Point;
using Snakes.ImageHandling;
using mibelia.ViewModels;

namespace mibelia;

internal class MIBELIASnakeServer
{
    private SnakeServer snakeServer;
    /// <summary>
    /// Must be set before CreateServer; if it is null, the property reads there throw inside the
    /// try and CreateServer returns false.
    /// </summary>
    public SnakeViewModel snakeViewModel;

    public MIBELIASnakeServer()
    {
    }

    public bool CreateServer(string localIP, int localPort)
    {
        if (String.IsNullOrEmpty(localIP))
            return false;
        if (localPort == 0)
            return false;
        try
        {
            snakeServer = new SnakeServer();

            //Receive needed snake-objects from snake-parent
            snakeServer.snakeBarrier = snakeViewModel.SnakeBarrier;
            snakeServer.newSnake = snakeViewModel.NewSnake;

            //Events
            snakeServer.logChanged += new SnakeServer.LogChanged(snakeServerLogMessageChanged);
            // The log handler is attached before InitServer so any log messages raised during
            // initialisation reach the logger. The image-path and snake handlers are attached only
            // after initialisation succeeds.
            if (!snakeServer.InitServer(localIP, localPort)) return false;
            snakeServer.imagePathChanged +=
                snakeServerImagePathChanged;
            snakeServer.snakeChanged += snakeServerSnakeChanged;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Stop catches its own exceptions, so finalising an instance whose server was never created
    /// does not throw.
    /// </summary>
    ~MIBELIASnakeServer()
    {
        Stop();
    }

    /// <summary>
    /// In each quadrant around the contour's mid point, picks the point farthest from it. Returns
    /// them in the order upper-left, upper-right, lower-left, lower-right, where smaller Y counts
    /// as upper. A contour with three or fewer points gives an empty list.
    /// </summary>
    private List<WPoint> findWallCornersInSnake(Contour snake)
    {
        List<WPoint> wallCorners = new List<WPoint>();
        if (snake.Count() == 0 || snake.Count() <= 3) return wallCorners;

        double radiusUpperLeft = 0, radiusUpperRight = 0, radiusLowerLeft = 0, radiusLowerRight = 0;
        // A quadrant that receives no point keeps index 0, so contour point 0 is returned for that
        // corner.
        int[] cornerIndex = new[] { 0, 0, 0, 0 };
        ContourPoint midPoint = snake.GetMidPoint();

        for (int i = 0; i < snake.Count(); i++)
        {
            // Example: with mid point (150,150), the point (100,100) gives a radius of
            // sqrt(50²+50²) ≈ 70.7 and falls in the upper-left quadrant.
            double radius = Math.Sqrt(Math.Pow((snake.points[i].X - midPoint.X), 2) + Math.Pow((snake.points[i].Y - midPoint.Y), 2));
            // The comparisons are strict, so a point lying on either axis through the mid point
            // counts for no quadrant.
            if (snake.points[i].X < midPoint.X && snake.points[i].Y < midPoint.Y)
            {
                if (radius > radiusUpperLeft)
                {
                    cornerIndex[0] = i;
                    radiusUpperLeft = radius;
                }
            }
            else if (snake.points[i].X > midPoint.X && snake.points[i].Y < midPoint.Y)
            {
                if (radius > radiusUpperRight)
                {
                    cornerIndex[1] = i;
                    radiusUpperRight = radius;
                }
            }
            else if (snake.points[i].X < midPoint.X && snake.points[i].Y > midPoint.Y)
            {
                if (radius > radiusLowerLeft)
                {
                    cornerIndex[2] = i;
                    radiusLowerLeft = radius;
                }
            }
            else if (snake.points[i].X > midPoint.X && snake.points[i].Y > midPoint.Y)
            {
                if (radius > radiusLowerRight)
                {
                    cornerIndex[3] = i;
                    radiusLowerRight = radius;
                }
            }

        }

        for (int i = 0; i < 4; i++)
        {
            WPoint wpoint = new WPoint(snake.points[cornerIndex[i]].X, snake.points[cornerIndex[i]].Y);
            wallCorners.Add(wpoint);
        }

        return wallCorners;
    }

    public void snakeServerLogMessageChanged(object sender, LogEventArgs e)
    {
        snakeViewModel.logger.Info(e.message);
    }

    public void snakeServerImagePathChanged(object sender, ImagePathEventArgs e)
    {
        if (string.IsNullOrEmpty(e.imagePath))
            snakeViewModel.SnakeImagePath = String.Empty;
        else
            snakeViewModel.SnakeImagePath = e.imagePath;
    }

    public void snakeServerSnakeChanged(object sender, SnakeEventArgs e)
    {
        //example for SnakePoints="100,200 150,200 200,270 150,66"
        Action<List<WPoint>, bool> updateSnakeAction = (points, postControl) =>
        {
            snakeViewModel.SnakePoints = new System.Windows.Media.PointCollection(points);
            snakeViewModel.ButtonEnabled = postControl;
        };
        // The corners are computed on the event's thread. Invoke then blocks until the dispatcher
        // has built the PointCollection and set both view-model properties on the UI thread.
        WPFApplication.Current.Dispatcher.Invoke(updateSnakeAction, findWallCornersInSnake(e.contour), e.postControl);
    }

    /// <summary>
    /// Returns false instead of throwing when the main loop cannot start, including when
    /// CreateServer never created a server.
    /// </summary>
    public bool Start()
    {
        try
        {
            snakeServer.StartMainLoop();
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    public bool Stop()
    {
        try
        {
            snakeServer.StopMainLoop();
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    public bool isRunning()
    {
        return snakeServer.MainLoopIsRunning();
    }
}
