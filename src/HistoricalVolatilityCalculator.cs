/*
 * Computes an underlier's historical volatility from its closing-price history and stores it in
 * the underlier's Hst_Volatility. Tick runs Calculate once after construction or each Reset, and
 * then does nothing until the next Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PTAControls;
using OCIndicators;

namespace MarketDataEngine
{
    class HistoricalVolatilityCalculator
    {
        private PositionsDataSet dataSet;
        private bool _needImmediateRecalc = true;

        public HistoricalVolatilityCalculator(PositionsDataSet dataSet)
        {
            this.dataSet = dataSet;
        }

        public void Reset()
        {
            _needImmediateRecalc = true;
        }

        public void Tick(string symbol)
        {

            if (string.IsNullOrEmpty(symbol))
                return;

            // The flag is cleared even when no history exists, so an empty history is not retried
            // until Reset.
            if (_needImmediateRecalc)
            {
                this.Calculate(symbol);
                _needImmediateRecalc = false;
            }
        }

        public void Calculate(string symbol)
        {
            // Closes are ordered by BARINDEX, giving the oldest-to-newest series the volatility
            // call receives.
            var prices = from row in dataSet.UnderlierHistory.AsEnumerable()
                         where row.USYMBOL == symbol
                         orderby row.BARINDEX
                         select row.CLOSE;

            if (prices.Count() == 0)
                return;

            List<double> array = prices.ToList();

            double volatility = OCIndicators.OCTools.HistoricalVolatility(
                                    array,
                                    array.Count-1,                      // 0 based, and this is EOD price
                                    252);                               // days in a year

            // Assumes an underlier row exists for any symbol that has history rows.
            PositionsDataSet.UnderliersRow underlierRow = dataSet.GetUnderlierBySymbol(symbol);
            underlierRow.Hst_Volatility = volatility;
        }
    }
}
