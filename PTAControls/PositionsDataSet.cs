/*
 * Builds three tables in code, column by column: underliers and options, each keyed by its own
 * symbol, and closes keyed by underlier symbol plus bar index. Each table overrides the row
 * factory so every row it makes is its own typed class. Those classes read and write columns by
 * name through one shared helper. Option and underlier rows derive from a common quote base, so a
 * spread leg can be priced from either table through the same Bid and Ask accessors.
 */
using System;
using System.Data;

namespace PTAControls
{
    /// <summary>
    /// Typed data set holding the loaded underliers, their option chains and their daily closes.
    /// As in a generated typed data set, a typed getter throws StrongTypingException when the
    /// value is null, so callers test IsXNull() first.
    /// </summary>
    public class PositionsDataSet : DataSet
    {
        /// <summary>
        /// Each data set creates its own table instances; Tables.Add in the constructor throws if a
        /// table already belongs to another data set, so these are not to be shared.
        /// </summary>
        private UnderliersDataTable m_underliers = new UnderliersDataTable();
        private OptionsDataTable m_options = new OptionsDataTable();
        private UnderlierHistoryDataTable m_underlierHistory = new UnderlierHistoryDataTable();

        public PositionsDataSet()
        {
            DataSetName = "PositionsDataSet";
            // Adding the tables here makes them part of the set, so the properties below return
            // the same instances that DataSet operations such as Clear act on.
            Tables.Add(m_underliers);
            Tables.Add(m_options);
            Tables.Add(m_underlierHistory);
        }

        public UnderliersDataTable Underliers { get { return m_underliers; } }
        public OptionsDataTable Options { get { return m_options; } }
        public UnderlierHistoryDataTable UnderlierHistory { get { return m_underlierHistory; } }

        /// <summary>
        /// Returns the underlier row with this symbol, or null when there is none.
        /// </summary>
        public UnderliersRow GetUnderlierBySymbol(string symbol)
        {
            // Rows.Find searches the SYMBOL primary key and returns null on no match, which the
            // cast passes through. Matching follows the data set's CaseSensitive setting, false by
            // default, so "ibm" finds a row stored as "IBM".
            return (UnderliersRow)m_underliers.Rows.Find(symbol);
        }

        /// <summary>
        /// Returns the option row with this symbol, or null when there is none.
        /// </summary>
        public OptionsRow GetOptionBySymbol(string symbol)
        {
            // Same lookup on the Options key; a symbol held only by an underlier row returns null
            // here, as the two tables keep separate keys.
            return (OptionsRow)m_options.Rows.Find(symbol);
        }

        /// <summary>
        /// Adds one column per name, all of one type and in the order given; a name already in the
        /// table makes Columns.Add throw DuplicateNameException, so each name appears once across
        /// all calls for a table.
        /// </summary>
        private static void addColumns(DataTable table, Type type, params string[] names)
        {
            foreach (string name in names)
                table.Columns.Add(name, type);
        }

        private static T getValue<T>(DataRow row, string column)
        {
            // The indexer reads the current version, so on a deleted row it throws before the
            // DBNull test; MarketDataSpreadCalculator tests RowState before touching Bid and Ask,
            // which keeps it clear of this.
            object value = row[column];
            if (value == DBNull.Value)
                throw new StrongTypingException(String.Format(
                    "The value for column '{0}' in table '{1}' is DBNull.", column, row.Table.TableName), null);
            // This is an unboxing cast, so T must be the column's exact DataType: Bid_Size is int
            // in Underliers and double in Options, and reading either as the other type throws
            // InvalidCastException rather than converting.
            return (T)value;
        }

