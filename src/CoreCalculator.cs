/*
 * Prices the options of one underlier and writes the results back into rows of a PositionsDataSet.
 * Tick reads the underlier's Last price under a lock. It calls Calculate only while the calculator
 * is started and a recalculation is pending. Setting the rate or the model marks a recalculation
 * pending, and so does a changed stock price. Calculate fills one OptionsComplexStruct with the
 * underlier's session data, model, rate and price, then reuses it for each option: it copies the
 * option's attributes, runs the pricing call and writes the results to the row, through
 * OutputSynchContext when one is set. Start must be called before Tick does anything; Stop
 * disables it and sets the price to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Threading;

using PTAControls;
using OptionsComplex2010;
using OCIndicators;

namespace MarketDataEngine
{
    public class CoreCalculator
    {

        /// <summary>
        /// Starts true so the first enabled Tick with a nonzero price calculates; Calculate clears
        /// it only after a pass in which every found option had both a bid and an ask.
        /// </summary>
        bool _needRecalc = true;
        double _interestRate;
        PricingModelId _model;
        double _stockPrice;
        /// <summary>
        /// Read and written only under _enabledLock, together with the price update and the
        /// Calculate call in Tick.
        /// </summary>
        bool bEnabled = false;
        readonly object _enabledLock = new object();
        PositionsDataSet dataSet;
        /// <summary>
        /// When set, each row write goes through Send, so the pricing loop waits for the write to
        /// finish on that context's thread.
        /// </summary>
        SynchronizationContext m_outputSynchContext = null;

        public double InterestRate { get { return _interestRate; } set { _needRecalc = true; _interestRate = value; } }
        public PricingModelId Model { get { return _model; } set { _needRecalc = true; _model = value; } }
        public double StockPrice
        {
            get { return _stockPrice; }
            set
            {
                // Only a real change flags a recalculation: if Last stays 101.5 across ticks,
                // nothing is repriced unless the rate or model setter flagged it.
                if (value != _stockPrice)
                {
                    _needRecalc = true;
                    _stockPrice = value;
                }
            }
        }

        public SynchronizationContext OutputSynchContext { get { return m_outputSynchContext; } set { m_outputSynchContext = value; } }

        public void Start()
        {
            lock (_enabledLock)
            {
                bEnabled = true;
                _needRecalc = true;
            }
        }

        public void Tick(string symbol, IEnumerable<string> OptionSymbols)
        {
            lock (_enabledLock)
            {
                object stockValue;

                if (bEnabled)
                {
                    stockValue = GetStockValue(symbol, "Last");

                    // Null means the column or the underlier is missing, and DBNull an empty cell;
                    // either way the previous price stays and nothing is priced.
                    if (stockValue == null || stockValue == DBNull.Value)
                        return;

                    // The unboxing cast requires the cell to hold a double.
                    StockPrice = (double)stockValue;

                    // A zero Last is treated as no quote.
                    if (StockPrice == 0.0)
                        return;

                    if (_needRecalc)
                        Calculate(symbol, OptionSymbols);

                }
            }
        }

        public void Stop()
        {
            lock (_enabledLock)
            {
                bEnabled = false;
                StockPrice = 0;
            }
        }



        #region Private methods

        public CoreCalculator(PositionsDataSet ds)
        {
            dataSet = ds;
        }

        public void Calculate(string UnderlyingSymbol, IEnumerable<string> OptionSymbols)
        {
            // Returning here leaves _needRecalc set, so the next Tick tries again.
            if (OptionSymbols == null || OptionSymbols.Count() == 0)
                return;

            PositionsDataSet.UnderliersRow underlierRow;
            OptionsComplexStruct OCS;
            DateTime baseTime;
            bool KeepWorking;
            

            underlierRow = dataSet.GetUnderlierBySymbol(UnderlyingSymbol);
            if (underlierRow == null)
                return;

            // This is the base for days to settlement; Engine's timer handler stamps it with the
            // current time before each tick.
            baseTime = underlierRow.CalculationTime;

            // The struct is shared by all options, so a field that _copyOptionAttributes does not
            // assign keeps the previous option's value.
            OCS = new OptionsComplexStruct();
            _copyAssetAttributes(underlierRow, ref OCS);
            _setModelType(ref OCS);

            OCS.Rate = InterestRate;
            OCS.AssetPrice = StockPrice;


            KeepWorking = true;

            foreach (string OptionSymbol in OptionSymbols)
            {
                PositionsDataSet.OptionsRow optionRow = dataSet.GetOptionBySymbol(OptionSymbol);

                if (optionRow != null)
                {
                    _copyOptionAttributes(optionRow, ref OCS);
                    // OLE Automation dates are fractional days: expiry at 16:00 three days after a
                    // 10:00 base time gives 3.25.
                    OCS.DaysToSettlement = OCS.ExpirationDate.ToOADate() - baseTime.ToOADate();

                    // A missing side of the quote clears the row's outputs and keeps _needRecalc
                    // set, so the whole list is repriced next tick.
                    if (optionRow.IsBidNull() || optionRow.IsAskNull())
                    {
                        if (m_outputSynchContext != null)
                            m_outputSynchContext.Send((args) => setNull(optionRow), optionRow);
                        else
                            setNull(optionRow);

                        KeepWorking = false;

                        continue;
                    }

                    // The mid quote is passed in, e.g. bid 1.20 and ask 1.30 give 1.25.
                    OCS.OptionPrice = (optionRow.Bid + optionRow.Ask) / 2;
                    OCS.infoRequested = 127;
                    OCClass2010.OptionsComplex_BL(ref OCS);

                    // The row keeps the Volatility from the first call, while its other outputs
                    // come from what the second call, run with the historical volatility, left in
                    // the struct.
                    if (!underlierRow.IsHst_VolatilityNull())
                    {
                        // Hst_Volatility is precalculated in OvernightData
                        double Volatility = OCS.Volatility;
                        OCS.infoRequested = 1;
                        OCS.Volatility = underlierRow.Hst_Volatility;
                        OCClass2010.OptionsComplex_BL(ref OCS);
                        OCS.Volatility = Volatility;
                    }

                    // Because Send waits, the lambda reads OCS before the next option overwrites
                    // it.
                    if (m_outputSynchContext != null)
                        m_outputSynchContext.Send((args) => setValues(optionRow, OCS), new args(OCS, optionRow));
                    else
                        setValues(optionRow, OCS);
                }
            }

            if (KeepWorking)
                _needRecalc = false;
        }

        private void setNull(PositionsDataSet.OptionsRow optionRow)
        {
            optionRow.SetTVNull();
            optionRow.SetDeltaNull();
            optionRow.SetGammaNull();
            optionRow.SetRhoNull();
            optionRow.SetThetaNull();
            optionRow.SetVegaNull();
            optionRow.SetVolatilityNull();
        }

        private void setValues(PositionsDataSet.OptionsRow optionRow, OptionsComplexStruct OCS)
        {
            optionRow.TV = OCS.OptionPrice;
            optionRow.Delta = OCS.Delta;
            optionRow.Gamma = OCS.Gamma;
            optionRow.Rho = OCS.Rho;
            optionRow.Theta = OCS.Theta;
            optionRow.Vega = OCS.Vega;
            optionRow.Volatility = OCS.Volatility;

            // Extrinsic is based on the mid quote, not on the model value written to TV.
            optionRow.Extrinsic = OCTools.ExtrinsicValue(OCS.AssetPrice, OCS.OptionType, optionRow.STRIKE, (optionRow.Bid + optionRow.Ask) / 2);
            optionRow.Intrinsic = OCClass2010.GetIntrinsicValue(OCS.AssetPrice, OCS.OptionType, optionRow.STRIKE);
        }

        /// <summary>
        /// Returns null for an unknown column or symbol, otherwise the raw cell, which may be
        /// DBNull.
        /// </summary>
        object GetOptionValue(string symbol, string field)
        {
            if (!dataSet.Options.Columns.Contains(field))
                return null;

            PositionsDataSet.OptionsRow row = dataSet.GetOptionBySymbol(symbol);

            if (row == null)
                return null;

            return row[field];
        }

        /// <summary>
        /// Same contract as GetOptionValue, against the Underliers table; Tick uses it to read
        /// Last.
        /// </summary>
        object GetStockValue(string symbol, string field)
        {
            if (!dataSet.Underliers.Columns.Contains(field))
                return null;

            PositionsDataSet.UnderliersRow row = dataSet.GetUnderlierBySymbol(symbol);

            if (row == null)
                return null;

            return row[field];
        }

        #endregion Private methods

        /// <summary>
        /// Pairs a pricing struct with its option row as the state argument of a Send.
        /// </summary>
        private class args
        {
            public OptionsComplexStruct OCS;
            public PositionsDataSet.OptionsRow or;

            public args(OptionsComplexStruct OCS, PositionsDataSet.OptionsRow or)
            {
                this.OCS = OCS;
                this.or = or;
            }
        }

        #region Copy from XL_OC

        /// <summary>
        /// The asset is always priced as an equity.
        /// </summary>
        private static void _copyAssetAttributes(PositionsDataSet.UnderliersRow ur, ref OptionsComplexStruct OCS)
        {
            OCS.Session1Open = ur.Session1Open;
            OCS.Session1Close = ur.Session1Close;
            OCS.LocalTimeOffset = ur.LocalTimeOffset;
            OCS.ExchangeTimeOffset = ur.ExchangeTimeOffset;
            OCS.AssetType = (int)AssetTypes.Equity;
        }

        private static void _copyOptionAttributes(PositionsDataSet.OptionsRow or, ref OptionsComplexStruct OCS)
        {
            // Tested as flags: American wins if both bits are set, and if neither is set
            // OptionStyle keeps its previous value.
            ExpirationStyle style = (ExpirationStyle)or.EXPIRATIONSTYLE;

            if ((style & ExpirationStyle.American) != 0)
                OCS.OptionStyle = (int)OptionStyles.American;
            else if ((style & ExpirationStyle.European) != 0)
                OCS.OptionStyle = (int)OptionStyles.European;

            // Any other expiry type leaves OptionTerm unchanged.
            ExpiryType expiry = (ExpiryType)or.EXPIRYTYPE;
            if (expiry == ExpiryType.Weekly)
                OCS.OptionTerm = (int)OptionTerms.Weekly;
            else if (expiry == ExpiryType.Short_Term)
                OCS.OptionTerm = (int)OptionTerms.Standard;
            else if (expiry == ExpiryType.Long_Term)
                OCS.OptionTerm = (int)OptionTerms.LEAP;            
            
            AmPmSettled am_pm = (AmPmSettled)or.AmPmSettled;
            if (am_pm == AmPmSettled.PM)
                OCS.OptionSettlesAMPM = (int)OptionSettlementTimes.PM;
            else if (am_pm == AmPmSettled.AM)
                OCS.OptionSettlesAMPM = (int)OptionSettlementTimes.AM;

            // Any OTYPE other than a call prices as a put.
            OCS.OptionType = (or.OTYPE == (int)OptionType.Call) ? (int)OptionTypes.CSTR : (int)OptionTypes.PSTR;

            // SETTLEMENT becomes the expiration date that Calculate subtracts the base time from.
            OCS.ExpirationDate = or.SETTLEMENT;
            OCS.StrikePrice = or.STRIKE; // already in dollar
        }

        /// <summary>
        /// Only Binomial sets ModelType; any other model leaves the default of the freshly created
        /// struct.
        /// </summary>
        private void _setModelType(ref OptionsComplexStruct OCS)
        {
            if (Model == PricingModelId.Binomial)
            {
                OCS.ModelType = (int)ModelTypes.Binomial;
            }

        }
        #endregion
    }
}
