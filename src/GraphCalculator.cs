using System;
using System.Reactive;
using OptionsComplex2010;
using PTAControls;

namespace MarketDataEngine
{
    /// <summary>
    /// Holds the calculation results for an options complex.
    /// </summary>
    public class OCCalcResults
    {
        public double PnL;
        public double TV;
        public double Delta;
        public double Gamma;
        public double Vega;
        public double Theta;
        public double Rho;
        public double Extrinsic;
        public double Intrinsic;
    }

	/// <summary>
	/// Calculates the values required for graphing option complexes.
	/// </summary>
	public class GraphCalculator
	{
        /// <summary>
        /// Gets or sets the interest rate.
        /// </summary>
        public double InterestRate
        {
            get { return _interestRate;  }
            set { _interestRate = value; }
        }

        /// <summary>
        /// Gets or sets the pricing model type.
        /// </summary>
        public PricingModelId Model
        {
            get { return _model;  }
            set { _model = value; }
        }

		/// <summary>
		/// Gets or sets the type of the graph.
		/// </summary>
        public ChartTypeId GraphType
        {
            get { return _graphType;  }
            set { _graphType = value; }
        }

		/// <summary>
		/// Gets or sets the type of the option volatility.
		/// </summary>
        public OptionVolatilityTypeId OptionVolatilityType
        {
            get { return _optionVolatilityType;  }
            set { _optionVolatilityType = value; }
        }

		/// <summary>
		/// Gets or sets the fixed volatility value.
		/// </summary>
        public double FixedVolatilityValue
        {
            get { return _fixedVolatilityValue;  }
            set { _fixedVolatilityValue = value; }
        }

		/// <summary>
		/// Gets or sets the volatility value derived from the VIX.
		/// </summary>
        public double VixVolatilityValue
        {
            get { return _vixVolatilityValue; }
            set { _vixVolatilityValue = value; }
        }

		/// <summary>
		/// Gets or sets the percentage by which to trim up or down (+ or -) the
		/// per-option volatility on each option being processed.
		/// </summary>
        public double TrimVolatilityPercent
        {
            get { return _trimVolatilityPercent;  }
            set { _trimVolatilityPercent = value; }
        }

		/// <summary>
		/// Gets or sets a value indicating how much to shift the graph along the
		/// x-axis.
		/// </summary>
        public double XShiftPercent
        {
            get { return _xShiftPercent; }
            set { _xShiftPercent = value; }
        }

		/// <summary>
		/// Gets or sets a percentage indicating how much to ZOOM into the graph.
		/// Good values are 0 - 95.  100 is totally nonsensical (dividing by 0).
		/// Above 100 is nonsense (the min becomes greater than the max, below the
		/// starting point).
		/// </summary>
        public double XZoomPercent
        {
            get { return _xZoomPercent; }
            set { _xZoomPercent = value; }
        }

        /// <summary>
        /// Gets or sets the number of points to generate.
        /// </summary>
        /// <remarks>
        /// Default is 100.
        /// </remarks>
        public int Points
        {
            get { return _points;  }
            set { _points = value; }
        }
        private int _points = 100;

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphCalculator"/> class.
        /// </summary>
        /// <param name="ds">The position manager dataset.</param>
        public GraphCalculator(PositionsDataSet ds)
        {
            dataSet = ds;
        }

