/*
 * Ties a market data wrapper, a timer thread and four calculators to one PositionsDataSet.
 * LoadChainAsync stops the timer and asks the wrapper for a symbol's chain. On success the
 * completion handler makes that symbol current, deletes the previous symbol's chain and history,
 * resets the calculators and restarts the timer. Each timer tick runs on the market data thread
 * and stamps the underlier's CalculationTime. It then runs historical volatility, VIX and core
 * pricing, then the spread and reader ticks. CalculateGraphAsynch runs the graph calculation on
 * that same thread and raises GraphCompleted through the scheduler captured at construction.
 */
using System;
using System.Linq;
using System.Timers;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

using PTAControls;

using TradeStation.MarketData.Interop;

namespace MarketDataEngine
{
    public class Engine : IDisposable
    {
        /// <summary>
        /// Empty means no chain is loaded yet, and timer ticks then do nothing.
        /// </summary>
        private string _currentSymbol = "";
        private MarketDataWrapper wrapper;
        private MarketDataThread m_thread;
        private CoreCalculator m_coreCalc;
        private VIXCalculator m_vixCalc;
        private HistoricalVolatilityCalculator m_histVolCalc;
        private GraphCalculator m_graphCalc;
        /// <summary>
        /// The constructor must run on a thread with a synchronization context, or
        /// FromCurrentSynchronizationContext throws.
        /// </summary>
        private TaskScheduler m_uiScheduler;

        public delegate void LoadChainCompletedEventHandler(object sender, LoadCompletedEventArgs e);
        public event LoadChainCompletedEventHandler LoadChainCompleted;

        public event ConnectionStatusEventHandler ConnectionStatus;

        public delegate void GraphCompletedEventHandler(object sender, GraphCompletedEventArgs e);
        public event GraphCompletedEventHandler GraphCompleted;

        public string CurrentSymbol { get { return _currentSymbol; } set { _currentSymbol = value; } }
        public double InterestRate
        {
            get { return m_coreCalc.InterestRate; }
            set
            {
                // The rate goes to the graph, core and VIX calculators, while Model below reaches
                // only graph and core; each set flags a core recalculation.
                m_graphCalc.InterestRate = m_coreCalc.InterestRate = value;
                m_vixCalc.InterestRate = value;
            }
        }
        public int TimerInterval { get { return m_thread.TimerInterval; } set { m_thread.TimerInterval = value; } }
        public PricingModelId Model { get { return m_coreCalc.Model; } set { m_graphCalc.Model = m_coreCalc.Model = value; } }

        public GraphCalculator GraphCalculator
        {
            get { return m_graphCalc; }
        }

        public PositionsDataSet DataSet { get { return wrapper.DataSet; } }
        public CALMarketDataProvider Provider { get { return wrapper.Provider; } }
        public int ProximityOnStrikes { get { return wrapper.ProximityOnStrikes; } set { wrapper.ProximityOnStrikes = value; } }
        public int NumExpirations { get { return wrapper.NumExpirations; } set { wrapper.NumExpirations = value; } }

        public int Timeout { get { return wrapper.Timeout; } set { wrapper.Timeout = value; } }
        public TradeStation.MarketData.Interop.CAL.ConnectionStatus CurrentConnectionStatus { get { return wrapper.CurrentConnectionStatus; } }

        /// <summary>
        /// Stops processing of the underlyingSymbol, suspends subscription to market data
        /// </summary>
        public void Stop()
        {
            // Start only restarts the timer and does not subscribe again.
            wrapper.UnsubscribeAll();
            m_thread.StopTimer();
        }
        public void Start()
        {
            m_thread.StartTimer();
        }

