using System.Collections.Generic;
using System.Data;

namespace PTAControls
{
    /// <summary>
    /// Keeps the client's spreads priced: each Tick, called on the market data thread after a
    /// calculation pass, sets every added spread's natural bid and ask from its legs' quotes.
    /// </summary>
    public static class MarketDataSpreadCalculator
    {
        private static List<Spread> s_spreads = new List<Spread>();

        public static void Add(Spread spread)
        {
            lock (s_spreads)
                s_spreads.Add(spread);
        }

        public static void Remove(Spread spread)
        {
            lock (s_spreads)
                s_spreads.Remove(spread);
        }

        public static void Tick()
        {
            lock (s_spreads)
            {
                foreach (Spread spread in s_spreads)
                {
                    // Buying the spread pays the ask on long legs and gets the bid on short ones;
                    // selling it does the opposite.
                    double bid = 0, ask = 0;
                    bool quoted = true;
                    foreach (Spread.Leg leg in spread.Legs)
                    {
                        // A leg whose row a chain reload removed counts as a leg without a quote.
                        PositionsDataSet.QuoteRow row = (PositionsDataSet.QuoteRow)leg.DataRow;
                        if (row.RowState == DataRowState.Detached || row.RowState == DataRowState.Deleted
                            || row.IsBidNull() || row.IsAskNull())
                        {
                            quoted = false;
                            break;
                        }
                        ask += leg.Ratio * ((leg.Ratio > 0) ? row.Ask : row.Bid);
                        bid += leg.Ratio * ((leg.Ratio > 0) ? row.Bid : row.Ask);
                    }
                    spread.Bid = quoted ? bid : (double?)null;
                    spread.Ask = quoted ? ask : (double?)null;
                }
            }
        }
    }
}
