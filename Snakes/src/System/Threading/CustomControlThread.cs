/*
 * Runs the abstract Execute on a dedicated thread owned by a Windows Forms control and reports
 * progress on the control's thread. The constructor starts the thread, which then waits for a
 * start or a kill event. StartExecution wakes it for one run, which calls Execute once or
 * repeatedly, by RunMode, until it sees a stop. ExecutionStarted, OneExecutionComplete and
 * ExecutionStopped are raised through Invoke or BeginInvoke, by NotificationMode, so the control's
 * handle has to exist before a run starts. Dispose kills the thread and joins it.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;

namespace System.Threading
{
    public abstract class CustomControlThread : Control
    {
        public enum RunModeType
        {
            Once,
            Continously
        }

        public enum NotificationModeType
        {
            Synchronous,
            Asynchronous
        }

        private string name;

        private System.Threading.Thread thread;
        /// <summary>
        /// Auto-reset, so each StartExecution releases one run.
        /// </summary>
        private System.Threading.AutoResetEvent threadStartEvent;
        /// <summary>
        /// Auto-reset: each WaitOne(0) check in the worker consumes a pending stop.
        /// </summary>
        private System.Threading.AutoResetEvent threadStopEvent;
        /// <summary>
        /// Manual-reset and never reset, so once set it ends the worker's wait loop for good.
        /// </summary>
        private System.Threading.ManualResetEvent threadKillEvent;
        /// <summary>
        /// Starts signaled. StartExecution resets it, and the worker sets it again before reporting
        /// ExecutionStopped.
        /// </summary>
        private System.Threading.ManualResetEvent threadIdleEvent;

        private RunModeType runMode;
        private NotificationModeType notificationMode;

        /// <summary>
        /// Built once in the constructor and passed by the worker to Invoke or BeginInvoke.
        /// </summary>
        private EventHandler onExecutionStarted;
        private EventHandler onExecutionStopped;
        private EventHandler onOneExecutionComplete;
        public event EventHandler ExecutionStarted;

        public event EventHandler ExecutionStopped;

        public event EventHandler OneExecutionComplete;

        protected abstract  void Execute();
        /// <summary>
        /// The worker reads this after each Execute, so a change takes effect at the end of the
        /// current iteration.
        /// </summary>
        public RunModeType RunMode
        {
            get
            {
                return runMode;
            }
            set
            {
                runMode = value;
            }
        }
        public NotificationModeType NotificationMode
        {
            get
            {
                return notificationMode;
            }
            set
            {
                notificationMode = value;
            }
        }
        /// <summary>
        /// This read-only Name hides Control.Name; it returns the name given to the constructor.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
        }
        public System.Threading.ManualResetEvent IdleEvent
        {
            get
            {
                return threadIdleEvent;
            }
        }
        /// <summary>
        /// The defaults are to run once and to notify synchronously. The thread starts last, after
        /// every field it reads exists. If any step throws, the control part is disposed before the
        /// exception leaves.
        /// </summary>
        public CustomControlThread(string threadName)
        {

            runMode = RunModeType.Once;
            notificationMode = NotificationModeType.Synchronous;
            bool completed = false;
            try
            {
                this.name = threadName;
                this.onExecutionStarted = new EventHandler(this.OnExecutionStarted);
                this.onExecutionStopped = new EventHandler(this.OnExecutionStopped);
                this.onOneExecutionComplete = new EventHandler(this.OnOneExecutionComplete);
                this.threadIdleEvent = new System.Threading.ManualResetEvent(true);
                this.threadKillEvent = new System.Threading.ManualResetEvent(false);
                this.threadStartEvent = new System.Threading.AutoResetEvent(false);
                this.threadStopEvent = new System.Threading.AutoResetEvent(false);
                // A new Thread is a foreground thread by default, so it keeps the process alive
                // until Dispose stops it.
                this.thread = new Thread(this.ThreadProc);
                this.thread.Start();
                completed = true;
            }
            finally
            {
                if (!completed)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Called only from Dispose(true); it ends the worker and then frees the four events.
        /// </summary>
        private void StopThread()
        {
            // Kill is checked only between runs, so a run still going is stopped after its current
            // Execute.
            this.threadKillEvent.Set();
            this.threadStopEvent.Set();
            // The events are disposed only after the worker has exited, because it still waits on
            // them. On the UI thread its synchronous notifications are let through meanwhile, since
            // Invoke waits for this thread.
            while (!this.thread.Join(10))
                if (this.IsHandleCreated && !this.InvokeRequired)
                    Application.DoEvents();
            if (this.threadIdleEvent != null)
                this.threadIdleEvent.Dispose();
            if (this.threadKillEvent != null)
                this.threadKillEvent.Dispose();
            if (this.threadStartEvent != null)
                this.threadStartEvent.Dispose();
            
            if (this.threadStopEvent != null)
                this.threadStopEvent.Dispose();
        }

        /// <summary>
        /// The handler is copied to a local, so an unsubscribe between the null test and the call
        /// cannot leave it null. It runs on the calling thread, which for the worker's
        /// notifications is the control's thread.
        /// </summary>
        protected void raise_ExecutionStarted(object sender, EventArgs e)
        {
            var handler = this.ExecutionStarted;
            if (handler != null)
                handler(sender, e);
        }

        protected void raise_ExecutionStopped(object sender, EventArgs e)
        {
            var handler = this.ExecutionStopped;
            if (handler != null)
                handler(sender, e);
        }

        protected void raise_OneExecutionComplete(object sender, EventArgs e)
        {
            var handler = this.OneExecutionComplete;
            if (handler != null)
                handler(sender, e);
        }

        private void OnExecutionStarted(object sender, EventArgs e)
        {
            this.raise_ExecutionStarted(sender, e);
        }

        private void OnExecutionStopped(object sender, EventArgs e)
        {
           this.raise_ExecutionStopped(sender, e);
        }

        private void OnOneExecutionComplete(object sender, EventArgs e)
        {
             this.raise_OneExecutionComplete(sender, e);
        }

        /// <summary>
        /// Idle is reset before start is set, so a caller can wait on IdleEvent right away without
        /// seeing the idle state from before the run.
        /// </summary>
        public void StartExecution()
        {
            this.threadIdleEvent.Reset();
            this.threadStartEvent.Set();
        }

        /// <summary>
        /// A stop requested while no run is going stays pending. The next run's first check
        /// consumes it, so that run skips Execute but still reports started and stopped.
        /// </summary>
        public void StopExecution()
        {
            this.threadStopEvent.Set();
        }

        /// <summary>
        /// Loops while WaitAny returns 0, the start event; a kill returns 1 and ends the thread.
        /// When both are set, WaitAny reports the lowest index, so a pending start still gets its
        /// run before the kill is seen.
        /// </summary>
        private void ThreadProc()
        {
            Trace.WriteLine(string.Format("Thread gestartet:  ID = {0},  Name = '{1}'", this.thread.ManagedThreadId, this.Name));
            WaitHandle[] waitHandle = new System.Threading.WaitHandle[2]
            {
			this.threadStartEvent,
			this.threadKillEvent
            };
            while (WaitHandle.WaitAny(waitHandle, Timeout.Infinite, false) == 0)
            {
                switch (this.NotificationMode)
                {
                    case NotificationModeType.Synchronous:
                        // Invoke blocks the worker until the handler has run on the control's
                        // thread, while BeginInvoke queues the handler and goes on.
                        this.Invoke(this.onExecutionStarted, new object[2]
                        {
					this,
					EventArgs.Empty
                        });
                        break;
                    case NotificationModeType.Asynchronous:
                        this.BeginInvoke(this.onExecutionStarted, new object[2]
                        {
					this,
					EventArgs.Empty
                        });
                        break;
                }
                // A stop already pending ends the run before any Execute.
                if (!this.threadStopEvent.WaitOne(0, false))
                {
                    do
                    {
                        this.Execute();
                        switch (this.NotificationMode)
                        {
                            case NotificationModeType.Synchronous:
                                this.Invoke(this.onOneExecutionComplete, new object[2]
                                {
						this,
						EventArgs.Empty
                                });
                                break;
                            case NotificationModeType.Asynchronous:
                                this.BeginInvoke(this.onOneExecutionComplete, new object[2]
                                {
						this,
						EventArgs.Empty
                                });
                                break;
                        }
                        // In Once mode the worker signals its own stop, which the loop condition
                        // consumes straight away.
                        if (this.runMode == RunModeType.Once)
                        {
                            this.threadStopEvent.Set();
                        }
                    }
                    while (!this.threadStopEvent.WaitOne(0, false));
                }
                // Idle is set before ExecutionStopped is reported, so a thread waiting on
                // IdleEvent can resume before that handler runs.
                this.threadIdleEvent.Set();
                switch (this.NotificationMode)
                {
                    case NotificationModeType.Synchronous:
                        this.Invoke(this.onExecutionStopped, new object[2]
                        {
					this,
					EventArgs.Empty
                        });
                        break;
                    case NotificationModeType.Asynchronous:
                        this.BeginInvoke(this.onExecutionStopped, new object[2]
                        {
					this,
					EventArgs.Empty
                        });
                        break;
                }
            }
            Trace.WriteLine(string.Format("Thread beendet:  ID = {0},  Name = '{1}'", this.thread.ManagedThreadId, this.Name));
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // StopThread waits for the worker before base.Dispose tears down the handle that the
            // worker's Invoke calls go through. The finally still disposes the control if stopping
            // throws.
            if (disposing)
            {
                try
                {
                    this.StopThread();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                // On the finalizer path only the base part is released; the thread and events are
                // left alone.
                base.Dispose(false);
            }
        }


    }
}