        public void RecalculateManually()
        {
            // The tick pipeline below runs on the calling thread, so it is refused while the timer
            // could run it as well.
            if (!m_thread.Stopped)
                throw new Exception("Engine must be stopped first");

            wrapper.UnsubscribeAll();

            // Start re-enables core pricing and forces a pass, and the resets make historical
            // volatility and VIX recalculate on their next Tick.
            m_coreCalc.Start();
            m_vixCalc.Reset();
            m_histVolCalc.Reset();

            // Covers every option of the current underlier, not only subscribed ones; the query
            // runs when Calculate enumerates it.
            var expirySymbols = from optRow in this.DataSet.Options.Where(optRow => optRow.USYMBOL == this.CurrentSymbol)
                                select optRow.SYMBOL;

            // Historical volatility runs first so Hst_Volatility is in place when core pricing
            // reads it.
            m_histVolCalc.Tick(CurrentSymbol);
            m_vixCalc.Tick(CurrentSymbol);
            m_coreCalc.Tick(CurrentSymbol, expirySymbols);

            MarketDataSpreadCalculator.Tick();
            MarketDataReader.Tick();
        }

        public Engine(CALMarketDataProvider mdp, PositionsDataSet ds)
        {
            m_uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            wrapper = new MarketDataWrapper(mdp, ds);
            // Both limits start at 99 until a caller sets them.
            wrapper.ProximityOnStrikes = 99;
            wrapper.NumExpirations = 99;
            wrapper.LoadChainCompleted += new AsyncCompletedEventHandler(wrapper_LoadChainCompleted);
            wrapper.ConnectionStatus += wrapper_ConnectionStatus;

            m_thread = new MarketDataThread();
            m_thread.OnTimer += new MarketDataThread.OnTimerDelegate(m_thread_OnTimer);

            // The wrapper gets the creating thread's scheduler plus the market data thread's
            // schedulers.
            wrapper.UIScheduler = m_uiScheduler;        // the thread used to create this object
            wrapper.Scheduler = m_thread.ControlScheduler;
            wrapper.TskScheduler = m_thread.TskScheduler;

            // All calculators share the wrapper's data set, so the values one writes are visible
            // to the others.
            m_coreCalc = new CoreCalculator(wrapper.DataSet);
            m_vixCalc = new VIXCalculator(wrapper.DataSet);
            m_histVolCalc = new HistoricalVolatilityCalculator(wrapper.DataSet);
            m_graphCalc = new GraphCalculator(wrapper.DataSet);
        }

        /// <summary>
        /// Re-raises the wrapper's event with the Engine as sender.
        /// </summary>
        void wrapper_ConnectionStatus(object sender, TradeStation.MarketData.Interop.CAL.ConnectionStatus status)
        {
            // raise the event on the same thread that raised it
           if (ConnectionStatus != null)
               ConnectionStatus(this, status);
        }

        void m_thread_OnTimer()
        {
            // this is the CurrentSymbol being updated
            // also called then the data is oudated
            if (string.IsNullOrEmpty(CurrentSymbol))
                return;

            PositionsDataSet.UnderliersRow underlierRow = this.DataSet.GetUnderlierBySymbol(this.CurrentSymbol);

            if (underlierRow == null)
                return;

            // This stamp is the base time CoreCalculator uses for days to settlement.
            underlierRow.CalculationTime = DateTime.Now;

            m_histVolCalc.Tick(CurrentSymbol);
            m_vixCalc.Tick(CurrentSymbol);

            // Only subscribed symbols are priced on timer ticks.
            m_coreCalc.Tick(CurrentSymbol, wrapper.GetSubscribedSymbols());

            MarketDataSpreadCalculator.Tick();
            MarketDataReader.Tick();
        }

        public void Subscribe(string symbol)
        {
            wrapper.Subscribe(symbol);
        }
        public void Unsubscribe(string symbol)
        {
            wrapper.Unsubscribe(symbol);
        }

        public void UnsubscribeAll()
        {
            wrapper.UnsubscribeAll();
        }

        public class LoadCompletedEventArgs:EventArgs
        {
            private string symbol;
            private bool cancelled;
            private string error;

            public LoadCompletedEventArgs(string symbol, bool cancelled, string error)
            {
                this.symbol = symbol;
                this.cancelled = cancelled;
                this.error = error;
            }