        public class UnderliersDataTable : TypedTableBase<UnderliersRow>
        {
            public UnderliersDataTable()
            {
                TableName = "Underliers";
                addColumns(this, typeof(string), "SYMBOL", "UDESCRIPTION");
                addColumns(this, typeof(DateTime), "Session1Open", "Session1Close", "CalculationTime");
                addColumns(this, typeof(int), "LocalTimeOffset", "ExchangeTimeOffset");
                addColumns(this, typeof(short), "BaseCode");
                // The quote columns here share names and types with those in Options, which
                // QuoteRow's accessors depend on; changing a type in one table alone makes those
                // accessors throw on rows of that table.
                addColumns(this, typeof(double), "Hst_Volatility", "VIX_Volatility", "Bid", "Ask", "Last", "Net_Chg",
                    "_Net_Chg__", "Open", "High", "Low", "Close", "Prev_CLose", "High_52_Wk", "Low_52_Wk", "Prev_Volume",
                    "PutCall_Vol_Ratio");
                // Sizes are int here but double in Options, which is why Bid_Size and Ask_Size are
                // declared on each row class rather than on QuoteRow.
                addColumns(this, typeof(int), "Bid_Size", "Ask_Size", "Volume", "Put_Vol", "Call_Vol");
                // ADO.NET makes a primary-key column unique and non-null, so adding a second row
                // with an existing symbol throws ConstraintException.
                PrimaryKey = new DataColumn[] { Columns["SYMBOL"] };
            }

            public DataColumn SYMBOLColumn { get { return Columns["SYMBOL"]; } }
            public DataColumn UDESCRIPTIONColumn { get { return Columns["UDESCRIPTION"]; } }
            public DataColumn Session1OpenColumn { get { return Columns["Session1Open"]; } }
            public DataColumn Session1CloseColumn { get { return Columns["Session1Close"]; } }
            public DataColumn LocalTimeOffsetColumn { get { return Columns["LocalTimeOffset"]; } }
            public DataColumn ExchangeTimeOffsetColumn { get { return Columns["ExchangeTimeOffset"]; } }
            public DataColumn BaseCodeColumn { get { return Columns["BaseCode"]; } }
            public DataColumn Put_VolColumn { get { return Columns["Put_Vol"]; } }
            public DataColumn Call_VolColumn { get { return Columns["Call_Vol"]; } }
            public DataColumn PutCall_Vol_RatioColumn { get { return Columns["PutCall_Vol_Ratio"]; } }

            /// <summary>
            /// DataTable calls NewRowFromBuilder for every row it creates, whether through NewRow,
            /// loading or import, so each row here is an UnderliersRow and the cast in
            /// GetUnderlierBySymbol holds.
            /// </summary>
            protected override Type GetRowType() { return typeof(UnderliersRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UnderliersRow(builder); }
        }

        public class OptionsDataTable : TypedTableBase<OptionsRow>
        {
            public OptionsDataTable()
            {
                TableName = "Options";
                addColumns(this, typeof(string), "SYMBOL", "USYMBOL");
                addColumns(this, typeof(DateTime), "EXPIRATION", "SETTLEMENT");
                addColumns(this, typeof(double), "STRIKE", "CONTRACTSIZE");
                // OTYPE uses 1 for a call and -1 for a put, the same codes as
                // Constants.OC_TYPE_CALL and OC_TYPE_PUT, so it can go into
                // OptionsComplexStruct.OptionType unchanged.
                addColumns(this, typeof(int), "OTYPE", "EXPIRATIONSTYLE", "EXPIRYTYPE", "AmPmSettled", "Volume");
                // TV through Intrinsic hold computed results beside the market quotes; OptionsRow
                // can reset TV, the Greeks and Volatility to DBNull.
                addColumns(this, typeof(double), "Bid", "Ask", "Bid_Size", "Ask_Size", "Last", "Net_Chg", "_Net_Chg__",
                    "Open", "High", "Low", "Close", "High_52_Wk", "Low_52_Wk", "Prev_Volume", "Op_Intst", "TV", "Delta",
                    "Gamma", "Rho", "Theta", "Vega", "Volatility", "Extrinsic", "Intrinsic");
                // SYMBOL alone is the key, so each strike and expiration needs a distinct option
                // symbol; USYMBOL links an option to its underlier only by value, with no
                // DataRelation between the tables.
                PrimaryKey = new DataColumn[] { Columns["SYMBOL"] };
            }

