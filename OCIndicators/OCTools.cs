using System;
using System.Collections.Generic;
using OptionsComplex2010;

namespace OCIndicators
{
    public static class OCTools
    {
        /// <summary>
        /// Annualised sample standard deviation of the log returns of closes[0..index], as a fraction.
        /// </summary>
        public static double HistoricalVolatility(List<double> closes, int index, int periodsPerYear)
        {
            int count = index;      // returns from closes[1..index]
            if (count < 2)
                return 0;

            double sum = 0, sumOfSquares = 0;
            for (int i = 1; i <= index; i++)
            {
                double r = Math.Log(closes[i] / closes[i - 1]);
                sum += r;
                sumOfSquares += r * r;
            }
            double variance = (sumOfSquares - sum * sum / count) / (count - 1);
            return Math.Sqrt(Math.Max(0, variance) * periodsPerYear);
        }

        /// <summary>
        /// The option's price less its intrinsic value.
        /// </summary>
        public static double ExtrinsicValue(double assetPrice, int optionType, double strike, double optionPrice)
        {
            return optionPrice - OCClass2010.GetIntrinsicValue(assetPrice, optionType, strike);
        }

        /// <summary>
        /// Volatility index by the CBOE VIX method from the near and next expirations (T1 and T2 in
        /// years, each chain in ascending strike order), interpolated to 30 days; a fraction.
        /// </summary>
        public static double VolatilityIndex(OptionsChainStruct[] near, double T1, OptionsChainStruct[] next, double T2, double rate)
        {
            if (near.Length == 0 || next.Length == 0)
                return 0;

            double T30 = 30.0 / 365;
            double variance1 = T1 * termVariance(near, T1, rate);
            double variance2 = T2 * termVariance(next, T2, rate);
            double variance30 = (variance1 * (T2 - T30) + variance2 * (T30 - T1)) / (T2 - T1) / T30;
            return Math.Sqrt(Math.Max(0, variance30));
        }

        /// <summary>
        /// The variance of one expiration: (2/T) sum(dK/K^2 e^RT Q(K)) - (1/T)(F/K0 - 1)^2.
        /// </summary>
        private static double termVariance(OptionsChainStruct[] chain, double T, double rate)
        {
            double growth = Math.Exp(rate * T);

            // The forward comes from the strike where the call and put mids are closest.
            int atm = 0;
            for (int i = 1; i < chain.Length; i++)
                if (Math.Abs(callMid(chain[i]) - putMid(chain[i])) < Math.Abs(callMid(chain[atm]) - putMid(chain[atm])))
                    atm = i;
            double forward = chain[atm].Strike + growth * (callMid(chain[atm]) - putMid(chain[atm]));

            // K0 is the first strike at or below the forward.
            int k0 = 0;
            for (int i = 0; i < chain.Length; i++)
                if (chain[i].Strike <= forward)
                    k0 = i;

            // Out-of-the-money puts below K0 and calls above it, each side stopping after two
            // zero bids in a row; at K0 the mean of the put and call mids.
            List<double> strikes = new List<double>();
            List<double> prices = new List<double>();
            int zeros = 0;
            for (int i = k0 - 1; i >= 0 && zeros < 2; i--)
            {
                zeros = (chain[i].PutBid > 0) ? 0 : zeros + 1;
                if (chain[i].PutBid > 0)
                {
                    strikes.Insert(0, chain[i].Strike);
                    prices.Insert(0, putMid(chain[i]));
                }
            }
            strikes.Add(chain[k0].Strike);
            prices.Add((putMid(chain[k0]) + callMid(chain[k0])) / 2);
            zeros = 0;
            for (int i = k0 + 1; i < chain.Length && zeros < 2; i++)
            {
                zeros = (chain[i].CallBid > 0) ? 0 : zeros + 1;
                if (chain[i].CallBid > 0)
                {
                    strikes.Add(chain[i].Strike);
                    prices.Add(callMid(chain[i]));
                }
            }

            double sum = 0;
            for (int i = 0; i < strikes.Count; i++)
            {
                double dK;
                if (strikes.Count == 1)
                    dK = 0;
                else if (i == 0)
                    dK = strikes[1] - strikes[0];
                else if (i == strikes.Count - 1)
                    dK = strikes[i] - strikes[i - 1];
                else
                    dK = (strikes[i + 1] - strikes[i - 1]) / 2;
                sum += dK / (strikes[i] * strikes[i]) * growth * prices[i];
            }

            double k0Gap = forward / chain[k0].Strike - 1;
            return 2 / T * sum - k0Gap * k0Gap / T;
        }

        private static double callMid(OptionsChainStruct o)
        {
            return (o.CallBid + o.CallAsk) / 2;
        }

        private static double putMid(OptionsChainStruct o)
        {
            return (o.PutBid + o.PutAsk) / 2;
        }
    }
}
