/*
 * Runs every engine call on one shared background STA thread that has a Windows Forms message
 * loop, so the Engine is made and driven on the same UI thread and raises its completion events
 * there. UiThread starts that thread once, marshals actions onto it with their exceptions rethrown
 * on the caller, and polls conditions from the test thread. Client builds a provider on
 * sample-data.txt, a PositionsDataSet and an Engine through UiThread, queues each
 * LoadChainCompleted so Load can block for it, and stops then disposes the engine on Dispose.
 * Parallel test runs are off because the tests share this thread and static hooks such as
 * MarketDataReader.Ticked.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using MarketDataEngine;
using PTAControls;
using TradeStation.MarketData.Interop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarketDataEngine.Tests
{
    /// <summary>
    /// One UI thread for the whole run (Mono's Windows Forms context belongs to the first UI
    /// thread), with a hidden form to run work on it.
    /// </summary>
    static class UiThread
    {
        static Form s_form;

        /// <summary>
        /// The constructor blocks on ready until the thread has made the form and installed its
        /// context; without the wait, s_form could be read as null by the first Invoke.
        /// </summary>
        static UiThread()
        {
            // The thread sets a local, not s_form: it would wait for this static constructor.
            ManualResetEvent ready = new ManualResetEvent(false);
            Form form = null;
            Thread thread = new Thread(() =>
            {
                form = new Form();
                // Reading Handle creates the window, which Invoke needs on a form that is never
                // shown.
                IntPtr handle = form.Handle;
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Set before Application.Run, so Invoke calls posted right after the constructor
                // returns are pumped as soon as the loop starts.
                ready.Set();
                Application.Run();
            });
            // As a background thread, its endless message loop does not keep the test process
            // alive after the run.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            s_form = form;
        }

        /// <summary>
        /// Blocks until the action has run on the UI thread; an exception there, such as a failed
        /// assert, is caught and rethrown here with its original stack, so it fails the calling
        /// test.
        /// </summary>
        public static void Invoke(Action action)
        {
            Exception error = null;
            s_form.Invoke(new MethodInvoker(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
            }));
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Polls up to 500 times at 20 ms, about ten seconds, then evaluates once more, so a
        /// condition that turns true during the last sleep still counts; the condition runs on the
        /// calling thread.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
                Thread.Sleep(20);
            return condition();
        }
    }

    /// <summary>
    /// The client's side: the stand-in provider on the sample data and an Engine made on the UI thread.
    /// </summary>
    class Client : IDisposable
    {
        public CALMarketDataProvider Provider;
        public Engine Engine;
        public PositionsDataSet DataSet;
        /// <summary>
        /// Filled by the handler on the UI thread and drained by Load on the test thread.
        /// </summary>
        BlockingCollection<Engine.LoadCompletedEventArgs> m_loads = new BlockingCollection<Engine.LoadCompletedEventArgs>();

        public Client()
        {
            UiThread.Invoke(() =>
            {
                Provider = new CALMarketDataProvider(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.txt"));
                DataSet = new PositionsDataSet();
                Engine = new Engine(Provider, DataSet);
                Engine.LoadChainCompleted += (sender, e) => m_loads.Add(e);
            });
        }

        /// <summary>
        /// Loads a chain and returns once the engine has handled its completion.
        /// </summary>
        public Engine.LoadCompletedEventArgs Load(string symbol)
        {
            Engine.LoadCompletedEventArgs e;
            UiThread.Invoke(() => Engine.LoadChainAsync(symbol));
            // Fails the test if no completion arrives within 15 seconds.
            Assert.True(m_loads.TryTake(out e, 15000), "no LoadChainCompleted");
            // An empty round trip to the UI thread returns only after the message that raised the
            // event, and whatever the engine does after its handlers in that message, has
            // finished.
            UiThread.Invoke(() => { });
            return e;
        }

        /// <summary>
        /// Subscribes the underlier and every option row in the data set, whatever its underlier,
        /// leaving out only the one named by except.
        /// </summary>
        public void SubscribeChain(string underlier, string except = null)
        {
            UiThread.Invoke(() =>
            {
                Engine.Subscribe(underlier);
                foreach (PositionsDataSet.OptionsRow row in DataSet.Options)
                    if (row.SYMBOL != except)
                        Engine.Subscribe(row.SYMBOL);
            });
        }

        /// <summary>
        /// Pushes Reconnecting then Connected through the provider's status subject; the tests use
        /// this to make the engine rebuild its quote streams.
        /// </summary>
        public void Reconnect()
        {
            UiThread.Invoke(() =>
            {
                Provider.Connection.Status.OnNext(CAL.ConnectionStatus.Reconnecting);
                Provider.Connection.Status.OnNext(CAL.ConnectionStatus.Connected);
            });
        }

        public PositionsDataSet.OptionsRow Option(int days, OptionType type, double strike)
        {
            foreach (PositionsDataSet.OptionsRow row in DataSet.Options)
                if (row.EXPIRATION == DateTime.Today.AddDays(days) && row.OTYPE == (int)type && row.STRIKE == strike)
                    return row;
            return null;
        }

        public void Dispose()
        {
            // Stop comes before Dispose, so no timer pass runs against a disposed engine.
            UiThread.Invoke(() =>
            {
                Engine.Stop();
                Engine.Dispose();
            });
        }
    }
}