            public DataColumn SYMBOLColumn { get { return Columns["SYMBOL"]; } }
            public DataColumn USYMBOLColumn { get { return Columns["USYMBOL"]; } }
            public DataColumn EXPIRATIONColumn { get { return Columns["EXPIRATION"]; } }
            public DataColumn SETTLEMENTColumn { get { return Columns["SETTLEMENT"]; } }
            public DataColumn STRIKEColumn { get { return Columns["STRIKE"]; } }
            public DataColumn CONTRACTSIZEColumn { get { return Columns["CONTRACTSIZE"]; } }
            public DataColumn OTYPEColumn { get { return Columns["OTYPE"]; } }
            public DataColumn EXPIRATIONSTYLEColumn { get { return Columns["EXPIRATIONSTYLE"]; } }
            public DataColumn EXPIRYTYPEColumn { get { return Columns["EXPIRYTYPE"]; } }
            public DataColumn AmPmSettledColumn { get { return Columns["AmPmSettled"]; } }

            protected override Type GetRowType() { return typeof(OptionsRow); }
            /// <summary>
            /// As with Underliers, every row made here is an OptionsRow, which the cast in
            /// GetOptionBySymbol relies on.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new OptionsRow(builder); }
        }

        public class UnderlierHistoryDataTable : TypedTableBase<UnderlierHistoryRow>
        {
            public UnderlierHistoryDataTable()
            {
                TableName = "UnderlierHistory";
                addColumns(this, typeof(string), "USYMBOL");
                addColumns(this, typeof(int), "BARINDEX");
                addColumns(this, typeof(double), "CLOSE");
                // The two-column key allows one close per bar per underlier, so a repeated pair
                // throws ConstraintException; order among bars is known only from BARINDEX, since
                // no date is stored.
                PrimaryKey = new DataColumn[] { Columns["USYMBOL"], Columns["BARINDEX"] };
            }

            public DataColumn USYMBOLColumn { get { return Columns["USYMBOL"]; } }
            public DataColumn BARINDEXColumn { get { return Columns["BARINDEX"]; } }
            public DataColumn CLOSEColumn { get { return Columns["CLOSE"]; } }

            protected override Type GetRowType() { return typeof(UnderlierHistoryRow); }
            /// <summary>
            /// Rows here derive straight from DataRow, as this table has none of the quote columns.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UnderlierHistoryRow(builder); }
        }

        /// <summary>
        /// The quote columns that underlier and option rows share; a spread leg's row is one of these.
        /// </summary>
        public abstract class QuoteRow : DataRow
        {
            protected QuoteRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Each accessor here names a column that both Underliers and Options define with the
            /// same type, so one piece of code reads either kind of row.
            /// </summary>
            public double Bid { get { return getValue<double>(this, "Bid"); } set { this["Bid"] = value; } }
            public double Ask { get { return getValue<double>(this, "Ask"); } set { this["Ask"] = value; } }
            public double Last { get { return getValue<double>(this, "Last"); } set { this["Last"] = value; } }
            public double Net_Chg { get { return getValue<double>(this, "Net_Chg"); } set { this["Net_Chg"] = value; } }
            public double _Net_Chg__ { get { return getValue<double>(this, "_Net_Chg__"); } set { this["_Net_Chg__"] = value; } }
            public double Open { get { return getValue<double>(this, "Open"); } set { this["Open"] = value; } }
            public double High { get { return getValue<double>(this, "High"); } set { this["High"] = value; } }
            public double Low { get { return getValue<double>(this, "Low"); } set { this["Low"] = value; } }
            public double Close { get { return getValue<double>(this, "Close"); } set { this["Close"] = value; } }
            public double High_52_Wk { get { return getValue<double>(this, "High_52_Wk"); } set { this["High_52_Wk"] = value; } }
            public double Low_52_Wk { get { return getValue<double>(this, "Low_52_Wk"); } set { this["Low_52_Wk"] = value; } }
            public double Prev_Volume { get { return getValue<double>(this, "Prev_Volume"); } set { this["Prev_Volume"] = value; } }
            /// <summary>
            /// Volume is int in both tables and Prev_Volume double in both, so each getter's type
            /// follows its own column.
            /// </summary>
            public int Volume { get { return getValue<int>(this, "Volume"); } set { this["Volume"] = value; } }