        /// <summary>
        /// Returns false when the symbol is empty, there is no nonzero last price, the underlier
        /// is missing, or a leg has no volatility of its own yet. On success, data holds
        /// dates.Length sets of data.Points points, each with x as the asset price, y as the
        /// requested measure and z as the target date as an OLE date.
        /// </summary>
        public bool Calculate(string CurrentSymbol, DateTime[] dates, Spread[] arrSpreads, GraphData data)
        {
            if (string.IsNullOrEmpty(CurrentSymbol)) return false;

            double dLast = 0;
            object oValue = GetStockValue(CurrentSymbol, "Last");
            if (oValue == null || oValue == DBNull.Value) return false;

            dLast = (double)oValue;
            if (dLast == 0) return false;

            double dStrikeLow = 0, dStrikeHigh = 0;
            // The range is found before the loop so every date's curve shares the same x values.
            _calculatePriceRange(arrSpreads, dLast, ref dStrikeLow, ref dStrikeHigh);

            // The step divides by Points, so the last point falls one step short of dStrikeHigh.
            // For a range of 50 to 150 with 100 points, x runs from 50 to 149.
            double deltaStrike = (dStrikeHigh - dStrikeLow) / data.Points;
            // Setting Sets above its previous value reallocates the arrays, so this has to come
            // before any writes to XData, YData or ZData.
            data.Sets = dates.Length;

            // Gather data about the underlying security.
            PositionsDataSet.UnderliersRow ur = dataSet.GetUnderlierBySymbol(CurrentSymbol);
            if (ur == null) return false;

            // Initialize the options complex with security data.
            OptionsComplexStruct OCS = new OptionsComplexStruct();
            // Asset attributes are copied once per call. The option attributes are overwritten per
            // leg inside _calcSpreadValues.
            _copyAssetAttributes(ur, ref OCS);

            _setModelType(ref OCS);
            OCS.Rate = this.InterestRate;
            OCS.infoRequested = _translateRequestType();

            // now calculate
            for (int set = 0; set < data.Sets; set++)
            {
                double targetDate = dates[set].ToOADate();

                for (int point = 0; point < data.Points; point++)
                {
                    // The index follows the set-major layout that GraphData.FindY relies on.
                    int index = set * data.Points + point;

                    // Store the asset price into the "OCS" complex structure.
                    OCS.AssetPrice = dStrikeLow + deltaStrike * point;

                    // store data.
                    data.XData[index] = (float)(dStrikeLow + deltaStrike * point);
                    data.ZData[index] = (float)targetDate;

                    // Results are accumulated from zero for every price and date, so each point
                    // holds a fresh sum over all legs.
                    OCCalcResults results = new OCCalcResults();
                    if (_calcSpreadValues(arrSpreads, OCS, targetDate, results))
                    {                    
                        // store data based on x thru z, depending
                        // on what was requested in the OCS
                        switch (OCS.infoRequested)
                        {
                            case OptionsComplex2010.Constants.REQUEST_PNL:
                                data.YData[index] = (float)results.PnL; 
                                break;
                            case OptionsComplex2010.Constants.REQUEST_DELTA:
                                data.YData[index] = (float)results.Delta;
                                break;
                            case OptionsComplex2010.Constants.REQUEST_GAMMA:
                                data.YData[index] = (float)results.Gamma;
                                break;
                            case OptionsComplex2010.Constants.REQUEST_RHO:
                                data.YData[index] = (float)results.Rho;
                                break;
                            case OptionsComplex2010.Constants.REQUEST_THETA:
                                data.YData[index] = (float)results.Theta;
                                break;
                            case OptionsComplex2010.Constants.REQUEST_VEGA:
                                data.YData[index] = (float)results.Vega;
                                break;
                        }
                    }
                    else
                    {
                        // Zeroing the layout means the chart shows nothing rather than a partly
                        // filled grid.
                        data.Points = 0;
                        data.Sets = 0;
                        return false;
                    }

                }
            }

            // done
            return true;
        
        }

