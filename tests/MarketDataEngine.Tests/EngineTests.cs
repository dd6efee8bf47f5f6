using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PTAControls;
using TradeStation.MarketData.Interop;
using Xunit;

namespace MarketDataEngine.Tests
{
    /// <summary>
    /// The engine's features, one test each, through Engine as a client uses it, on the stand-in's
    /// sample data.
    /// </summary>
    public class EngineTests
    {
        [Fact]
        public void ConnectionStatusReachesTheClientAndReconnectRebuildsStreams()
        {
            using (Client c = new Client())
            {
                List<CAL.ConnectionStatus> seen = new List<CAL.ConnectionStatus>();
                // The handler is attached before any change, so seen records only what the engine
                // raises from here on.
                UiThread.Invoke(() => c.Engine.ConnectionStatus += (sender, status) => seen.Add(status));
                Assert.Equal(CAL.ConnectionStatus.Connected, c.Engine.CurrentConnectionStatus);
                c.Load("XYZ");
                UiThread.Invoke(() => c.Engine.Subscribe("XYZ"));
                PositionsDataSet.UnderliersRow ur = c.DataSet.GetUnderlierBySymbol("XYZ");
                Assert.True(UiThread.WaitUntil(() => !ur.IsBidNull()));

                UiThread.Invoke(() =>
                {
                    // Clearing Bid means only a quote from a rebuilt stream can refill it.
                    ur["Bid"] = DBNull.Value;
                    c.Provider.Connection.Status.OnNext(CAL.ConnectionStatus.Reconnecting);
                    // The status follows the subject at once, inside the same UI call.
                    Assert.Equal(CAL.ConnectionStatus.Reconnecting, c.Engine.CurrentConnectionStatus);
                    c.Provider.Connection.Status.OnNext(CAL.ConnectionStatus.Connected);
                });
                Assert.True(UiThread.WaitUntil(() => !ur.IsBidNull()), "the stream was not rebuilt");
                // Only the two changes are raised; the Connected status current when the handler
                // was attached is not.
                Assert.Equal(new[] { CAL.ConnectionStatus.Reconnecting, CAL.ConnectionStatus.Connected }, seen.ToArray());

                // Disposing the engine clears Provider and disposes the provider, whose status
                // subject then throws on OnNext.
                UiThread.Invoke(() => c.Engine.Dispose());
                Assert.Null(c.Engine.Provider);
                Assert.Throws<ObjectDisposedException>(() => c.Provider.Connection.Status.OnNext(CAL.ConnectionStatus.Reconnecting));
            }
        }

        [Fact]
        public void LoadsAChainThenReplacesItAndKeepsItWhenTheSymbolIsUnknown()
        {
            using (Client c = new Client())
            {
                Assert.Null(c.Load("XYZ").Error);
                Assert.Equal("XYZ", c.Engine.CurrentSymbol);
                PositionsDataSet.UnderliersRow ur = c.DataSet.GetUnderlierBySymbol("XYZ");
                Assert.Equal("XYZ Industries common stock", ur["UDESCRIPTION"]);
                Assert.Equal(-300, ur.LocalTimeOffset);
                // The session record's start is in UTC; here it is 14:30 UTC converted to local
                // time, and the session lasts 390 minutes.
                DateTime open = DateTime.SpecifyKind(DateTime.UtcNow.Date.AddHours(14.5), DateTimeKind.Utc).ToLocalTime();
                Assert.Equal(open.TimeOfDay, ur.Session1Open.TimeOfDay);
                Assert.Equal(TimeSpan.FromMinutes(390), ur.Session1Close - ur.Session1Open);

                // Bars are ordered by BARINDEX; the first of the 30 rows has the oldest close and
                // the last has the newest.
                var history = c.DataSet.UnderlierHistory.OrderBy(h => h.BARINDEX).ToList();
                Assert.Equal(30, history.Count);
                Assert.Equal(100.27, history[0].CLOSE);
                Assert.Equal(100.0, history[29].CLOSE);

                // 13 strikes of calls and puts at 3 expirations; the contract with a deliverable, a call
                // without a put, is left out and costs no option after it.
                Assert.Equal(78, c.DataSet.Options.Count(o => o.USYMBOL == "XYZ"));
                Assert.DoesNotContain(c.DataSet.Options, o => o.STRIKE == 135);
                // A monthly contract settles the day before its expiration at the session close,
                // while the weekly one below settles on its expiration day.
                PositionsDataSet.OptionsRow monthly = c.Option(24, OptionType.Put, 95);
                Assert.Equal(100, monthly.CONTRACTSIZE);
                Assert.Equal((int)ExpirationStyle.American, monthly.EXPIRATIONSTYLE);
                Assert.Equal(monthly.EXPIRATION.AddDays(-1) + ur.Session1Close.TimeOfDay, monthly.SETTLEMENT);
                PositionsDataSet.OptionsRow weekly = c.Option(3, OptionType.Call, 100);
                Assert.Equal(weekly.EXPIRATION + ur.Session1Close.TimeOfDay, weekly.SETTLEMENT);

                // Loading another symbol replaces the chain: the old underlier, its options and
                // the history rows are all removed.
                Assert.Null(c.Load("IDX").Error);
                Assert.Equal("IDX", c.Engine.CurrentSymbol);
                Assert.Null(c.DataSet.GetUnderlierBySymbol("XYZ"));
                Assert.DoesNotContain(c.DataSet.Options, o => o.USYMBOL == "XYZ");
                Assert.Empty(c.DataSet.UnderlierHistory);
                DateTime close = c.DataSet.GetUnderlierBySymbol("IDX").Session1Close;
                Assert.Equal(6, c.DataSet.Options.Count());
                // Regular and AM-settled: two days before expiration, at the session close.
                Assert.All(c.DataSet.Options, o => Assert.Equal(o.EXPIRATION.AddDays(-2) + close.TimeOfDay, o.SETTLEMENT));

                // An unknown symbol returns an error in the event, and the current symbol and its
                // six options stay as they were.
                Engine.LoadCompletedEventArgs unknown = c.Load("NOSUCH");
                Assert.Equal("NOSUCH", unknown.Symbol);
                Assert.NotNull(unknown.Error);
                Assert.Equal("IDX", c.Engine.CurrentSymbol);
                Assert.Equal(6, c.DataSet.Options.Count());
            }
        }

