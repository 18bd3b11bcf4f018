/*
 * Stand-in for Silverlight's System.Windows.Threading: the one UI thread's dispatcher and its
 * timer. The host runs the dispatcher's loop on one thread; a SynchronizationContext on that
 * thread brings service completions back to it. An exception thrown by queued work is printed
 * and the loop goes on, as the plug-in reported such errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        /// <summary>Host only: the dispatcher of the UI thread.</summary>
        public static Dispatcher Main { get; } = new Dispatcher();

        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        /// <summary>
        /// Host only: runs queued work on the calling thread until done answers true, or until the
        /// timeout passes (then answers false).
        /// </summary>
        public bool Run(Func<bool> done, TimeSpan timeout)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (!done())
                {
                    if (watch.Elapsed > timeout)
                        return false;
                    Action work;
                    if (queue.TryTake(out work, 20))
                    {
                        try
                        {
                            work();
                        }
                        catch (Exception e)
                        {
                            e = e.GetBaseException();
                            Console.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
                        }
                    }
                }
                return true;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private class DispatcherSynchronizationContext : SynchronizationContext
        {
            private readonly Dispatcher dispatcher;

            public DispatcherSynchronizationContext(Dispatcher dispatcher)
            {
                this.dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                dispatcher.BeginInvoke(() => d(state));
            }
        }
    }

    public class DispatcherTimer
    {
        // Running timers are held here, as the dispatcher holds them, so that none is collected.
        private static readonly HashSet<DispatcherTimer> running = new HashSet<DispatcherTimer>();
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            Timer started = null;
            started = new Timer(_ => Dispatcher.Main.BeginInvoke(() =>
            {
                if (timer == started)
                    Tick?.Invoke(this, EventArgs.Empty);
            }));
            timer = started;
            running.Add(this);
            started.Change(Interval, Interval);
        }

        public void Stop()
        {
            if (timer != null)
                timer.Dispose();
            timer = null;
            running.Remove(this);
        }
    }
}
