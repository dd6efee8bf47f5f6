// Stand-in for the market data server (TradeStation.MarketData.Interop), which can't be had here:
// it answers the calls MarketDataEngine makes from one plain text file (sample-data.txt beside
// this file) instead of a live connection. Not the real API.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using TradeStation.MarketData.Common;

namespace TradeStation.MarketData.Interop
{
    public static class CAL
    {
        public enum ConnectionStatus
        {
            Connected,
            Reconnecting
        }
    }

    public class MarketDataConnection
    {
        private BehaviorSubject<CAL.ConnectionStatus> m_status =
            new BehaviorSubject<CAL.ConnectionStatus>(CAL.ConnectionStatus.Connected);

        /// <summary>
        /// The current status to each new subscriber, then every change; OnNext drives it.
        /// </summary>
        public BehaviorSubject<CAL.ConnectionStatus> Status { get { return m_status; } }
    }

    public class CALMarketDataProvider : IDisposable
    {
        private MarketDataConnection m_connection = new MarketDataConnection();
        private List<Symbol> m_symbols = new List<Symbol>();
        private Dictionary<string, FullQuote> m_quotes = new Dictionary<string, FullQuote>();
        private Dictionary<string, Sessions> m_sessions = new Dictionary<string, Sessions>();
        private Dictionary<string, List<double>> m_closes = new Dictionary<string, List<double>>();