        [Fact]
        public void QuotesReachTheRowsWhileSubscribed()
        {
            using (Client c = new Client())
            {
                c.Load("XYZ");
                PositionsDataSet.UnderliersRow ur = c.DataSet.GetUnderlierBySymbol("XYZ");
                PositionsDataSet.OptionsRow call = c.Option(24, OptionType.Call, 100);
                UiThread.Invoke(() =>
                {
                    c.Engine.Subscribe("XYZ");
                    // Subscribing twice makes the engine count two subscriptions for XYZ, which
                    // the unsubscribe steps below rely on.
                    c.Engine.Subscribe("XYZ");
                    c.Engine.Subscribe(call.SYMBOL);
                });
                // Prev_CLose and the call's Ask are waited on as the last fields to arrive for
                // each row.
                Assert.True(UiThread.WaitUntil(() => !ur.IsPrev_CLoseNull() && !call.IsAskNull()));
                Assert.Equal(100.02, ur.Ask);
                Assert.Equal(500, ur.Ask_Size);
                Assert.Equal(1843200, ur.Volume);
                Assert.Equal(99.13, ur.Prev_CLose);
                Assert.Equal(2.67, call.Bid);
                Assert.Equal(2.71, call.Ask);

                // Two subscriptions: after one Unsubscribe the stream is still there to rebuild.
                UiThread.Invoke(() => { c.Engine.Unsubscribe("XYZ"); ur["Bid"] = DBNull.Value; });
                c.Reconnect();
                Assert.True(UiThread.WaitUntil(() => !ur.IsBidNull()));

                // The second Unsubscribe removes XYZ from the streams. Waiting for the call's Bid
                // shows the rebuild happened, and the 300 ms sleep gives any XYZ quote time to
                // arrive, so the null Bid shows none was sent.
                UiThread.Invoke(() => { c.Engine.Unsubscribe("XYZ"); ur["Bid"] = DBNull.Value; call["Bid"] = DBNull.Value; });
                c.Reconnect();
                Assert.True(UiThread.WaitUntil(() => !call.IsBidNull()));
                Thread.Sleep(300);
                Assert.True(ur.IsBidNull());

                // UnsubscribeAll also drops the call, so after a reconnect nothing refills its
                // Bid.
                UiThread.Invoke(() => { c.Engine.UnsubscribeAll(); call["Bid"] = DBNull.Value; });
                c.Reconnect();
                Thread.Sleep(300);
                Assert.True(call.IsBidNull());
            }
        }

