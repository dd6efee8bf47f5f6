using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MarketDataEngine;
using PTAControls;
using TradeStation.MarketData.Interop;

namespace Example
{
    /// <summary>
    /// The client's part, on a Windows Forms UI thread: loads a chain from the provider stand-in's
    /// sample data, prints one calculation pass and one P&amp;L graph of a call spread, and exits.
    /// </summary>
    static class Program
    {
        static Form s_form;
        static Engine s_engine;
        static string s_symbol;
        static int s_exitCode = 1;

        [STAThread]
        static int Main(string[] args)
        {
            s_symbol = (args.Length > 0) ? args[0] : "XYZ";
            s_form = new Form();
            IntPtr handle = s_form.Handle;      // a hidden form: its handle, never shown
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            s_form.BeginInvoke(new MethodInvoker(start));
            Application.Run();
            return s_exitCode;
        }

        static void start()
        {
            string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.txt");
            s_engine = new Engine(new CALMarketDataProvider(dataFile), new PositionsDataSet());
            s_engine.InterestRate = 0.05;
            s_engine.TimerInterval = 200;
            s_engine.LoadChainCompleted += chainLoaded;
            s_engine.GraphCompleted += graphCompleted;
            s_engine.LoadChainAsync(s_symbol);
        }

        static void chainLoaded(object sender, Engine.LoadCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Console.WriteLine("Loading {0} failed: {1}", e.Symbol, e.Error);
                Application.ExitThread();
                return;
            }
            s_engine.Subscribe(e.Symbol);
            foreach (PositionsDataSet.OptionsRow row in s_engine.DataSet.Options.Where(r => r.USYMBOL == e.Symbol))
                s_engine.Subscribe(row.SYMBOL);
            MarketDataReader.Ticked += passFinished;
            s_engine.Start();
        }

        /// <summary>
        /// Runs on the market data thread after each pass; prints the first one that has all values.
        /// </summary>
        static void passFinished(object sender, EventArgs e)
        {
            PositionsDataSet.UnderliersRow ur = s_engine.DataSet.GetUnderlierBySymbol(s_symbol);
            var options = s_engine.DataSet.Options.Where(r => r.USYMBOL == s_symbol).ToList();
            if (options.Any(r => r.IsNull("TV")))
                return;
            MarketDataReader.Ticked -= passFinished;

            // An underlier without history has no historical volatility, and one without two
            // expirations more than a week out has no VIX.
            Console.WriteLine("{0} last {1:F2}  historical volatility {2}  VIX {3}", s_symbol, ur.Last,
                ur.IsNull("Hst_Volatility") ? "n/a" : ur.Hst_Volatility.ToString("F4"),
                ur.IsNull("VIX_Volatility") ? "n/a" : ur.VIX_Volatility.ToString("F4"));
            Console.WriteLine("{0,-18} {1,8} {2,8} {3,8} {4,8} {5,8}", "option", "bid", "ask", "TV", "vol", "delta");
            foreach (PositionsDataSet.OptionsRow r in options)
                Console.WriteLine("{0,-18} {1,8:F2} {2,8:F2} {3,8:F2} {4,8:F4} {5,8:F4}",
                    r.SYMBOL, r.Bid, r.Ask, r.TV, r.Volatility, r.Delta);

            // A call spread of the last expiration: long the call at or above the money, short the next one up.
            var calls = options.Where(r => r.OTYPE == (int)OptionType.Call)
                .GroupBy(r => r.EXPIRATION).OrderBy(g => g.Key).Last()
                .OrderBy(r => r.STRIKE).SkipWhile(r => r.STRIKE < ur.Last).Take(2).ToList();
            Spread spread = new Spread();
            spread.Legs.Add(new Spread.Leg(InstrumentType.Option, calls[0], 1));
            spread.Legs.Add(new Spread.Leg(InstrumentType.Option, calls[1], -1));
            s_engine.GraphCalculator.OptionVolatilityType = OptionVolatilityTypeId.DerivedFromOptionModel;
            DateTime[] dates = { DateTime.Now, calls[0].SETTLEMENT };
            s_form.BeginInvoke(new MethodInvoker(() => s_engine.CalculateGraphAsynch(dates, new Spread[] { spread }, calls)));
        }

        static void graphCompleted(object sender, Engine.GraphCompletedEventArgs e)
        {
            if (e.Data == null)
                Console.WriteLine("The graph failed: {0}", e.Error);
            else
            {
                var calls = (System.Collections.Generic.List<PositionsDataSet.OptionsRow>)e.Tag;
                Console.WriteLine("P&L of long {0} / short {1}, per spread:", calls[0].SYMBOL, calls[1].SYMBOL);
                Console.WriteLine("{0,8} {1,10} {2,12}", "price", "now", "settlement");
                foreach (double step in new double[] { 0.9, 0.95, 1, 1.05, 1.1, 1.15 })
                {
                    float x = (float)(calls[0].STRIKE * step);
                    Console.WriteLine("{0,8:F2} {1,10:F2} {2,12:F2}", x, e.Data.FindY(x, 0), e.Data.FindY(x, 1));
                }
                s_exitCode = 0;
            }
            s_engine.Stop();
            s_engine.Dispose();
            Application.ExitThread();
        }
    }
}