        /// <summary>
        /// Calculates the values of all option spreads.
        /// </summary>
        /// <param name="arr">The spreads.</param>
        /// <param name="OCS">The options complex structure.</param>
        /// <param name="dTargetDate">The date to calculate.</param>
        /// <param name="results">The accumulated results.</param>
        private bool _calcSpreadValues(Spread[] arr, OptionsComplexStruct OCS, double dTargetDate, OCCalcResults results)
        {
            // OCS is passed by value, so per-leg attribute and volatility changes made here never
            // reach the caller's struct.
            bool unquoted = false;
            foreach (Spread spread in arr)
            {
                foreach (Spread.Leg leg in spread.Legs)
                {
                    if (leg.Instrument == InstrumentType.Option)
                    {
                        PositionsDataSet.OptionsRow optRow = (PositionsDataSet.OptionsRow)leg.DataRow;

                        // setup the qualities of this option.
                        _copyOptionAttributes(optRow, ref OCS);

                        // setup the settlement factor.
                        OCS.DaysToSettlement = OCS.ExpirationDate.ToOADate() - dTargetDate;

                        // skip past options that have expired.
                        if (OCS.DaysToSettlement < 0)
                            continue;

                        // set volatility; an option without one yet leaves no graph
                        if (!_setOptionVolatility(optRow, ref OCS))
                            return false;

                        OCClass2010.OptionsComplex_BL(ref OCS);

                        // accumulate values based on the position size... and the contract size.
                        double contractSize = optRow.CONTRACTSIZE;
                        results.Delta += leg.Ratio * OCS.Delta * contractSize;
                        results.Gamma += leg.Ratio * OCS.Gamma * contractSize;
                        results.Rho   += leg.Ratio * OCS.Rho   * contractSize;
                        results.Theta += leg.Ratio * OCS.Theta * contractSize;
                        results.Vega  += leg.Ratio * OCS.Vega  * contractSize;
                        results.TV    += leg.Ratio * OCS.OptionPrice * contractSize;

                        // PnL uses the bid and ask.
                        if(!optRow.IsAskNull() && !optRow.IsBidNull())
                        {
                            // A long leg (positive ratio) is costed at the ask and a short leg at
                            // the bid, so PnL reflects the price paid to open the position.
                            double compareTo = (leg.Ratio > 0) ? optRow.Ask : optRow.Bid; 
                            results.PnL += leg.Ratio * (OCS.OptionPrice - compareTo) * contractSize;
                        }
                        else
                        {
                            // A missing quote on any leg leaves the whole PnL at zero, whatever
                            // the order of the legs.
                            unquoted = true;
                        }
                    }
                    else if (leg.Instrument == InstrumentType.Stock)
                    {
                        PositionsDataSet.UnderliersRow underliersRow = (PositionsDataSet.UnderliersRow)leg.DataRow;                        

                        // A stock leg contributes its ratio to delta directly, one unit of delta
                        // per share.
                        results.Delta += leg.Ratio;

                        // PnL uses the bid and the ask
                        if (!underliersRow.IsAskNull() && !underliersRow.IsBidNull())
                        {
                            double stockBidAsk = (leg.Ratio > 0) ? underliersRow.Ask : underliersRow.Bid; 
                            results.TV  += leg.Ratio * (OCS.AssetPrice - stockBidAsk);
                            results.PnL += leg.Ratio * (OCS.AssetPrice - stockBidAsk);
                        }
                        else
                        {
                            unquoted = true;
                        }
                    }
                }
            }

            if (unquoted)
                results.PnL = 0;

            return true;
        }

        /// <summary>
        /// Copies the asset attributes.
        /// </summary>
        /// <param name="ur">The ur.</param>
        /// <param name="OCS">The options complex structure.</param>
        private static void _copyAssetAttributes(PositionsDataSet.UnderliersRow ur, ref OptionsComplexStruct OCS)
        {
            OCS.Session1Open = ur.Session1Open;
            OCS.Session1Close = ur.Session1Close;
            OCS.LocalTimeOffset = ur.LocalTimeOffset;
            OCS.ExchangeTimeOffset = ur.ExchangeTimeOffset;
            OCS.AssetType = OptionsComplex2010.Constants.OC_ASSET_STOCK;
        }
        