        [Fact]
        public void TimerPassFillsVolatilitiesAndOptionValuesThenTicksSpreadsAndReaders()
        {
            using (Client c = new Client())
            {
                c.Load("XYZ");
                PositionsDataSet.UnderliersRow ur = c.DataSet.GetUnderlierBySymbol("XYZ");
                PositionsDataSet.OptionsRow call = c.Option(24, OptionType.Call, 100);
                PositionsDataSet.OptionsRow shortCall = c.Option(24, OptionType.Call, 105);
                PositionsDataSet.OptionsRow put = c.Option(24, OptionType.Put, 105);
                // Unquoted and in an expiration that the VIX uses: the VIX does without it.
                PositionsDataSet.OptionsRow unquoted = c.Option(24, OptionType.Put, 70);
                // A 100/105 call spread at the 24-day expiration; unpriced has a single leg that
                // is never subscribed, so it never has a quote.
                Spread spread = new Spread();
                spread.Legs.Add(new Spread.Leg(InstrumentType.Option, call, 1));
                spread.Legs.Add(new Spread.Leg(InstrumentType.Option, shortCall, -1));
                Spread unpriced = new Spread();
                unpriced.Legs.Add(new Spread.Leg(InstrumentType.Option, unquoted, 1));
                int passes = 0;
                EventHandler reader = (sender, e) => Interlocked.Increment(ref passes);
                MarketDataSpreadCalculator.Add(spread);
                MarketDataSpreadCalculator.Add(unpriced);
                MarketDataReader.Ticked += reader;
                try
                {
                    // The unquoted put is left out of the subscriptions, so it never gets a quote.
                    c.SubscribeChain("XYZ", unquoted.SYMBOL);
                    UiThread.Invoke(() =>
                    {
                        c.Engine.InterestRate = 0.05;
                        c.Engine.TimerInterval = 100;
                        c.Engine.Start();
                    });
                    // Waits for the last values of a pass: the VIX, an option's TV and the
                    // spread's prices.
                    Assert.True(UiThread.WaitUntil(() => !ur.IsNull("VIX_Volatility") && !put.IsNull("TV") && spread.Ask != null));

                    Assert.Equal(0.2099, ur.Hst_Volatility, 1e-4);
                    Assert.InRange(ur.VIX_Volatility, 0.24, 0.27);

                    Assert.InRange(call.Volatility, 0.24, 0.26);
                    Assert.InRange(call.Delta, 0.45, 0.6);
                    Assert.True(call.Gamma > 0 && call.Vega > 0 && call.Rho > 0 && call.Theta < 0);
                    // The theoretical value is priced at the historical volatility, below the implied one.
                    Assert.True(call.TV < (call.Bid + call.Ask) / 2 - 0.2);
                    Assert.Equal(0, call.Intrinsic);
                    // Intrinsic value of the 105 put is 5, and its extrinsic value is the mid
                    // minus those 5.
                    Assert.Equal(5, put.Intrinsic, 1e-9);
                    Assert.Equal((put.Bid + put.Ask) / 2 - 5, put.Extrinsic, 1e-9);
                    Assert.True(put.Delta < 0 && put.Rho < 0);
                    Assert.True(unquoted.IsNull("TV"));

                    // Natural prices: Ask buys the long leg at its ask and sells the short leg at
                    // its bid, while Bid does the reverse, so Bid is never above Ask.
                    Assert.Equal(call.Ask - shortCall.Bid, spread.Ask.Value, 1e-9);
                    Assert.Equal(call.Bid - shortCall.Ask, spread.Bid.Value, 1e-9);
                    // A leg without a quote leaves both of the spread's prices null.
                    Assert.Null(unpriced.Bid);
                    Assert.True(passes > 0);

                    // The spread outlives its chain: after a reload the passes go on and it has no prices.
                    c.Load("IDX");
                    c.SubscribeChain("IDX");
                    int reloaded = passes;
                    // The chain the spread's legs came from is gone, so its prices are null, while
                    // more than three further passes show the timer goes on.
                    Assert.True(UiThread.WaitUntil(() => passes > reloaded + 3 && spread.Ask == null), "the passes stopped");
                    Assert.Null(spread.Bid);
                }
                finally
                {
                    MarketDataReader.Ticked -= reader;
                    MarketDataSpreadCalculator.Remove(spread);
                    MarketDataSpreadCalculator.Remove(unpriced);
                }
            }
        }

        [Fact]
        public void RecalculateManuallyIsRefusedWhileRunningAndCalculatesEveryOptionWhenStopped()
        {
            using (Client c = new Client())
            {
                c.Load("XYZ");
                c.SubscribeChain("XYZ");
                // No Start is called in this test, yet every TV fills, so the engine is running
                // when RecalculateManually is refused.
                Assert.True(UiThread.WaitUntil(() => c.DataSet.Options.All(o => !o.IsNull("TV"))));
                Exception refused = Record.Exception(() => UiThread.Invoke(() => c.Engine.RecalculateManually()));
                Assert.Equal("Engine must be stopped first", refused.Message);

                // A reader that stops the engine in a pass: no pass follows.
                int passes = 0;
                // The reader runs after each pass; stopping the engine from inside the first pass
                // must keep any later pass from starting.
                EventHandler stopper = (sender, e) =>
                {
                    if (Interlocked.Increment(ref passes) == 1)
                        c.Engine.Stop();
                };
                UiThread.Invoke(() => c.Engine.TimerInterval = 100);
                MarketDataReader.Ticked += stopper;
                try
                {
                    Assert.True(UiThread.WaitUntil(() => passes > 0));
                    // The 500 ms wait covers several 100 ms intervals, so a single pass shows the
                    // timer has stopped.
                    Thread.Sleep(500);
                    Assert.Equal(1, passes);
                }
                finally
                {
                    MarketDataReader.Ticked -= stopper;
                }
                UiThread.Invoke(() =>
                {
                    // With the engine stopped, every TV is cleared and then refilled within the
                    // single call, as the assert right after it, with no wait, shows.
                    foreach (PositionsDataSet.OptionsRow o in c.DataSet.Options)
                        o.SetTVNull();
                    c.Engine.RecalculateManually();
                });
                Assert.All(c.DataSet.Options, o => Assert.False(o.IsNull("TV")));
            }
        }

