using System;

namespace OptionsComplex2010
{
    /// <summary>
    /// One option and its asset, in and out of OCClass2010.OptionsComplex_BL. A struct, so a copy
    /// can be priced without touching the original.
    /// </summary>
    public struct OptionsComplexStruct
    {
        public DateTime Session1Open;
        public DateTime Session1Close;
        public int LocalTimeOffset;
        public int ExchangeTimeOffset;
        public int AssetType;

        public int OptionStyle;
        public int OptionTerm;
        public int OptionSettlesAMPM;
        /// <summary>Constants.OC_TYPE_CALL or OC_TYPE_PUT.</summary>
        public int OptionType;
        public DateTime ExpirationDate;
        public double StrikePrice;
        /// <summary>ModelTypes; 0 is Black-Scholes-Merton.</summary>
        public int ModelType;

        /// <summary>Interest rate, a fraction.</summary>
        public double Rate;
        public double AssetPrice;
        /// <summary>Calendar days, fractional; the time to settlement is this over 365.</summary>
        public double DaysToSettlement;
        /// <summary>Bits of the Constants.REQUEST_ values.</summary>
        public int infoRequested;

        /// <summary>The market price in, for implied volatility; the theoretical price out.</summary>
        public double OptionPrice;
        /// <summary>A fraction; -999 when no volatility gives the option's price.</summary>
        public double Volatility;
        public double Delta;
        public double Gamma;
        /// <summary>Per calendar day.</summary>
        public double Theta;
        /// <summary>Per volatility point (0.01).</summary>
        public double Vega;
        /// <summary>Per rate point (0.01).</summary>
        public double Rho;
    }
}
