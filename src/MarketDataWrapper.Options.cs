/*
 * Turns one option symbol of a loaded chain into a row of the data set's Options table. Each
 * column is filled by ordinal from the symbol's fields, and the settlement moment is derived from
 * its expiration date and the session close.
 */
using System;
using TradeStation.MarketData.Common;
using PTAControls;

namespace MarketDataEngine
{
    partial class MarketDataWrapper
    {
        /// <summary>
        /// Adds one option of the chain; like the other add methods, LoadDataRow updates a row that
        /// has the same symbol instead of adding a second one.
        /// </summary>
        PositionsDataSet.OptionsRow addOption(string underlying, Symbol root, DateTime dtSessionClose)
        {
            // Sized to the table's columns so each value goes in at its column's ordinal; columns
            // not set below stay null in the array.
            object[] objArr = new object[dataSet.Options.Columns.Count];
            objArr[dataSet.Options.SYMBOLColumn.Ordinal] = root.Name;
            objArr[dataSet.Options.USYMBOLColumn.Ordinal] = underlying;
            objArr[dataSet.Options.EXPIRATIONColumn.Ordinal] = root.ExpirationDate;
            objArr[dataSet.Options.STRIKEColumn.Ordinal] = root.StrikePrice;
            // The provider codes Put as 1 and Call as 2, while OTYPE holds the OptionType values
            // (Call 1, Put -1), so the side is converted before it is stored.
            objArr[dataSet.Options.OTYPEColumn.Ordinal] = (int)convertOType(root.OptionType);
            objArr[dataSet.Options.EXPIRATIONSTYLEColumn.Ordinal] = root.ExpirationStyle;
            objArr[dataSet.Options.EXPIRYTYPEColumn.Ordinal] = root.ExpiryType;
            objArr[dataSet.Options.AmPmSettledColumn.Ordinal] = root.AmPmSettled;
            objArr[dataSet.Options.CONTRACTSIZEColumn.Ordinal] = root.ContractSize;
            // The casts hold because the provider's codes match the enums' orders: expiry type 0
            // regular, 1 quarterly, 2 weekly, and settlement 0 AM, 1 PM.
            objArr[dataSet.Options.SETTLEMENTColumn.Ordinal] = GetSettlementDateTime(root.ExpirationDate, dtSessionClose,
                (ExpiryType)root.ExpiryType, (AmPmSettled)root.AmPmSettled);

            // With false, the row is not accepted, so it is left in the Added or Modified state
            // rather than Unchanged.
            return (PositionsDataSet.OptionsRow)dataSet.Options.LoadDataRow(objArr, false);
        }
    }
}
