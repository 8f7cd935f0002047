/*
 * Three mutable event payloads carry a log message, an image path, and a contour with a
 * post-control flag; each property writes a backing field, so a raiser fills them after
 * construction and they start as null.
 */
using Snakes.ImageHandling;
using System;

namespace Snake {

    #region Снейк ---------

    public class LogEventArgs : EventArgs
    {
        private string message_ = null;
        public  string message { get => message_; set => message_ = value; }
    }

    public class ImagePathEventArgs : EventArgs {
        private string path_ = null;
        public string imagePath { get => path_; set => path_ = value; }
    }

    public class SnakeEventArgs : EventArgs {
        private Contour contour_ = null;
        /// <summary>
        /// Defaults to false, so handlers see false unless the raiser sets it.
        /// </summary>
        private bool postControl_ = false;
        public Contour contour { get => contour_; set => contour_ = value; }
        public bool postControl { get => postControl_; set => postControl_ = value; }
    }

    #endregion

}