            /// <summary>
            /// IsNull reads the same current version as the getters, so it also throws on a deleted
            /// row; callers check RowState before either.
            /// </summary>
            public bool IsBidNull() { return IsNull("Bid"); }
            public bool IsAskNull() { return IsNull("Ask"); }
            public bool IsBid_SizeNull() { return IsNull("Bid_Size"); }
            public bool IsAsk_SizeNull() { return IsNull("Ask_Size"); }
            public bool IsLastNull() { return IsNull("Last"); }
            public bool IsNet_ChgNull() { return IsNull("Net_Chg"); }
            public bool Is_Net_Chg__Null() { return IsNull("_Net_Chg__"); }
            public bool IsOpenNull() { return IsNull("Open"); }
            public bool IsHighNull() { return IsNull("High"); }
            public bool IsLowNull() { return IsNull("Low"); }
            public bool IsCloseNull() { return IsNull("Close"); }
            public bool IsHigh_52_WkNull() { return IsNull("High_52_Wk"); }
            public bool IsLow_52_WkNull() { return IsNull("Low_52_Wk"); }
            public bool IsPrev_VolumeNull() { return IsNull("Prev_Volume"); }
            public bool IsVolumeNull() { return IsNull("Volume"); }
        }

        public class UnderliersRow : QuoteRow
        {
            internal UnderliersRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// The session times and both offsets have the same types as the OptionsComplexStruct
            /// fields of those names, so they copy across by plain assignment.
            /// </summary>
            public DateTime Session1Open { get { return getValue<DateTime>(this, "Session1Open"); } set { this["Session1Open"] = value; } }
            public DateTime Session1Close { get { return getValue<DateTime>(this, "Session1Close"); } set { this["Session1Close"] = value; } }
            public DateTime CalculationTime { get { return getValue<DateTime>(this, "CalculationTime"); } set { this["CalculationTime"] = value; } }
            public int LocalTimeOffset { get { return getValue<int>(this, "LocalTimeOffset"); } set { this["LocalTimeOffset"] = value; } }
            public int ExchangeTimeOffset { get { return getValue<int>(this, "ExchangeTimeOffset"); } set { this["ExchangeTimeOffset"] = value; } }
            public double Hst_Volatility { get { return getValue<double>(this, "Hst_Volatility"); } set { this["Hst_Volatility"] = value; } }
            public double VIX_Volatility { get { return getValue<double>(this, "VIX_Volatility"); } set { this["VIX_Volatility"] = value; } }
            public double Prev_CLose { get { return getValue<double>(this, "Prev_CLose"); } set { this["Prev_CLose"] = value; } }
            /// <summary>
            /// These are typed int to match this table; OptionsRow declares the same names as
            /// double.
            /// </summary>
            public int Bid_Size { get { return getValue<int>(this, "Bid_Size"); } set { this["Bid_Size"] = value; } }
            public int Ask_Size { get { return getValue<int>(this, "Ask_Size"); } set { this["Ask_Size"] = value; } }
            public int Put_Vol { get { return getValue<int>(this, "Put_Vol"); } set { this["Put_Vol"] = value; } }
            public int Call_Vol { get { return getValue<int>(this, "Call_Vol"); } set { this["Call_Vol"] = value; } }

            public bool IsHst_VolatilityNull() { return IsNull("Hst_Volatility"); }
            public bool IsPrev_CLoseNull() { return IsNull("Prev_CLose"); }
            public bool IsPut_VolNull() { return IsNull("Put_Vol"); }
            public bool IsCall_VolNull() { return IsNull("Call_Vol"); }
        }

