/*
 * Integer codes for the pricing library's int fields, with enums naming them so a caller can cast
 * a member straight into the field it sets.
 */
namespace OptionsComplex2010
{
    /// <summary>
    /// Codes of the pricing library. The REQUEST_ values are bits of OptionsComplexStruct.infoRequested.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Each REQUEST_ code is its own bit, so requests combine with |. For example, PNL | DELTA
        /// | VEGA is 1 + 2 + 16 = 19, and OptionsComplex_BL tests each bit with &amp;.
        /// </summary>
        public const int REQUEST_PNL = 1;
        public const int REQUEST_DELTA = 2;
        public const int REQUEST_GAMMA = 4;
        public const int REQUEST_THETA = 8;
        public const int REQUEST_VEGA = 16;
        public const int REQUEST_RHO = 32;
        public const int REQUEST_VOLATILITY = 64;
        public const int REQUEST_COST_VALUES_MAX = 128;

        public const int OC_ASSET_STOCK = 0;

        /// <summary>
        /// OCClass2010 treats an option as American only when OptionStyle equals 1, and applies
        /// early exercise only with the binomial model.
        /// </summary>
        public const int OC_OPTIONSTYLE_AMERICAN = 1;
        public const int OC_OPTIONSTYLE_EUROPEAN = 0;

        public const int OC_OPTIONTERM_MONTHLY = 0;
        public const int OC_OPTIONTERM_QUARTERLY = 1;
        public const int OC_OPTIONTERM_WEEKLY = 2;

        public const int OC_AMPM_SETTLES_AM = 0;
        public const int OC_AMPM_SETTLES_PM = 1;

        /// <summary>
        /// These codes double as the payoff sign: OCClass2010 maps the call code to +1 and any
        /// other value to -1, so a put pays max(0, K - S).
        /// </summary>
        public const int OC_TYPE_CALL = 1;
        public const int OC_TYPE_PUT = -1;

        public const int OC_MODEL_BLACK_SCHOLES = 0;
        /// <summary>
        /// Only this value selects the tree; any other ModelType is priced with
        /// Black-Scholes-Merton.
        /// </summary>
        public const int OC_MODEL_BINOMIAL = 1;
    }

    public enum AssetTypes
    {
        Equity = Constants.OC_ASSET_STOCK
    }

    public enum OptionStyles
    {
        American = Constants.OC_OPTIONSTYLE_AMERICAN,
        European = Constants.OC_OPTIONSTYLE_EUROPEAN
    }

    public enum OptionTerms
    {
        Standard = Constants.OC_OPTIONTERM_MONTHLY,
        Weekly = Constants.OC_OPTIONTERM_WEEKLY,
        LEAP = 3
    }

    public enum OptionSettlementTimes
    {
        AM = Constants.OC_AMPM_SETTLES_AM,
        PM = Constants.OC_AMPM_SETTLES_PM
    }

    public enum OptionTypes
    {
        CSTR = Constants.OC_TYPE_CALL,
        PSTR = Constants.OC_TYPE_PUT
    }

    public enum ModelTypes
    {
        BlackScholes = Constants.OC_MODEL_BLACK_SCHOLES,
        Binomial = Constants.OC_MODEL_BINOMIAL
    }
}