            public string Symbol { get { return symbol; } }
            public bool Cancelled { get { return cancelled; } }
            public string Error { get { return error; } }
        }

        public void LoadChainAsync(string symbol)
        {
            // After a failed load the timer stays stopped, since only the success path restarts
            // it.
            m_thread.StopTimer();

            // The symbol is also passed as user state and read back as e.UserState in the
            // completion handler.
            wrapper.LoadChain(symbol, symbol);
        }

        void wrapper_LoadChainCompleted(object sender, AsyncCompletedEventArgs e)
        {
            string previousSymbol = CurrentSymbol;

            string downloadedSymbol = e.UserState as string;

            // On error CurrentSymbol stays unchanged, and subscribers get the inner exception's
            // message when there is one.
            if (e.Error != null)
            {
                if (LoadChainCompleted != null)
                {
                    string message="";
                    if (e.Error.InnerException != null)
                        message = e.Error.InnerException.Message;
                    else
                        message = e.Error.Message;
                    LoadChainCompleted(this, new LoadCompletedEventArgs(downloadedSymbol, e.Cancelled, message));
                }

                return;
            }

            CurrentSymbol = downloadedSymbol;
 
            if (LoadChainCompleted != null)
                LoadChainCompleted(this, new LoadCompletedEventArgs(downloadedSymbol, e.Cancelled, null));

            // Subscribers are notified before the old chain is deleted; reloading the same symbol
            // keeps its data.
            if (!String.IsNullOrEmpty(previousSymbol) && previousSymbol != CurrentSymbol)
            {
                wrapper.DeleteChain(previousSymbol);
                wrapper.DeleteHistory(previousSymbol);
            }

            // These resets make the next tick recalculate everything for the new symbol.
            m_histVolCalc.Reset();
            m_vixCalc.Reset();
            m_coreCalc.Start();
            m_thread.StartTimer();
        }

        public class GraphCompletedEventArgs : EventArgs
        {
            GraphData data;
            Exception error;
            object tag;

            public GraphCompletedEventArgs(GraphData data, Exception error, object tag)
            {
                this.data = data;
                this.error = error;
                this.tag = tag;
            }

            public GraphData Data { get { return data; } }
            public Exception Error { get { return error; } }
            public object Tag { get { return tag; } }
        }

        public void CalculateGraphAsynch(DateTime[] dates, Spread[] arrSpreads, object Tag)
        {
            // Sized by the number of dates and the graph calculator's point count.
            GraphData data = new GraphData(dates.Length, m_graphCalc.Points);
            data.Reset();

             bool OK = true;

             // Queued to the market data thread's scheduler, the thread that timer ticks run on,
             // so a graph pass and a tick do not overlap.
             Task t = Task.Factory.StartNew(() =>
             {
                 OK = m_graphCalc.Calculate(CurrentSymbol, dates, arrSpreads, data);
                 if (OK == false)
                     data = null;
             }, CancellationToken.None, TaskCreationOptions.None, m_thread.TskScheduler);

             // Waits on the default scheduler so a fault in the graph task becomes a flattened
             // exception and a null data result.
             Task<Exception> errorTask = Task.Factory.StartNew<Exception>(() =>
             {
                 try
                 {
                     t.Wait();
                 }
                 catch (AggregateException ex)
                 {
                     data = null;
                     return ex.Flatten();
                 }
                 return null;

             });

             // The handler sees data as null after a failure or a false result from Calculate.
             errorTask.ContinueWith((tsk) =>
             {
                 if (GraphCompleted != null)
                     GraphCompleted(this, new GraphCompletedEventArgs(data, tsk.Result, Tag));
             }, m_uiScheduler);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~Engine()
        {
            Dispose(false);
        }
        /// <summary>
        /// Stopping the timer first keeps a tick from starting while the wrapper is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // From the finalizer the wrapper may be gone or finalized already: it has its own
            // finalizer.
            if (disposing)
            {
                m_thread.StopTimer();
                wrapper.Dispose();
            }
        }

        #endregion IDisposable Members
    }
}
