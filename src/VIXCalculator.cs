using System;
using System.Reactive;
using System.Collections.Generic;
using System.Linq;
using OCIndicators;
using PTAControls;

namespace MarketDataEngine
{
	/// <summary>
	/// Represents the volatility index.
	/// </summary>
	public class VIXCalculator
	{
		/// <summary>
		/// Gets or sets the interest rate.
		/// </summary>
		public double InterestRate
        {
            get { return interestRate;  }
            // Changing the rate forces the next Tick to recalculate instead of waiting out the
            // cycle.
            set { _needImmediateRecalc = true; interestRate = value; }
        }

        public VIXCalculator(PositionsDataSet dataSet)
        {
            this.dataSet = dataSet;
        }

		/// <summary>
		/// Resets the VIX calculation cycle.
		/// </summary>
		/// <remarks>
		/// The VIX calculator is designed to recalcualte business logic after a
		/// predetermined number of tick cycles, as opposed to every single tick.
		/// </remarks>
        public void Reset()
        {
            _cycleCount = 0;
            _needImmediateRecalc = true;
        }

        public void Tick(string underlier)
        {
            // every 20 ticks we refresh the VIX
            if (_needImmediateRecalc || (++_cycleCount) % 20 == 0)
            {
                Calculate(underlier);
                _cycleCount = 0;
            }
        }

		/// <summary>
		/// Calculates VIX for the supplied underlier.
		/// </summary>
		/// <param name="underlier">The underlier.</param>
		/// <returns></returns>
		public double Calculate(string underlier)
        {
            // The flag is raised first, so any early return leaves a recalculation pending for the
            // next tick.
            _needImmediateRecalc = true;

            double dLast = 0;
            object oValue = GetStockValue(underlier, "Last");
            if (oValue == null || oValue == DBNull.Value) return 0.0;

            dLast = (double)oValue;
            if (dLast == 0) return 0.0;

            // Gather data about the underlying security.
            PositionsDataSet.UnderliersRow ur = dataSet.GetUnderlierBySymbol(underlier);
            if (ur == null) return 0.0;

            // get current time
            DateTime calculationTime = ur.CalculationTime;

            // get date a week from now so we can exclude options inside of 7 days
            DateTime weekAhead = calculationTime.AddDays(7);

            // grab the underlier's options, grouped by expiration date
            var optRows = dataSet.Options.Where(optRow => optRow.USYMBOL == underlier
                                && optRow.EXPIRATION > weekAhead)
                       .OrderBy(optRow => optRow.OTYPE)
                       .OrderBy(optRow => optRow.STRIKE)
                       .OrderBy(optRow => optRow.EXPIRATION)
                       .GroupBy(optRow => optRow.EXPIRATION); 

            // we need more than one expiration date to make VIX math
            if (optRows.Count() < 2) return 0.0;

            // two lists we need to make for each expiry;
            var data = new List<OptionsChainStruct>[2];
            for (int i = 0; i < data.Length; i++)
            {
                // create new list for each expiry month
                data[i] = new List<OptionsChainStruct>();

                // get the rows for this date
                var rows = optRows.ElementAt(i);

                // Process every row in the complex.
                OptionsChainStruct OCS = new OptionsChainStruct();
                double putStrike = double.NaN;
                // Each put comes before the call at the same strike. A call adds the struct that
                // the most recent put started, when that put was at its strike.
                foreach (PositionsDataSet.OptionsRow row in rows)
                {
                    // catch and eliminate missing bid/asks.
                    if (row.IsBidNull() || row.IsAskNull())
                        continue;

                    if (row.OTYPE != (int)OptionType.Call) // put
                    {
                        OCS = new OptionsChainStruct();
                        putStrike = row.STRIKE;
                        OCS.SetStrike(row.STRIKE);
                        OCS.SetPutBid(row.Bid);
                        OCS.SetPutAsk(row.Ask);
                    }
                    else if (row.OTYPE != (int)OptionType.Put && row.STRIKE == putStrike) // call
                    {
                        OCS.SetCallBid(row.Bid);
                        OCS.SetCallAsk(row.Ask);

                        // add this option inplied volatility pair
                        data[i].Add(OCS);
                    }
                }

                // no quoted pair in this expiry yet
                if (data[i].Count == 0)
                    return 0.0;
            }

        
            // get first (near-term) expiry
            var expiry1 = optRows.ElementAt(0).Key;

            // calc days to settlement for First Expiry (in years)
            var T1 = (expiry1.ToOADate() - calculationTime.ToOADate()) / 365.0;

            var expiry2 = optRows.ElementAt(1).Key;
	        var T2 = (expiry2.ToOADate() - calculationTime.ToOADate()) / 365.0;

		    // calculate the VIX with the first and second expiry
	        var vix = OCTools.VolatilityIndex(data[0].ToArray(), T1, data[1].ToArray(), T2, InterestRate); 
		
		    // store the calculated VIX to the underlier, for convenience of the calling
		    // app.
            ur.VIX_Volatility = vix;

            // don't calculate again until we've done a reset request.
            _needImmediateRecalc = false;
            return vix;
        }

        private object GetStockValue(string symbol, string field)
        {
            if (!dataSet.Underliers.Columns.Contains(field)) return null;

            PositionsDataSet.UnderliersRow ur = dataSet.GetUnderlierBySymbol(symbol);
            if (ur == null) return null;

            return ur[field];
        }

        /// <summary>
        /// Compares two options records to see if they are the same option.
        /// </summary>
        public class OptionAttributesComparer : IEqualityComparer<PositionsDataSet.OptionsRow>
        {
            public bool Equals(PositionsDataSet.OptionsRow x, PositionsDataSet.OptionsRow y)
            {
                // Check whether the compared objects reference the same data.
                if (Object.ReferenceEquals(x, y)) 
                    return true;

                // Check whether any of the compared objects is null.
                if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                    return false;

                return
                       x.EXPIRATION == y.EXPIRATION
                    && x.STRIKE     == y.STRIKE
                    && x.OTYPE      == y.OTYPE;
            }

            public int GetHashCode(PositionsDataSet.OptionsRow obj)
            {
                int hashEXPIRATION = obj.EXPIRATION.GetHashCode();
                int hashSTRIKE     = obj.STRIKE.GetHashCode();
                int hashOTYPE      = obj.OTYPE.GetHashCode();

                // XOR combines the three fields. This stays consistent with Equals, since equal
                // rows give equal hashes.
                return hashEXPIRATION ^ hashSTRIKE ^ hashOTYPE;
            }
        }

        private int _cycleCount = 0;
        private double interestRate = 0;
        private bool _needImmediateRecalc = true;
        private PositionsDataSet dataSet;
    }
}
