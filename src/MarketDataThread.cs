using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace MarketDataEngine
{
     /// <summary>
     /// Runs a dedicated background thread with its own message loop and a hidden window, so timer
     /// ticks and scheduled work run off the UI thread.
     /// </summary>
     class MarketDataThread
    {
        private Thread _thread = null;
        private Control _ctl = null;
        private AutoResetEvent _evThreadReady;

        public delegate void OnTimerDelegate();
        public event OnTimerDelegate OnTimer;

        private System.Timers.Timer _timer;
        // The one-shot timer is disabled from each elapse until it is re-armed, so its Enabled
        // doesn't tell whether StopTimer was called.
        private bool _stopped = false;
        public int TimerInterval { get { return (int)_timer.Interval; } set { _timer.Interval = value; } }

        TaskScheduler _tskScheduler;

        SynchronizationContext _synchContext;

        public System.Reactive.Concurrency.ControlScheduler ControlScheduler
        {
            get
            {
                return new System.Reactive.Concurrency.ControlScheduler(_ctl);
            }
        }

        public TaskScheduler TskScheduler { get { return _tskScheduler; } }

        public SynchronizationContext SynchContext { get { return _synchContext; } }

        public MarketDataThread()
        {
            _evThreadReady = new AutoResetEvent(false);

            _thread = new Thread(ThreadProc);
            _thread.Name = "MarketData";
            _thread.IsBackground = true;
            _thread.Start();

            // wait until everything is ready for dispatchig
            _evThreadReady.WaitOne();
            _evThreadReady.Close();
            _evThreadReady = null;

            _timer = new System.Timers.Timer(1000);
            // Marshals Elapsed through the hidden window, so the handler runs on the market data
            // thread and not on a pool thread.
            _timer.SynchronizingObject = _ctl;
            // One-shot timer, re-armed after each handler, so a slow calculation delays the next
            // tick instead of stacking ticks.
            _timer.AutoReset = false;
            _timer.Elapsed += new ElapsedEventHandler(m_timer_Elapsed);
            _timer.Start();
        }

        public void StopTimer()
        {
            lock (_timer)
            {
                _stopped = true;
                _timer.Stop();
            }
        }

        public void StartTimer()
        {
            lock (_timer)
            {
                _stopped = false;
                _timer.Start();
            }
        }

        public bool Stopped { get { return _stopped; } }

        void m_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_timer)
            {
                // a tick queued before StopTimer does nothing
                if (_stopped)
                    return;

                // do something to underlying security.
                // call event on subscribers
                if (OnTimer != null)
                    OnTimer();

                // restart the timer, unless a subscriber stopped it during the tick
                if (!_stopped)
                    _timer.Start();
            }
        }

        // We want to create a Win32 Message Queue and pump externally to the UI
        // So we need to create a hidden CothrolWindow
        private Control createHiddenWindow()
        {
            Control ctl = new Control();
            ctl.Visible = false;
            ctl.Size = new System.Drawing.Size(0, 0);
            // Reading Handle forces the window to be created on this thread, binding its messages
            // to this thread's loop.
            IntPtr h = ctl.Handle; // create window 
            return ctl;
        }

        private void ThreadProc()
        {
            _ctl = createHiddenWindow();

            try
            {
                // These objects are related to the calling thread.
                // When the current thread dies, they don't work anymore
                // The context posts through the hidden window, so this scheduler runs work on this
                // thread (Mono's Windows Forms context would post to the first UI thread instead).
                SynchronizationContext.SetSynchronizationContext(new ControlSynchronizationContext(_ctl));
                _synchContext = SynchronizationContext.Current;
                _tskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
          
                _evThreadReady.Set();

                // turn over to Winforms
                Application.Run();
            }
            finally
            {
                _ctl.Dispose();
            }
        }

        private class ControlSynchronizationContext : SynchronizationContext
        {
            private Control _ctl;

            public ControlSynchronizationContext(Control ctl)
            {
                _ctl = ctl;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _ctl.BeginInvoke(d, state);
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                _ctl.Invoke(d, state);
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
