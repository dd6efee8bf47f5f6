// Stand-in for the market data server's client library (TradeStation.MarketData.Common): the data
// types that MarketDataEngine reads, holding what the stand-in's data file gives. Not the real API.
using System.Collections.Generic;

namespace TradeStation.MarketData.Common
{
    /// <summary>
    /// Put is 1 and Call 2, so 0 is no option and calls sort ahead of puts in descending order.
    /// </summary>
    public enum OptionSide
    {
        Put = 1,
        Call = 2
    }

    public class Symbol
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>2 stock, 3 stock option, 4 index, 8 index option.</summary>
        public int Category { get; set; }
        public int LocalTimeZoneMinutesFromGMT { get; set; }
        public int ExchangeTimeZoneMinutesFromGMT { get; set; }
        public int BaseCode { get; set; }

        /// <summary>An OptionSide, 0 for a symbol that is no option.</summary>
        public int OptionType { get; set; }
        public System.DateTime ExpirationDate { get; set; }
        public double StrikePrice { get; set; }
        /// <summary>Empty for a standard contract.</summary>
        public string Deliverable { get; set; }
        /// <summary>1 American, 2 European.</summary>
        public int ExpirationStyle { get; set; }
        /// <summary>0 regular (monthly), 1 quarterly, 2 weekly.</summary>
        public int ExpiryType { get; set; }
        /// <summary>0 AM, 1 PM.</summary>
        public int AmPmSettled { get; set; }
        public double ContractSize { get; set; }

        internal string Underlier;

        public override string ToString()
        {
            return Name;
        }
    }

    public class IntradayBar
    {
        public double Close { get; set; }
    }

    public class FullQuote
    {
        public string Symbol { get; set; }
        public uint Category { get; set; }
        public double Bid { get; set; }
        public double Ask { get; set; }
        public double Last { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public double PreviousClose { get; set; }
        public double NetChange { get; set; }
        public double NetChangePct { get; set; }
        public double High52Week { get; set; }
        public double Low52Week { get; set; }
        public uint BidSize { get; set; }
        public uint AskSize { get; set; }
        public uint Volume { get; set; }
        public uint PreviousVolume { get; set; }
        public uint PutVolume { get; set; }
        public uint CallVolume { get; set; }
        public uint DailyOpenInterest { get; set; }
    }

    /// <summary>
    /// A trading session; the start is in UTC.
    /// </summary>
    public class Session
    {
        public int start_time_hour;
        public int start_time_minute;
        /// <summary>Minutes.</summary>
        public int duration;
    }

    public class Sessions : List<Session>
    {
    }
}