        [Fact]
        public void GraphOfASpreadComesBackOnTheUiThread()
        {
            using (Client c = new Client())
            {
                c.Load("XYZ");
                PositionsDataSet.OptionsRow call = c.Option(24, OptionType.Call, 100);
                PositionsDataSet.OptionsRow unquoted = c.Option(24, OptionType.Call, 110);
                // The 110 call is left unsubscribed, so it never gets a quote or an implied
                // volatility.
                c.SubscribeChain("XYZ", unquoted.SYMBOL);
                Assert.True(UiThread.WaitUntil(() => !call.IsNull("Volatility")));

                BlockingCollection<Engine.GraphCompletedEventArgs> graphs = new BlockingCollection<Engine.GraphCompletedEventArgs>();
                int uiThread = 0, handlerThread = -1;
                UiThread.Invoke(() =>
                {
                    uiThread = Thread.CurrentThread.ManagedThreadId;
                    // The handler records its thread, so the test can check that the result is
                    // delivered on the UI thread that made the request.
                    c.Engine.GraphCompleted += (sender, e) =>
                    {
                        handlerThread = Thread.CurrentThread.ManagedThreadId;
                        graphs.Add(e);
                    };
                    c.Engine.GraphCalculator.OptionVolatilityType = OptionVolatilityTypeId.DerivedFromOptionModel;
                });
                // Builds a spread of long legs with ratio 1 and graphs it at two dates, now and
                // the call's settlement. FindY's second argument picks the date: 0 for now and 1
                // for settlement. Each graph must arrive within 15 seconds with no error.
                Func<PositionsDataSet.OptionsRow[], Engine.GraphCompletedEventArgs> graphOf = longLegs =>
                {
                    Spread spread = new Spread();
                    foreach (PositionsDataSet.OptionsRow leg in longLegs)
                        spread.Legs.Add(new Spread.Leg(InstrumentType.Option, leg, 1));
                    UiThread.Invoke(() => c.Engine.CalculateGraphAsynch(new[] { DateTime.Now, call.SETTLEMENT }, new[] { spread }, "tag"));
                    Engine.GraphCompletedEventArgs e;
                    Assert.True(graphs.TryTake(out e, 15000));
                    Assert.Null(e.Error);
                    return e;
                };
                Engine.GraphCompletedEventArgs graph = graphOf(new[] { call });
                Assert.Equal("tag", graph.Tag);
                Assert.Equal(uiThread, handlerThread);

                // Now, priced at the implied volatility of the mid: P&L is the half spread paid.
                Assert.InRange(graph.Data.FindY(100, 0), -3.5, -0.5);
                // At settlement the call is worth its intrinsic value, per contract of 100.
                Assert.Equal((20 - call.Ask) * 100, graph.Data.FindY(120, 1), 1e-1);
                Assert.Equal(-call.Ask * 100, graph.Data.FindY(80, 1), 1e-1);

                // A leg without an implied volatility yet: no graph rather than one priced at another's.
                Assert.Null(graphOf(new[] { unquoted, call }).Data);

                // At a fixed volatility it is priced, but a leg without a quote leaves the spread no P&L.
                c.Engine.GraphCalculator.OptionVolatilityType = OptionVolatilityTypeId.FixedPerEntireComplex;
                c.Engine.GraphCalculator.FixedVolatilityValue = 0.25;
                // With the unquoted leg in it, the spread's P&L at settlement is 0 even at 120.
                Assert.Equal(0, graphOf(new[] { unquoted, call }).Data.FindY(120, 1));

                // The binomial model exercises an American put deep in the money now, for its value at settlement.
                c.Engine.GraphCalculator.Model = PricingModelId.Binomial;
                c.Engine.GraphCalculator.InterestRate = 0.05;
                graph = graphOf(new[] { c.Option(24, OptionType.Put, 105) });
                // At 80 the 105 put is worth its intrinsic 25 at both dates, so the two curves
                // meet.
                Assert.Equal(graph.Data.FindY(80, 1), graph.Data.FindY(80, 0), 1e-1);
            }
        }
    }
}