        /// <summary>
        /// Reads the data file; option expirations in it are days from today.
        /// </summary>
        public CALMarketDataProvider(string dataFile)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (string line in File.ReadAllLines(dataFile))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                    continue;
                string[] f = line.Split('|');
                switch (f[0])
                {
                    case "symbol":
                        m_symbols.Add(new Symbol
                        {
                            Name = f[1], Category = int.Parse(f[2]), Description = f[3],
                            LocalTimeZoneMinutesFromGMT = int.Parse(f[4]),
                            ExchangeTimeZoneMinutesFromGMT = int.Parse(f[5]), BaseCode = int.Parse(f[6])
                        });
                        break;
                    case "session":
                        if (!m_sessions.ContainsKey(f[1]))
                            m_sessions[f[1]] = new Sessions();
                        m_sessions[f[1]].Add(new Session
                        {
                            start_time_hour = int.Parse(f[2]), start_time_minute = int.Parse(f[3]), duration = int.Parse(f[4])
                        });
                        break;
                    case "closes":
                        m_closes[f[1]] = f[2].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(c => double.Parse(c, inv)).ToList();
                        break;
                    case "quote":
                        FullQuote quote = new FullQuote { Symbol = f[1], Category = (uint)findSymbol(f[1]).Category };
                        foreach (string field in f.Skip(2))
                        {
                            string[] pair = field.Split('=');
                            var property = typeof(FullQuote).GetProperty(pair[0]);
                            property.SetValue(quote, Convert.ChangeType(pair[1], property.PropertyType, inv));
                        }
                        m_quotes[quote.Symbol] = quote;
                        break;
                    case "option":
                        addOption(f, inv);
                        break;
                    default:
                        throw new FormatException("Unknown record in " + dataFile + ": " + line);
                }
            }
        }

        private void addOption(string[] f, CultureInfo inv)
        {
            bool call = f[4] == "C";
            Symbol option = new Symbol
            {
                Underlier = f[1], Category = int.Parse(f[2]),
                ExpirationDate = DateTime.Today.AddDays(int.Parse(f[3])),
                OptionType = (int)(call ? OptionSide.Call : OptionSide.Put),
                StrikePrice = double.Parse(f[5], inv), ExpirationStyle = int.Parse(f[6]), ExpiryType = int.Parse(f[7]),
                AmPmSettled = int.Parse(f[8]), ContractSize = double.Parse(f[9], inv), Deliverable = f[10]
            };
            option.Name = String.Format(inv, "{0} {1:yyMMdd}{2}{3}{4}", option.Underlier, option.ExpirationDate,
                call ? "C" : "P", option.StrikePrice, (option.Deliverable.Length > 0) ? "A" : "");
            option.Description = option.Name;
            m_symbols.Add(option);
            m_quotes[option.Name] = new FullQuote
            {
                Symbol = option.Name, Category = (uint)option.Category,
                Bid = double.Parse(f[11], inv), Ask = double.Parse(f[12], inv)
            };
        }

        private Symbol findSymbol(string name)
        {
            return m_symbols.First(s => s.Name == name);
        }

        public MarketDataConnection Connection { get { return m_connection; } }

        public void Dispose()
        {
            m_connection.Status.OnCompleted();
            m_connection.Status.Dispose();
        }

        /// <summary>
        /// The last barsBack daily closes, oldest first, then completes; only daily bars of size 1
        /// are in the data, and the last argument is not used.
        /// </summary>
        public IObservable<IntradayBar> GetBars(string symbol, int size, string unit, int barsBack, bool flag)
        {
            if (size != 1 || unit != "DAILY")
                return Observable.Throw<IntradayBar>(new NotSupportedException("Only daily bars of size 1"));
            List<double> closes;
            if (!m_closes.TryGetValue(symbol, out closes))
                closes = new List<double>();
            return closes.Skip(Math.Max(0, closes.Count - barsBack))
                .Select(c => new IntradayBar { Close = c }).ToList().ToObservable();
        }

        public Sessions GetTradingSessions(string symbol)
        {
            Sessions sessions;
            return m_sessions.TryGetValue(symbol, out sessions) ? sessions : new Sessions();
        }

        /// <summary>
        /// Answers a query of field="value" terms joined by AND: a symbol look-up (31 name,
        /// 366 "0", 190 category) or an option chain (366 "1", 190 and 209 the underlier's category
        /// and name, 382 strikes on each side of the money, 381 number of expirations).
        /// </summary>
        public IEnumerable<Symbol> SearchSymbols(string query)
        {
            Dictionary<string, string> terms = query.Split(new string[] { " AND " }, StringSplitOptions.None)
                .Select(term => term.Split(new char[] { '=' }, 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim().Trim('"'));
            int category = int.Parse(terms["190"]);

            if (terms["366"] != "1")
                return m_symbols.Where(s => s.OptionType == 0 && s.Name == terms["31"] && s.Category == category).ToList();

            Symbol underlier = m_symbols.FirstOrDefault(s => s.OptionType == 0 && s.Name == terms["209"] && s.Category == category);
            if (underlier == null)
                return new List<Symbol>();
            List<Symbol> chain = m_symbols.Where(s => s.Underlier == underlier.Name).ToList();
            if (chain.Count == 0)
                return chain;

            List<DateTime> expirations = chain.Select(s => s.ExpirationDate).Distinct().OrderBy(d => d)
                .Take(int.Parse(terms["381"])).ToList();

            // The money is the strike nearest the underlier's last price.
            List<double> strikes = chain.Select(s => s.StrikePrice).Distinct().OrderBy(k => k).ToList();
            double last = m_quotes[underlier.Name].Last;
            int money = strikes.IndexOf(strikes.OrderBy(k => Math.Abs(k - last)).First());
            int around = int.Parse(terms["382"]);
            List<double> near = strikes.Where((k, i) => Math.Abs(i - money) <= around).ToList();

            return chain.Where(s => expirations.Contains(s.ExpirationDate) && near.Contains(s.StrikePrice)).ToList();
        }

        /// <summary>
        /// Each subscriber gets the current quote of each requested symbol that has one.
        /// </summary>
        public IObservable<FullQuote> GetFullQuoteStream(string[] symbols)
        {
            return Observable.Create<FullQuote>(observer =>
            {
                foreach (string symbol in symbols)
                {
                    FullQuote quote;
                    if (m_quotes.TryGetValue(symbol, out quote))
                        observer.OnNext(quote);
                }
                return Disposable.Empty;
            });
        }
    }
}