        public class OptionsRow : QuoteRow
        {
            internal OptionsRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// SYMBOL is the primary key, so a row held in the table never has it null, and this
            /// getter cannot throw for such a row.
            /// </summary>
            public string SYMBOL { get { return getValue<string>(this, "SYMBOL"); } set { this["SYMBOL"] = value; } }
            public string USYMBOL { get { return getValue<string>(this, "USYMBOL"); } set { this["USYMBOL"] = value; } }
            /// <summary>
            /// OptionsComplexStruct takes fractional days to settlement rather than dates, so a
            /// caller derives that count from these values.
            /// </summary>
            public DateTime EXPIRATION { get { return getValue<DateTime>(this, "EXPIRATION"); } set { this["EXPIRATION"] = value; } }
            public DateTime SETTLEMENT { get { return getValue<DateTime>(this, "SETTLEMENT"); } set { this["SETTLEMENT"] = value; } }
            public double STRIKE { get { return getValue<double>(this, "STRIKE"); } set { this["STRIKE"] = value; } }
            public double CONTRACTSIZE { get { return getValue<double>(this, "CONTRACTSIZE"); } set { this["CONTRACTSIZE"] = value; } }
            public int OTYPE { get { return getValue<int>(this, "OTYPE"); } set { this["OTYPE"] = value; } }
            public int EXPIRATIONSTYLE { get { return getValue<int>(this, "EXPIRATIONSTYLE"); } set { this["EXPIRATIONSTYLE"] = value; } }
            public int EXPIRYTYPE { get { return getValue<int>(this, "EXPIRYTYPE"); } set { this["EXPIRYTYPE"] = value; } }
            public int AmPmSettled { get { return getValue<int>(this, "AmPmSettled"); } set { this["AmPmSettled"] = value; } }
            public double Bid_Size { get { return getValue<double>(this, "Bid_Size"); } set { this["Bid_Size"] = value; } }
            public double Ask_Size { get { return getValue<double>(this, "Ask_Size"); } set { this["Ask_Size"] = value; } }
            public double Op_Intst { get { return getValue<double>(this, "Op_Intst"); } set { this["Op_Intst"] = value; } }
            public double TV { get { return getValue<double>(this, "TV"); } set { this["TV"] = value; } }
            public double Delta { get { return getValue<double>(this, "Delta"); } set { this["Delta"] = value; } }
            public double Gamma { get { return getValue<double>(this, "Gamma"); } set { this["Gamma"] = value; } }
            public double Rho { get { return getValue<double>(this, "Rho"); } set { this["Rho"] = value; } }
            public double Theta { get { return getValue<double>(this, "Theta"); } set { this["Theta"] = value; } }
            public double Vega { get { return getValue<double>(this, "Vega"); } set { this["Vega"] = value; } }
            public double Volatility { get { return getValue<double>(this, "Volatility"); } set { this["Volatility"] = value; } }
            public double Extrinsic { get { return getValue<double>(this, "Extrinsic"); } set { this["Extrinsic"] = value; } }
            public double Intrinsic { get { return getValue<double>(this, "Intrinsic"); } set { this["Intrinsic"] = value; } }

            public bool IsOp_IntstNull() { return IsNull("Op_Intst"); }
            public bool IsVolatilityNull() { return IsNull("Volatility"); }
            /// <summary>
            /// Writing DBNull clears a computed result; the matching getter then throws until a new
            /// value is set, and IsVolatilityNull shows which state Volatility is in.
            /// </summary>
            public void SetTVNull() { this["TV"] = DBNull.Value; }
            public void SetDeltaNull() { this["Delta"] = DBNull.Value; }
            public void SetGammaNull() { this["Gamma"] = DBNull.Value; }
            public void SetRhoNull() { this["Rho"] = DBNull.Value; }
            public void SetThetaNull() { this["Theta"] = DBNull.Value; }
            public void SetVegaNull() { this["Vega"] = DBNull.Value; }
            public void SetVolatilityNull() { this["Volatility"] = DBNull.Value; }
        }

        public class UnderlierHistoryRow : DataRow
        {
            internal UnderlierHistoryRow(DataRowBuilder builder) : base(builder) { }

            public string USYMBOL { get { return getValue<string>(this, "USYMBOL"); } set { this["USYMBOL"] = value; } }
            public int BARINDEX { get { return getValue<int>(this, "BARINDEX"); } set { this["BARINDEX"] = value; } }
            /// <summary>
            /// A bar whose CLOSE was never set throws on read rather than returning zero.
            /// </summary>
            public double CLOSE { get { return getValue<double>(this, "CLOSE"); } set { this["CLOSE"] = value; } }
        }
    }
}