        /// <summary>
        /// Copies the options attributes.
        /// </summary>
        /// <param name="or">The option row.</param>
        /// <param name="OCS">The options complex structure.</param>
        private static void _copyOptionAttributes(PositionsDataSet.OptionsRow or, ref OptionsComplexStruct OCS)
        {
            ExpirationStyle style = (ExpirationStyle)or.EXPIRATIONSTYLE;
            if ( (style & ExpirationStyle.American) != 0 )
                OCS.OptionStyle = OptionsComplex2010.Constants.OC_OPTIONSTYLE_AMERICAN;
            else if ((style & ExpirationStyle.European) != 0)
                OCS.OptionStyle = OptionsComplex2010.Constants.OC_OPTIONSTYLE_EUROPEAN;

            // monthly, quarterly, weekly
            ExpiryType expiry = (ExpiryType)or.EXPIRYTYPE;
            if(expiry == ExpiryType.Regular)
                OCS.OptionTerm = OptionsComplex2010.Constants.OC_OPTIONTERM_MONTHLY;
            else if(expiry == ExpiryType.Quarterly)
                OCS.OptionTerm = OptionsComplex2010.Constants.OC_OPTIONTERM_QUARTERLY;
            else if(expiry == ExpiryType.Weekly)
                OCS.OptionTerm = OptionsComplex2010.Constants.OC_OPTIONTERM_WEEKLY;

            // am or pm expiration
            AmPmSettled am_pm = (AmPmSettled)or.AmPmSettled;
            if(am_pm == AmPmSettled.AM)
                OCS.OptionSettlesAMPM = OptionsComplex2010.Constants.OC_AMPM_SETTLES_AM;
            else if(am_pm == AmPmSettled.PM)
                OCS.OptionSettlesAMPM = OptionsComplex2010.Constants.OC_AMPM_SETTLES_PM;

            OCS.OptionType = (or.OTYPE == (int)OptionType.Call) ? OptionsComplex2010.Constants.OC_TYPE_CALL 
                                              : OptionsComplex2010.Constants.OC_TYPE_PUT;

            OCS.ExpirationDate = or.SETTLEMENT;
            OCS.StrikePrice   = or.STRIKE;
        }  

        /// <summary>
        /// Calculates the price range of the options complex.
        /// </summary>
        /// <param name="arrSpreads">The spreads.</param>
        /// <param name="dLast">The last price of the underlying security.</param>
        /// <param name="dLow">The low.</param>
        /// <param name="dHigh">The high.</param>
        private void _calculatePriceRange(Spread[] arrSpreads, double dLast, ref double dLow, ref double dHigh)
        {
            // The range starts at the last price, so it always contains the underlying even when
            // there are no option legs.
            double dThisStrikeLow = dLast;
            double dThisStrikeHigh = dLast;

            foreach (Spread spread in arrSpreads)
            {
                foreach (Spread.Leg leg in spread.Legs)
                {
                    if (leg.Instrument == InstrumentType.Option)
                    {
                        PositionsDataSet.OptionsRow optRow = (PositionsDataSet.OptionsRow)leg.DataRow;                        
                        
                        dThisStrikeLow  = Math.Min(dThisStrikeLow,  optRow.STRIKE);
                        dThisStrikeHigh = Math.Max(dThisStrikeHigh, optRow.STRIKE);
                    }
                }
            }

            // Adjust per stock price
            if (dLast < dThisStrikeLow)
                dThisStrikeLow = dLast;
            else if (dLast > dThisStrikeHigh)
                dThisStrikeHigh = dLast;

            // createa a healthy 1:1.5 domain
            dThisStrikeLow /= 2;
            if (dThisStrikeLow < 0)
                dThisStrikeLow = 0;
            dThisStrikeHigh *= 1.5;

            // these values seem to produce a good series to
            // graph.

            // store results
            dLow = dThisStrikeLow;
            dHigh = dThisStrikeHigh;


            // if we have a shift, apply it
            // negative means shift to left
            // positive means shift to right
            double xShift = dLow * XShiftPercent / 100;

            // If we have a zoom, apply it.
            double xZoom = dLow * XZoomPercent / 100;

            dLow += xZoom;
            dHigh -= xZoom;

            // apply shift, negative for shift left, positive for shift right.
            dLow -= xShift;
            dHigh -= xShift;
        }

