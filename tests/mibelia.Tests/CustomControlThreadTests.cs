/*
 * Checks CustomControlThread, a control whose Execute runs on a worker thread while its events
 * reach the Windows Forms thread. Each test creates its own UI thread with a Form and adds the
 * control to it. It starts execution from the Shown event, once the form has a handle and its
 * message loop is pumping, and ends by closing the form. The test thread joins with a 30-second
 * limit and then checks the recorded events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace mibelia.Tests
{
    public class CustomControlThreadTests
    {
        /// <summary>
        /// Records the thread that ran Execute and counts runs with Interlocked, since the worker
        /// increments while the UI thread reads.
        /// </summary>
        private class CountingThread : CustomControlThread
        {
            public int Executions;
            public int WorkerThreadId;

            public CountingThread() : base("counting") { }

            protected override void Execute()
            {
                WorkerThreadId = Thread.CurrentThread.ManagedThreadId;
                Interlocked.Increment(ref Executions);
            }
        }

        /// <summary>
        /// Each run sleeps 300 ms, so a Dispose issued right after ExecutionStarted lands while a
        /// run is in progress.
        /// </summary>
        private class SlowThread : CustomControlThread
        {
            public SlowThread() : base("slow") { }

            protected override void Execute()
            {
                Thread.Sleep(300);
            }
        }

        [Fact]
        public void DisposedOnTheFormsThreadDuringARunItEndsTheRunAndReturns()
        {
            List<string> events = new List<string>();
            Thread ui = new Thread(() =>
            {
                Form form = new Form();
                SlowThread slow = new SlowThread { RunMode = CustomControlThread.RunModeType.Continously };
                form.Controls.Add(slow);
                slow.ExecutionStopped += (s, e) => events.Add("stopped");
                // Dispose is queued through BeginInvoke rather than called inside the handler, so
                // it runs from the message loop while the worker is still sleeping.
                slow.ExecutionStarted += (s, e) => form.BeginInvoke((Action)(() =>
                {
                    slow.Dispose();
                    events.Add("disposed");
                    form.Close();
                }));
                form.Shown += (s, e) => slow.StartExecution();
                Application.Run(form);
            }) { IsBackground = true };
            ui.Start();
            Assert.True(ui.Join(30000));

            // "stopped" before "disposed" means ExecutionStopped was raised before Dispose
            // returned.
            Assert.Equal(new[] { "stopped", "disposed" }, events);
        }

        [Fact]
        public void RunsOnItsWorkerUntilStoppedAndNotifiesOnTheFormsThread()
        {
            List<string> events = new List<string>();
            int uiThreadId = 0, notifiedOn = 0;
            CountingThread counting = null;
            Thread ui = new Thread(() =>
            {
                uiThreadId = Thread.CurrentThread.ManagedThreadId;
                Form form = new Form();
                counting = new CountingThread { RunMode = CustomControlThread.RunModeType.Continously };
                form.Controls.Add(counting);
                counting.ExecutionStarted += (s, e) => events.Add("started");
                // Runs on the UI thread after each execution; stopping on the third is expected to
                // prevent a fourth, so the count ends at exactly 3.
                counting.OneExecutionComplete += (s, e) =>
                {
                    notifiedOn = Thread.CurrentThread.ManagedThreadId;
                    if (counting.Executions == 3)
                        counting.StopExecution();
                };
                counting.ExecutionStopped += (s, e) =>
                {
                    events.Add("stopped");
                    // Closing disposes the thread, which waits for its worker: not from inside a
                    // synchronous notification.
                    form.BeginInvoke((Action)form.Close);
                };
                form.Shown += (s, e) => counting.StartExecution();
                Application.Run(form);
            });
            ui.Start();
            Assert.True(ui.Join(30000));

            Assert.Equal(new[] { "started", "stopped" }, events);
            Assert.Equal(3, counting.Executions);
            // Execute ran on a thread other than the UI thread, while the completion notification
            // arrived on the UI thread.
            Assert.NotEqual(uiThreadId, counting.WorkerThreadId);
            Assert.Equal(uiThreadId, notifiedOn);
        }
    }
}
