using System;

namespace PTAControls
{
    public enum PricingModelId
    {
        BlackScholesMerton,
        Binomial
    }

    /// <summary>
    /// The measure a graph plots against the asset price.
    /// </summary>
    public enum ChartTypeId
    {
        ProfitAndLoss,
        Delta,
        Gamma,
        Rho,
        Theta,
        Vega
    }

    /// <summary>
    /// Where a graph takes each option's volatility from.
    /// </summary>
    public enum OptionVolatilityTypeId
    {
        FixedPerEntireComplex,
        VolatilityDriveByVixRule,
        DerivedFromOptionModel
    }

    [Flags]
    public enum ExpirationStyle
    {
        American = 1,
        European = 2
    }

    /// <summary>
    /// Regular is the monthly expiry.
    /// </summary>
    public enum ExpiryType
    {
        Regular,
        Quarterly,
        Weekly,
        Short_Term,
        Long_Term,
        Monthly = Regular
    }

    public enum AmPmSettled
    {
        AM,
        PM
    }

    /// <summary>
    /// The values stored in the Options table's OTYPE column.
    /// </summary>
    public enum OptionType
    {
        Call = 1,
        Put = -1,
        NotOption = 0
    }

    public enum InstrumentType
    {
        Option,
        Stock
    }
}
