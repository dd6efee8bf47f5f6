/*
 * Keeps a PositionsDataSet of underliers, their option chains and daily close history filled from
 * a CALMarketDataProvider, and keeps its quote columns current from live quote streams. LoadChain
 * gathers the symbol, trading session, history and chain on a pool thread, then on _taskScheduler
 * clears the old rows and adds the new ones, while a third task bounds the whole load by Timeout
 * and hands the outcome to LoadChainCompleted on UIScheduler. Per-symbol quote streams are
 * reference counted in _dicSubs and observed on _observeScheduler, where updateMarketData writes
 * each quote into the matching row. Connection status changes are forwarded as an event, and a
 * Reconnecting-to-Connected change re-creates every tracked stream. The instance must be built on
 * a thread that has a synchronization context, because a field initializer calls
 * TaskScheduler.FromCurrentSynchronizationContext, which throws otherwise.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeStation.MarketData.Interop;
using TradeStation.MarketData.Common;
using PTAControls;

namespace MarketDataEngine
{
    partial class MarketDataWrapper : IDisposable
    {

        /// <summary>
        /// Rows are written only from work queued on _taskScheduler or observed on
        /// _observeScheduler; other threads here only read it.
        /// </summary>
        private PositionsDataSet dataSet = null;
        private CALMarketDataProvider mdp = null;
        /// <summary>
        /// Keys are the symbols passed to Subscribe(string); an entry is removed when its count
        /// reaches zero. Streams made by Subscribe(string[]) are not kept here and are not renewed
        /// on reconnect.
        /// </summary>
        private Dictionary<string, _SubscriptionData> _dicSubs = new Dictionary<string, _SubscriptionData>();
        /// <summary>
        /// RefCnt counts Subscribe(string) calls not yet matched by Unsubscribe(string); Stream is
        /// the live quote subscription, disposed to stop quotes and replaced by reconnected.
        /// </summary>
        private class _SubscriptionData
        {
            public int RefCnt;
            public IDisposable Stream;
            public _SubscriptionData(int rc, IDisposable stream)
            {
                RefCnt = rc;
                Stream = stream;
            }
        }

        /// <summary>
        /// Returns null for an unknown symbol instead of throwing, so callers branch on null.
        /// </summary>
        private _SubscriptionData _FindSubscription(string symbol)
        {
            _SubscriptionData value;
            if (_dicSubs.TryGetValue(symbol, out value))
                return value;
            else
                return null;
        }

        /// <summary>
        /// Dispatcher.CurrentDispatcher is the constructing thread's dispatcher, created if it has
        /// none, so quote and history callbacks run on that thread. ObserveOn reads this field when
        /// a subscription is made, so a new value set through Scheduler applies only to later
        /// subscriptions.
        /// </summary>
        private IScheduler _observeScheduler = new DispatcherScheduler(System.Windows.Threading.Dispatcher.CurrentDispatcher);

        /// <summary>
        /// The numeric values come from declaration order (STOCK is 2, STOCKOPTION 3, INDEX 4,
        /// INDEXOPTION 8); they go into symbol queries and are compared with FullQuote.Category, so
        /// reordering the members changes both.
        /// </summary>
        private enum CALInstrumentCategory
        {
            FUTURE,
            FUTUREOPTION,
            STOCK,
            STOCKOPTION,
            INDEX,
            CURROPTION,
            MUTUALFUND,
            MONEYMKTFUND,
            INDEXOPTION,
            CASH,
            BOND,
            SPREAD,
            FOREX,
            CPCSYMBOL,
            COMPOSITE,
            FUTUREROOT,
            FUTUREOPTIONROOT,
            STOCKOPTIONROOT,
            UNKNOWN = 254,
            ALL = 255
        };

        /// <summary>
        /// Runs the add step of loadChain and the delete methods; DeleteChain, DeleteHistory and
        /// DeleteAll block on the task they queue here.
        /// </summary>
        private TaskScheduler _taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

        /// <summary>
        /// Written as it stands into the option chain query by queryOptionChain, along with
        /// numExpirations below.
        /// </summary>
        private int proximityOnStrikes = 25;
        private int numExpirations = 99;
        /// <summary>
        /// Milliseconds: 30*1000 gives a 30-second limit for one whole chain load.
        /// </summary>
        private int _timeout = 30*1000;

        private IDisposable _connectionWatcher;
        /// <summary>
        /// Last status received; the constructor's callback compares it with the new one to spot a
        /// reconnect.
        /// </summary>
        private CAL.ConnectionStatus status;

        #region Public Methods
        /// <summary>
        /// Subscribes to the status stream at once, so ConnectionStatus can fire before the
        /// constructor returns and the subscription lives until Dispose.
        /// </summary>
        public MarketDataWrapper(CALMarketDataProvider mdp, PositionsDataSet dataSet)
        {
            this.dataSet = dataSet;
            this.mdp = mdp;
            _connectionWatcher = mdp.Connection.Status.Subscribe(
                status =>
                {
                    // The old value is saved before the overwrite so the change can be tested:
                    // Reconnecting then Connected renews streams, but Disconnected then Connected,
                    // or any change with no tracked subscriptions, does not.
                    CAL.ConnectionStatus prevStatus = this.status;
                    this.status = status;
                    if (ConnectionStatus != null)
                        ConnectionStatus(this, status);

                    if (prevStatus == CAL.ConnectionStatus.Reconnecting && this.status == CAL.ConnectionStatus.Connected &&
                        _dicSubs.Count > 0)
                    {
                        reconnected();
                    }
                },
                ex => Debug.WriteLine(ex.Message),
                () => { });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MarketDataWrapper()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the first call does any work, because mdp is set to null afterwards; from the
        /// finalizer it does none, as the watcher and the provider may be gone or finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && mdp != null)
            {
                _connectionWatcher.Dispose();
                // After this Provider returns null.
                mdp.Dispose();
                mdp = null;
            }
        }

        /// <summary>
        /// Replaces each tracked stream with a fresh one for the same symbol and keeps its RefCnt.
        /// Assigning Stream only changes the entry object, not the dictionary, so enumeration is
        /// not invalidated.
        /// </summary>
        void reconnected()
        {
            foreach (KeyValuePair<string, _SubscriptionData> kvp in _dicSubs)
            {
                kvp.Value.Stream.Dispose();
                kvp.Value.Stream = subscribe(kvp.Key);
            }
        }

        /// <summary>
        /// Raised on UIScheduler with the load's Exception result, null on success.
        /// </summary>
        public event AsyncCompletedEventHandler LoadChainCompleted;
        /// <summary>
        /// Raised on _observeScheduler when the history stream ends, or on the caller's thread if
        /// starting it throws.
        /// </summary>
        public event AsyncCompletedEventHandler LoadHistoryCompleted;
        public event AsyncCompletedEventHandler LoadSymbolCompleted;
        /// <summary>
        /// Raised on whatever thread the provider's status stream signals on.
        /// </summary>
        public event ConnectionStatusEventHandler ConnectionStatus;
        public CALMarketDataProvider Provider { get { return mdp; } }
        public int ProximityOnStrikes
        {
            get
            {
                return proximityOnStrikes;
            }
            set
            {
                proximityOnStrikes = value;
            }
        }
        public int NumExpirations
        {
            get
            {
                return numExpirations;
            }
            set
            {
                numExpirations = value;
            }
        }
        /// <summary>
        /// Write-only; changes where later quote and history callbacks run, including streams
        /// renewed by reconnected.
        /// </summary>
        public IScheduler Scheduler
        {
            set
            {
                _observeScheduler = value;
            }
        }
        /// <summary>
        /// Write-only; replaces the scheduler for later add steps and deletes.
        /// </summary>
        public TaskScheduler TskScheduler
        {
            set
            {
                _taskScheduler = value;
            }
        }
        public PositionsDataSet DataSet
        {
            set
            {
                dataSet = value;
            }
            get
            {
                return dataSet;
            }
        }
        public CAL.ConnectionStatus CurrentConnectionStatus { get{ return status;  } }

        private TaskScheduler m_uiScheduler;
        /// <summary>
        /// Null until set. LoadChain passes it to ContinueWith, which throws ArgumentNullException
        /// for a null scheduler, so it must be set before the first load.
        /// </summary>
        public TaskScheduler UIScheduler
        { 
            get
            {
                return m_uiScheduler;
            }
            set
            {
                m_uiScheduler = value;
            }
        }

        /// <summary>
        /// Milliseconds given to Task.WaitAll; Timeout.Infinite (-1) waits without limit, and other
        /// negative values make WaitAll throw, which the completion task returns as its result.
        /// </summary>
        public int Timeout 
        { 
            get
            {
                return _timeout;
            }
            set
            {
                _timeout = value;
            }
        }

        /// <summary>
        /// At most one chain load is pending: LoadChain cancels this source and waits on the task
        /// before starting another.
        /// </summary>
        CancellationTokenSource _pendingTokenSource;
        Task<Exception> _pendingTask;

        /// <summary>
        /// Starts a load and returns without waiting for it; its outcome only reaches callers
        /// through LoadChainCompleted, whose AsyncCompletedEventArgs carry tag as UserState.
        /// </summary>
        public void LoadChain(string underlying, object tag)
        {

            // Cancelling a source twice is harmless, but an already cancelled one is skipped.
            if (_pendingTokenSource != null && !_pendingTokenSource.IsCancellationRequested)
                _pendingTokenSource.Cancel();

            // The earlier load's completion task ends as soon as it sees the cancel, without
            // waiting for its add step, which may be queued on this very thread.
            if (_pendingTask != null)
                _pendingTask.Wait();

            // Each load gets its own source so a later cancel cannot reach a finished load, and
            // the cleanup below can tell loads apart by reference.
            CancellationTokenSource cts = new CancellationTokenSource();

            // keep track of loading chain task
            _pendingTask = loadChain(underlying, cts);
            _pendingTokenSource = cts;

            // fire symbol loading completed event when task is complete
            _pendingTask.ContinueWith(tsk =>
            {
                // tsk.Result is null on success, or a TimeoutException, OperationCanceledException
                // or flattened AggregateException; only the cancel case sets Cancelled. A throwing
                // handler is swallowed so the cleanup below still runs.
                if (LoadChainCompleted != null)
                {
                    bool isCancel = false;
                    if (tsk.Result is OperationCanceledException)
                        isCancel = true;
                    try
                    {
                        LoadChainCompleted(this, new AsyncCompletedEventArgs(tsk.Result, isCancel, tag));
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                }

                // Cleared only while this load is still the pending one: a cancelled load's
                // continuation runs after the next LoadChain has stored its own.
                if (_pendingTokenSource == cts)
                {
                    _pendingTask = null;
                    _pendingTokenSource = null;
                }

            }, UIScheduler); // runs on UI thread
        }

        /// <summary>
        /// Returns a task that does not fault: every failure comes back as its Exception result.
        /// Despite its public access it does not touch _pendingTask, so calling it directly
        /// bypasses LoadChain's one-at-a-time rule.
        /// </summary>
        public Task<Exception> loadChain(string underlying, CancellationTokenSource cts)
        {
            List<Task> lTasks = new List<Task>();
            Symbol uSymbol = null;
            IEnumerable<IntradayBar> eHistory = null;
            DateTime dtSessionOpen = new DateTime();
            DateTime dtSessionClose = new DateTime();
            IEnumerable<Symbol> chain = null;

            // run first task to gather everything except adding to dataset
            Task tChain = Task.Factory.StartNew(tsk =>
            {
                // cts is passed to StartNew as the state object, received here as tsk and unused,
                // so the task has no cancellation token; a cancel thrown here faults the task
                // rather than cancelling it, which tAdd detects through tsk.Exception.
                cts.Token.ThrowIfCancellationRequested();
                uSymbol = querySymbol(underlying);
                cts.Token.ThrowIfCancellationRequested();
                querySessions(underlying, out dtSessionOpen, out dtSessionClose);
                cts.Token.ThrowIfCancellationRequested();
                eHistory = queryHistory(underlying, 1, BarsUnit.DAILY, 100);
                cts.Token.ThrowIfCancellationRequested();
                chain = queryOptionChain(uSymbol);
                cts.Token.ThrowIfCancellationRequested();
            }, cts);
            lTasks.Add(tChain);

            // add all the results to dataset on UI thread
            Task tAdd = tChain.ContinueWith(tsk =>
            {
                // ContinueWith without options runs whatever tChain's outcome, so a faulted gather
                // must be checked here. If querySymbol found nothing or the chain is null, nothing
                // is changed and the load still reports success with a null result.
                if (tsk.Exception != null)
                    return;
                // process results in dataset
                if (uSymbol != null && chain != null)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    // Drops every tracked subscription, for all underlyings and not only this one,
                    // before rows are removed. A cancel between the steps below leaves the steps
                    // already run in place, for example the old chain deleted with no new one
                    // added.
                    UnsubscribeAll();
                    cts.Token.ThrowIfCancellationRequested();
                    deleteChainSync(underlying);
                    cts.Token.ThrowIfCancellationRequested();
                    deleteHistorySync(underlying);
                    cts.Token.ThrowIfCancellationRequested();
                    addUnderlierToDataSet(uSymbol, dtSessionOpen, dtSessionClose);
                    cts.Token.ThrowIfCancellationRequested();
                    // eHistory is lazy, so the bars are pulled from the provider here on
                    // _taskScheduler's thread, not in the gather task.
                    addHistoryToDataSet(underlying, eHistory);
                    cts.Token.ThrowIfCancellationRequested();
                    addOptionsToDataSet(chain, underlying, dtSessionClose);
                    cts.Token.ThrowIfCancellationRequested();
                }
            }, _taskScheduler); // runs on UI thread
            lTasks.Add(tAdd);

            // task to trigger event on completion of all tasks in list
            Task<Exception> tComplete = Task.Factory.StartNew<Exception>(() =>
            {
                // Task.WaitAll with a token throws OperationCanceledException on cancel, caught by
                // the general catch below. A faulted task makes it throw AggregateException: if
                // querySymbol threw, the inner exception is that wrapped Exception, so the
                // flattened aggregate is returned.
                try
                {
                    // WaitAll covers both the gather task and the UI-thread add step, so the
                    // timeout bounds the whole load; a timeout is returned as a value rather than
                    // thrown, so the completion handler sees it in tsk.Result. A cancel ends the
                    // wait at once, returned below as an OperationCanceledException.
                    bool b = Task.WaitAll(lTasks.ToArray(), Timeout, cts.Token);
                    if (!b)
                        return new TimeoutException("Timeout Loading Chain");
                }
                catch (AggregateException ex)
                {
                    if (ex.InnerException != null && ex.InnerException is OperationCanceledException)
                    {
                        Console.WriteLine("Task cancel detected");
                        return ex.InnerException;
                    }
                    return ex.Flatten();
                }
                catch (Exception ex)
                {
                    return ex;
                }
                finally
                {
                    lTasks.Clear();
                }
                return null;
            });

            return tComplete;
        }

        /// <summary>
        /// Runs deleteChainSync on _taskScheduler and blocks until it ends; a failure surfaces from
        /// Wait as an AggregateException.
        /// </summary>
        public void DeleteChain(string underlying)
        {
            Task task = Task.Factory.StartNew(() =>
            {
                deleteChainSync(underlying);
            }, CancellationToken.None,
                   TaskCreationOptions.None,
                   _taskScheduler);

            task.Wait();
        }

        /// <summary>
        /// Does nothing, and raises no event, when the underlier has no row. Existing history rows
        /// are not deleted first, and the subscription is not returned, so the caller cannot stop
        /// it early.
        /// </summary>
        public void LoadHistoryAsync(string symbol, int size, BarsUnit unit, int barsBack, object tag)
        {
            try
            {
                PositionsDataSet.UnderliersRow row = dataSet.GetUnderlierBySymbol(symbol);
                if (row != null)
                {
                    int index = 0;
                    // index counts bars in arrival order, so BARINDEX runs 0, 1, 2 and so on, with
                    // a gap for each bar addHistoryItem skips.
                    IObservable<IntradayBar> history = mdp.GetBars(symbol, size, unit.ToString(), barsBack, true);

                    history.SubscribeOn(System.Reactive.Concurrency.Scheduler.ThreadPool).
                    ObserveOn(_observeScheduler).
                    Take(barsBack).
                    Subscribe(
                        q =>
                        {
                            this.addHistoryItem(q, symbol, index++);
                        },
                    ex =>
                    {
                        if (LoadHistoryCompleted != null)
                            LoadHistoryCompleted(this, new AsyncCompletedEventArgs(ex, false, tag));
                    },
                    () =>
                    {
                        if (LoadHistoryCompleted != null)
                            LoadHistoryCompleted(this, new AsyncCompletedEventArgs(null, false, tag));
                    }
                    );
                }
            }
            catch (Exception ex)
            {
                if (LoadHistoryCompleted != null)
                    LoadHistoryCompleted(this, new AsyncCompletedEventArgs(new Exception(
                            String.Format("Failed to load history for {0}", symbol), ex), false, tag));
                return;
            }
        }

        /// <summary>
        /// Take and ToEnumerable are lazy: nothing is pulled from the observable until the result
        /// is enumerated, and enumeration then blocks until the bars arrive or the stream ends.
        /// </summary>
        IEnumerable<IntradayBar> queryHistory(string symbol, int size, BarsUnit unit, int barsBack)
        {
            IObservable<IntradayBar> history = mdp.GetBars(symbol, size, unit.ToString(), barsBack, true);
            IEnumerable<IntradayBar> eHistory = history.Take(barsBack).ToEnumerable();
            return eHistory;
        }

        /// <summary>
        /// Same queued-and-blocking pattern as DeleteChain, for the history rows.
        /// </summary>
        public void DeleteHistory(string underlying)
        {
            Task task = Task.Factory.StartNew(() =>
            {
                deleteHistorySync(underlying);
            }, CancellationToken.None,
                   TaskCreationOptions.None,
                   _taskScheduler);

            task.Wait();
        }



        /// <summary>
        /// Untracked stream: the caller owns the returned handle, releases it through
        /// Unsubscribe(IDisposable), and it is not renewed after a reconnect. Stream errors are
        /// ignored.
        /// </summary>
        public IDisposable Subscribe(string[] symbols)
        {
            var stream = mdp.GetFullQuoteStream(symbols);
            IDisposable fq = stream.SubscribeOn(System.Reactive.Concurrency.Scheduler.ThreadPool)
                .ObserveOn(_observeScheduler)
                .Subscribe(q =>
                {
                    updateMarketData(q);
                }, ex => { }, () => { });
            return fq;
        }

        public void Unsubscribe(IDisposable stream)
        {
            if (stream != null)
                stream.Dispose();

            return;
        }

        /// <summary>
        /// Opens one stream per symbol however often it is asked for: Subscribe("X") twice gives
        /// one stream with RefCnt 2, and only the second Unsubscribe("X") disposes it.
        /// </summary>
        public void Subscribe(string symbol)
        {
            _SubscriptionData sd = _FindSubscription(symbol);
            if (sd == null)
            {
                IDisposable d = subscribe(symbol);
                _dicSubs.Add(symbol, new _SubscriptionData(1, d));
            }
            else
                ++sd.RefCnt;
        }


        /// <summary>
        /// Builds the single-symbol stream shared by Subscribe(string) and reconnected, without
        /// touching _dicSubs.
        /// </summary>
        IDisposable subscribe(string symbol)
        {
            var stream = mdp.GetFullQuoteStream(new string[] { symbol });
            IDisposable d = stream.SubscribeOn(System.Reactive.Concurrency.Scheduler.ThreadPool).ObserveOn(_observeScheduler).Subscribe(
                q =>
                {
                    updateMarketData(q);
                }, ex => { }, () => { }
                );

            return d;
        }

        /// <summary>
        /// Unknown symbols, or extra calls after the count reached zero, are ignored.
        /// </summary>
        public void Unsubscribe(string symbol)
        {
            _SubscriptionData sd = _FindSubscription(symbol);
            if (sd != null)
            {
                if (--sd.RefCnt == 0)
                {
                    sd.Stream.Dispose();
                    _dicSubs.Remove(symbol);
                }
            }
        }

        /// <summary>
        /// Releases one reference for each option row of the underlying and then one for the
        /// underlying itself; returns at once if the underlier has no row.
        /// </summary>
        public void UnSubscribeChain(string underlying)
        {
            PositionsDataSet.UnderliersRow row = DataSet.GetUnderlierBySymbol(underlying);
            if (row == null)
                return;

            var symbols = from optRow in dataSet.Options
                          where optRow.USYMBOL == underlying
                          select optRow.SYMBOL;

            int count = 0;
            foreach (string sym in symbols)
            {
                Unsubscribe(sym);
                // Pauses 2 ms after every 100 symbols, so 250 options pause twice; with the 100 ms
                // sleep below, the caller's thread is blocked for the whole loop.
                if ((++count % 100) == 0)
                    Thread.Sleep(2);
            }
            Thread.Sleep(100);
            Unsubscribe(underlying);
        }

        /// <summary>
        /// Disposes every tracked stream whatever its RefCnt, so later Unsubscribe calls for those
        /// symbols find nothing.
        /// </summary>
        public void UnsubscribeAll()
        {
            foreach (KeyValuePair<string, _SubscriptionData> kvp in _dicSubs)
            {
                kvp.Value.Stream.Dispose();
            }
            _dicSubs.Clear();
        }

        /// <summary>
        /// Stops all tracked streams, then clears options and underliers on _taskScheduler and
        /// blocks until done; UnderlierHistory is left as it is.
        /// </summary>
        public void DeleteAll()
        {
            UnsubscribeAll();
            // schedule task to delete everything
            Task task = Task.Factory.StartNew(() =>
            {
                // With constraints off the two tables can be cleared in any order; setting it back
                // to true checks the data again and throws ConstraintException if a rule is
                // broken.
                dataSet.EnforceConstraints = false;
                dataSet.Options.Clear();
                dataSet.Underliers.Clear();
                dataSet.EnforceConstraints = true;
            }, CancellationToken.None,
                   TaskCreationOptions.None,
                   _taskScheduler);

            task.Wait();

        }

        /// <summary>
        /// Snapshot copy of the tracked symbols; streams from Subscribe(string[]) are not included.
        /// </summary>
        public string[] GetSubscribedSymbols()
        {
            return _dicSubs.Keys.ToArray();
        }
        #endregion

        #region Private Methods
        void deleteChainSync(string underlying)
        {
            // Materialized into an array before deleting, because deleting while the query still
            // walks the table's rows would change the collection under it.
            var toDelete = from optRow in dataSet.Options
                           where optRow.USYMBOL == underlying
                           select optRow;

            PositionsDataSet.OptionsRow[] arOpt = toDelete.ToArray();
            try
            {
                dataSet.Underliers.BeginLoadData();
                dataSet.Options.BeginLoadData();

                foreach (PositionsDataSet.OptionsRow row in arOpt)
                {
                    row.Delete();
                }

                PositionsDataSet.UnderliersRow ulRow = dataSet.GetUnderlierBySymbol(underlying);
                if (ulRow != null)
                    ulRow.Delete();

                // Delete only marks rows; AcceptChanges removes them for good, and it also commits
                // every other pending change in these tables. EndLoadData in the finally can throw
                // ConstraintException if the tables are left inconsistent.
                dataSet.Options.AcceptChanges();
                dataSet.Underliers.AcceptChanges();

            }
            finally
            {
                dataSet.Underliers.EndLoadData();
                dataSet.Options.EndLoadData();
            }
        }

        void deleteHistorySync(string underlying)
        {
            // Materialized first for the same reason as in deleteChainSync; AcceptChanges below
            // commits all pending history changes, not just these deletions.
            var histToDelete = from row in dataSet.UnderlierHistory
                               where row.USYMBOL == underlying
                               select row;

            PositionsDataSet.UnderlierHistoryRow[] arHist = histToDelete.ToArray();

            try
            {
                dataSet.UnderlierHistory.BeginLoadData();

                foreach (PositionsDataSet.UnderlierHistoryRow row in arHist)
                {
                    row.Delete();
                }

                dataSet.UnderlierHistory.AcceptChanges();
            }
            finally
            {
                dataSet.UnderlierHistory.EndLoadData();
            }
        }

        /// <summary>
        /// A null sequence adds nothing. index counts every bar, skipped ones too, so closes 10, 0,
        /// 11 are stored with BARINDEX 0 and 2.
        /// </summary>
        void addHistoryToDataSet(string symbol, IEnumerable<IntradayBar> ienum)
        {
            if (ienum == null)
                return;
            int index = 0;
            foreach(IntradayBar bar in ienum)
                addHistoryItem(bar, symbol, index++);
        }


        /// <summary>
        /// Bars with a close of zero or less give null and add nothing. LoadDataRow with false
        /// leaves the row Added, or updates a row whose primary key matches; columns left null in
        /// the array take their defaults. On failure only the message is kept.
        /// </summary>
        PositionsDataSet.UnderlierHistoryRow addHistoryItem(IntradayBar bar, string underlier, int index)
        {
            if (bar.Close <= 0)
                return null;

            try
            {
                object[] objArr = new object[dataSet.UnderlierHistory.Columns.Count];
                objArr[dataSet.UnderlierHistory.USYMBOLColumn.Ordinal] = underlier;
                objArr[dataSet.UnderlierHistory.BARINDEXColumn.Ordinal] = index;
                objArr[dataSet.UnderlierHistory.CLOSEColumn.Ordinal] = bar.Close;
                PositionsDataSet.UnderlierHistoryRow row =
                    (PositionsDataSet.UnderlierHistoryRow)dataSet.UnderlierHistory.LoadDataRow(objArr, false);
                return row;
            }
            catch (Exception ex)
            {
                throw new Exception(
                    String.Format("Failed to add histry item {0}: {1}", underlier, ex.Message));
            }
        }

        IEnumerable<Symbol> queryOptionChain(Symbol s)
        {
            try
            {
                // ProximityOnStrikes and NumExpirations go into the query text as they stand, and
                // s.Category is formatted with its name or number as the Symbol type gives it. A
                // failure is rethrown with its message only.
                string sQuery = String.Format(@"366=""1"" AND 190=""{0}"" AND 209=""{1}"" AND 382=""{2}"" AND 381=""{3}"" AND 433=""{4}"" AND 511=""US""",
                    s.Category, s.Name, ProximityOnStrikes, NumExpirations, 0x02);
                return mdp.SearchSymbols(sQuery);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    String.Format("Failed to load chain {0}: {1}", s.Name, ex.Message));
            }
            
        }
        Symbol querySymbol(string name)
        {
            // try as a stock first, then as an index
            try
            {
                // Searches with the name upper-cased, first as STOCK; any error there is ignored
                // so the INDEX search still runs.
                string sQuery = String.Format(@"31=""{0}"" AND 258=""{1}"" AND 366=""0"" AND 190=""{2}""", name.ToUpper(), 1, (int)CALInstrumentCategory.STOCK);
                IEnumerable<Symbol> sList = mdp.SearchSymbols(sQuery);
                if (sList.Count() != 0)
                    return sList.First();
            }
            catch (Exception)
            {
            }

            try
            {
                // An error in this second search is wrapped and thrown; if both searches find
                // nothing, null is returned and loadChain adds nothing. With several matches the
                // first is taken.
                string sQuery = String.Format(@"31=""{0}"" AND 258=""{1}"" AND 366=""0"" AND 190=""{2}""", name.ToUpper(), 1, (int)CALInstrumentCategory.INDEX);
                IEnumerable<Symbol> sList = mdp.SearchSymbols(sQuery);
                if (sList.Count() != 0)
                    return sList.First();
            }
            catch (Exception ex)
            {
                throw new Exception(
                    String.Format("Failed to load symbol {0}: {1}", name, ex.Message));
            }            

            // fall through
            return null;
        }

        void querySessions(string name, out DateTime open, out DateTime close)
        {
            // With no sessions both values stay at the default DateTime, and that is what is
            // stored as the underlier's session times.
            open = close = new DateTime();
            // session info
            try
            {
                Sessions sessions = mdp.GetTradingSessions(name);
                DateTime now = DateTime.Now;
                foreach (Session s in sessions)
                {
                    // Only the first session is used: its start hour and minute are put on today's
                    // local calendar day as UTC and converted to local time; close is open plus
                    // duration minutes, so 390 minutes puts close six and a half hours after open.
                    open = new DateTime(now.Year, now.Month, now.Day,
                        s.start_time_hour, s.start_time_minute, 0, DateTimeKind.Utc).ToLocalTime();
                    close = open.AddMinutes(s.duration);
                    break;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(
                    String.Format("Failed to load sessions for symbol {0}: {1}", name, ex.Message));
            }
        }
        void updateMarketData(FullQuote q)
        {
            // Only STOCK and INDEX quotes update underliers and only STOCKOPTION and INDEXOPTION
            // quotes update options; other categories, and quotes with no matching row, are
            // dropped.
            if (q.Category == (uint)CALInstrumentCategory.STOCK || q.Category == (uint)CALInstrumentCategory.INDEX)
            {
                PositionsDataSet.UnderliersRow row = dataSet.GetUnderlierBySymbol(q.Symbol);
                if (row == null)
                    return;
                // Each column is written only when it is null or differs, so an unchanged value is
                // not written again and raises no column-change events. Sizes are stored as int
                // here but as double for options.
                if (row.IsAskNull() || row.Ask  != q.Ask)
                    row.Ask = q.Ask;
                if (row.IsBidNull() || row.Bid  != q.Bid)
                    row.Bid = q.Bid;
                if (row.IsAsk_SizeNull() || row.Ask_Size  != q.AskSize)
                    row.Ask_Size = (int)q.AskSize;
                if (row.IsBid_SizeNull() || row.Bid_Size  != q.BidSize)
                    row.Bid_Size = (int)q.BidSize;
                if (row.IsLastNull() || row.Last  != q.Last)
                    row.Last = q.Last;
                if (row.IsNet_ChgNull() || row.Net_Chg  != q.NetChange)
                    row.Net_Chg = q.NetChange;
                if (row.IsOpenNull() || row.Open != q.Open)
                    row.Open = q.Open;
                if (row.IsHighNull() || row.High  != q.High)
                    row.High = q.High;
                if (row.IsLowNull() || row.Low  != q.Low)
                    row.Low = q.Low;
                if (row.IsHigh_52_WkNull() || row.High_52_Wk  != q.High52Week)
                    row.High_52_Wk = q.High52Week;
                if (row.IsLow_52_WkNull() || row.Low_52_Wk  != q.Low52Week)
                    row.Low_52_Wk = q.Low52Week;
                if (row.Is_Net_Chg__Null() || row._Net_Chg__  != q.NetChangePct)
                    row._Net_Chg__ = q.NetChangePct;
                if (row.IsPrev_VolumeNull() || row.Prev_Volume  != q.PreviousVolume)
                    row.Prev_Volume = (double)q.PreviousVolume;
                if (row.IsVolumeNull() || row.Volume  != (int)q.Volume)
                    row.Volume = (int)q.Volume;
                if (row.IsCloseNull() || row.Close  != q.Close)
                    row.Close = q.Close;
                if (row.IsPrev_CLoseNull() || row.Prev_CLose  != q.PreviousClose)
                    row.Prev_CLose = q.PreviousClose;
                if (row.IsPut_VolNull() || row.Put_Vol  != (int)q.PutVolume)
                    row.Put_Vol = (int)q.PutVolume;
                if (row.IsCall_VolNull() || row.Call_Vol  != (int)q.CallVolume)
                    row.Call_Vol = (int)q.CallVolume;
            }
            else if (q.Category == (uint)CALInstrumentCategory.STOCKOPTION || q.Category == (uint)CALInstrumentCategory.INDEXOPTION)
            {
                // Same compare-then-write pattern for option rows; volume is compared after the
                // int cast, and open interest is written as the quote gives it.
                PositionsDataSet.OptionsRow row = dataSet.GetOptionBySymbol(q.Symbol);
                if (row == null)
                    return;
                if (row.IsAskNull() || row.Ask  != q.Ask)
                    row.Ask = q.Ask;
                if (row.IsBidNull() || row.Bid  != q.Bid)
                    row.Bid = q.Bid;
                if (row.IsAsk_SizeNull() || row.Ask_Size  != (double)q.AskSize)
                    row.Ask_Size = (double)q.AskSize;
                if (row.IsBid_SizeNull() || row.Bid_Size  != (double)q.BidSize)
                    row.Bid_Size = (double)q.BidSize;
                if (row.IsLastNull() || row.Last  != q.Last)
                    row.Last = q.Last;
                if (row.IsNet_ChgNull() || row.Net_Chg  != q.NetChange)
                    row.Net_Chg = q.NetChange;
                if (row.IsOpenNull() || row.Open  != q.Open)
                    row.Open = q.Open;
                if (row.IsHighNull() || row.High  != q.High)
                    row.High = q.High;
                if (row.IsLowNull() || row.Low  != q.Low)
                    row.Low = q.Low;
                if (row.IsHigh_52_WkNull() || row.High_52_Wk  != q.High52Week)
                    row.High_52_Wk = q.High52Week;
                if (row.IsLow_52_WkNull() || row.Low_52_Wk  != q.Low52Week)
                    row.Low_52_Wk = q.Low52Week;
                if (row.Is_Net_Chg__Null() || row._Net_Chg__  !=q.NetChangePct)
                    row._Net_Chg__ = q.NetChangePct;
                if (row.IsPrev_VolumeNull() || row.Prev_Volume  != q.PreviousVolume)
                    row.Prev_Volume = (double)q.PreviousVolume;
                if (row.IsOp_IntstNull() || row.Op_Intst  != q.DailyOpenInterest)
                    row.Op_Intst = q.DailyOpenInterest;
                if (row.IsVolumeNull() || row.Volume  != (int)q.Volume)
                    row.Volume = (int)q.Volume;
                if (row.IsCloseNull() || row.Close  != q.PreviousClose)
                    row.Close = q.PreviousClose; // all option close = prev close
            }
        }

        /// <summary>
        /// Call and Put map to their OptionType; every other value maps to NotOption.
        /// </summary>
        static OptionType convertOType(int CALOtype)
        {
            OptionType ety;
            switch(CALOtype)
            {
                case (int)OptionSide.Call:
                    ety = OptionType.Call;
                    break;
                case (int)OptionSide.Put:
                    ety = OptionType.Put;
                    break;
                default:
                    ety = OptionType.NotOption;
                    break;
            }
            return ety;
        }

        /// <summary>
        /// True when the symbol has a row in either the underlier or the option table.
        /// </summary>
        bool isLoaded(string symbol)
        {
            if (dataSet.GetUnderlierBySymbol(symbol) != null ||
                dataSet.GetOptionBySymbol(symbol) != null)
                return true;
            return false;
        }

        IEnumerable<Symbol> sortChain(IEnumerable<Symbol> chain)
        {
            // OrderBy re-sorts rather than adding keys, but it is stable, so the last key wins and
            // earlier ones break ties: the result is by expiration, then strike, then option type
            // descending.
            var ssChain = chain.OrderByDescending(symbol => symbol.OptionType). //calls first
                                OrderBy(symbol => symbol.StrikePrice).
                                OrderBy(symbol => symbol.ExpirationDate);
            return ssChain;
        }

        /// <summary>
        /// Adds options in sorted order inside one BeginLoadData/EndLoadData bracket; a failure is
        /// rethrown with its message only, and EndLoadData always runs.
        /// </summary>
        void addOptionsToDataSet(IEnumerable<Symbol> chain, string underlying, DateTime dtSessionClose)
        {
            try
            {
                IEnumerable<Symbol> ssChain = sortChain(chain);

                dataSet.Options.BeginLoadData();
                int count = 0;
                // count pairs calls with puts, even meaning a call is due. Trace C100, P100, C105,
                // C110, P110, P115: C100 0 to 1, P100 to 2, C105 to 3, C110 at 3 to 5, P110 to 6,
                // P115 at 6 skipped; a put with no call before it in the sorted order is dropped.
                foreach (Symbol root in ssChain)
                { 
                    // only process even numbers when doing calls
                    if (count % 2 == 0 && root.OptionType == (int)OptionSide.Put)
                        continue;
                    // a call where a put was due: the call before had no put, so this call
                    // starts the next pair
                    if (count % 2 != 0 && root.OptionType == (int)OptionSide.Call)
                        ++count;
                    ++count;
                    
                    // Only options without a deliverable and not already in the Options table are
                    // passed to addOption.
                    if (String.IsNullOrEmpty(root.Deliverable) &&
                        dataSet.GetOptionBySymbol(root.Name) == null)
                        addOption(underlying, root, dtSessionClose);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(
                    String.Format("Failed to retrieve option chain for {0}: {1}", underlying, ex.Message));
            }
            finally
            {
                dataSet.Options.EndLoadData();
            }
        }

        PositionsDataSet.UnderliersRow addUnderlierToDataSet(Symbol uSymbol, DateTime dtSessionOpen, DateTime dtSessionClose)
        {
            // An existing row is returned unchanged, so its session times are not refreshed;
            // loadChain deletes the underlier first, so a fresh row is added there.
            PositionsDataSet.UnderliersRow row = dataSet.GetUnderlierBySymbol(uSymbol.Name);
            if (row != null)
                return row;  // already exists
            try
            {
                dataSet.Underliers.BeginLoadData();
                object[] objArr = new object[dataSet.Underliers.Columns.Count];
                objArr[dataSet.Underliers.SYMBOLColumn.Ordinal] = uSymbol.Name;
                objArr[dataSet.Underliers.UDESCRIPTIONColumn.Ordinal] = uSymbol.Description;
                objArr[dataSet.Underliers.Session1OpenColumn.Ordinal] = dtSessionOpen;
                objArr[dataSet.Underliers.Session1CloseColumn.Ordinal] = dtSessionClose;
                objArr[dataSet.Underliers.LocalTimeOffsetColumn.Ordinal] = uSymbol.LocalTimeZoneMinutesFromGMT;
                objArr[dataSet.Underliers.ExchangeTimeOffsetColumn.Ordinal] = uSymbol.ExchangeTimeZoneMinutesFromGMT;
                objArr[dataSet.Underliers.BaseCodeColumn.Ordinal] = (short)uSymbol.BaseCode;
                // Put and call volumes and their ratio start at 0; updateMarketData later
                // overwrites the two volumes from quotes.
                objArr[dataSet.Underliers.Put_VolColumn.Ordinal] = 0;
                objArr[dataSet.Underliers.Call_VolColumn.Ordinal] = 0;
                objArr[dataSet.Underliers.PutCall_Vol_RatioColumn.Ordinal] = 0;

                PositionsDataSet.UnderliersRow ur = (PositionsDataSet.UnderliersRow)dataSet.Underliers.LoadDataRow(objArr, false);

                return ur;
            }
            catch (Exception ex)
            {
                throw new Exception(
                    String.Format("Failed to insert underlier {0}: {1}", uSymbol, ex.Message));
            }
            finally
            {
                dataSet.Underliers.EndLoadData();
            }
        }

        // returns the date when the settlement value is established
        public static DateTime GetSettlementDateTime(DateTime expir, DateTime session1Close,
            ExpiryType expiryType, AmPmSettled ampm)
        {
            // Expiration day at the session close time; Monthly steps back one day and AM another,
            // so a Monthly AM expiry on a Friday closing at 16:00 gives Wednesday 16:00, while a
            // PM non-monthly one stays on the day itself.
            DateTime settleTime = expir.Date + session1Close.TimeOfDay;
            if (expiryType == ExpiryType.Monthly) // monthly expire Friday, so look at Thursday
                settleTime = settleTime.AddDays(-1);
            if (ampm == AmPmSettled.AM) // SPX
                settleTime = settleTime.AddDays(-1); // Exp 3/16 won't be determined until 3/15
            return settleTime;
        }

        #endregion
    }
}