        /// <summary>
        /// Looks up a stock value for the supplied symbol, against the supplied fieldname.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <param name="field">The field.</param>
        /// <returns></returns>
        private object GetStockValue(string symbol, string field)
        {
            if (!dataSet.Underliers.Columns.Contains(field)) return null;

            PositionsDataSet.UnderliersRow ur = dataSet.GetUnderlierBySymbol(symbol);
            if (ur == null) return null;

            return ur[field];
        }

        /// <summary>
        /// Translates the current request type to OptionsComplex2010 format.
        /// </summary>
        /// <returns></returns>
        private int _translateRequestType()
        {
            switch (GraphType)
            {
                case ChartTypeId.ProfitAndLoss:
                    return OptionsComplex2010.Constants.REQUEST_PNL;
                case ChartTypeId.Delta:
                    return OptionsComplex2010.Constants.REQUEST_DELTA;
                case ChartTypeId.Gamma:
                    return OptionsComplex2010.Constants.REQUEST_GAMMA;
                case ChartTypeId.Rho:
                    return OptionsComplex2010.Constants.REQUEST_RHO;
                case ChartTypeId.Theta:
                    return OptionsComplex2010.Constants.REQUEST_THETA;
                case ChartTypeId.Vega:
                    return OptionsComplex2010.Constants.REQUEST_VEGA;
                default:
                    // Any other chart type maps here. Calculate then stores no y value for it, so
                    // YData keeps whatever it held before.
                    return OptionsComplex2010.Constants.REQUEST_COST_VALUES_MAX;
            };
        }

        /// <summary>
        /// Sets the pricing model type in the OptionsComplex2010 struct.
        /// </summary>
        /// <param name="OCS">Options complex structure.</param>
        private void _setModelType(ref OptionsComplexStruct OCS)
        {
            switch (this.Model)
            {
                case PricingModelId.BlackScholesMerton:
                    OCS.ModelType = OptionsComplex2010.Constants.OC_MODEL_BLACK_SCHOLES;
                    break;
                case PricingModelId.Binomial:
                    OCS.ModelType = OptionsComplex2010.Constants.OC_MODEL_BINOMIAL;
                    break;
            }
        }

        /// <summary>
        /// Sets the volatility.
        /// </summary>
        /// <param name="r">The row.</param>
        /// <param name="OCS">The options complex structure.</param>
        /// <returns>False when the option has no volatility of its own yet.</returns>
        private bool _setOptionVolatility(PositionsDataSet.OptionsRow r, ref OptionsComplexStruct OCS)
        {
            switch (this.OptionVolatilityType)
            {
                case OptionVolatilityTypeId.FixedPerEntireComplex:
                    OCS.Volatility = this.FixedVolatilityValue;
                    break;

                case OptionVolatilityTypeId.VolatilityDriveByVixRule:
                    OCS.Volatility = this.VixVolatilityValue;
                    break;

                case OptionVolatilityTypeId.DerivedFromOptionModel:

                    // no vol for this option yet.
                    if (r.IsVolatilityNull() || r.Volatility == -999)
                    {
                        return false;
                    }
                    
                    OCS.Volatility = r.Volatility;
                    break;
            }

            // trim the volatility
            if(this.TrimVolatilityPercent != 0)
            {
                // The trim is relative, not absolute. A volatility of 0.20 trimmed by -10 becomes
                // 0.18.
                OCS.Volatility = OCS.Volatility + OCS.Volatility * this.TrimVolatilityPercent / 100;                
            }
            return true;
        }

        private double _interestRate;
        private PricingModelId _model;
        private ChartTypeId    _graphType;
        private OptionVolatilityTypeId _optionVolatilityType;
        private double _fixedVolatilityValue;
        private double _vixVolatilityValue;
        private double _trimVolatilityPercent;
        private double _xShiftPercent;
        private double _xZoomPercent;
        private PositionsDataSet dataSet;
    }
}
