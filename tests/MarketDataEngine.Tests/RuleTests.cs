/*
 * These tests check the option engine, the volatility tools, settlement-date rules and graph
 * look-up against hand-worked numbers. Pricing calls pass an options struct by ref to
 * OCClass2010.OptionsComplex_BL, which writes its results back into that struct. The option helper
 * builds each input, and the price helper reads back only the option price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OCIndicators;
using OptionsComplex2010;
using PTAControls;
using Xunit;

namespace MarketDataEngine.Tests
{
    /// <summary>
    /// The rules the engine rests on: pricing, implied volatility, the indicators, settlement and graph look-up.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Every option shares asset price 100 and rate 0.05, so strike and days alone set
        /// moneyness and term; 365 days is one year.
        /// </summary>
        static OptionsComplexStruct option(int type, double strike, double days, double volatility, int request)
        {
            OptionsComplexStruct OCS = new OptionsComplexStruct();
            OCS.AssetPrice = 100;
            OCS.StrikePrice = strike;
            OCS.OptionType = type;
            OCS.DaysToSettlement = days;
            OCS.Rate = 0.05;
            OCS.Volatility = volatility;
            OCS.infoRequested = request;
            return OCS;
        }

        /// <summary>
        /// Sets the request to REQUEST_PNL before pricing, so whatever request code the caller set
        /// is ignored.
        /// </summary>
        static double price(OptionsComplexStruct OCS)
        {
            OCS.infoRequested = Constants.REQUEST_PNL;
            OCClass2010.OptionsComplex_BL(ref OCS);
            return OCS.OptionPrice;
        }

        [Fact]
        public void BlackScholesPricesKnownValuesAndKeepsPutCallParity()
        {
            OptionsComplexStruct call = option(Constants.OC_TYPE_CALL, 100, 365, 0.20, 63);
            OCClass2010.OptionsComplex_BL(ref call);
            // Worked example: S=K=100, T=1, r=0.05, σ=0.2 gives d1=0.35 and d2=0.15, so the price
            // is 100·N(0.35) − 95.123·N(0.15) = 63.68 − 53.23 ≈ 10.45.
            Assert.Equal(10.4506, call.OptionPrice, 1e-3);
            Assert.Equal(0.6368, call.Delta, 1e-3);
            // Gamma is φ(0.35)/(100·0.2) = 0.3752/20. Vega 0.3752 and rho 0.5323 are per one
            // percentage point, and theta is the yearly figure spread over 365 days.
            Assert.Equal(0.01876, call.Gamma, 1e-4);
            Assert.Equal(-6.414 / 365, call.Theta, 1e-4);
            Assert.Equal(0.3752, call.Vega, 1e-3);
            Assert.Equal(0.5323, call.Rho, 1e-3);

            OptionsComplexStruct put = option(Constants.OC_TYPE_PUT, 100, 365, 0.20, 63);
            OCClass2010.OptionsComplex_BL(ref put);
            Assert.Equal(5.5735, put.OptionPrice, 1e-3);
            // Put-call parity: C − P = S − K·e^(−rT) = 100 − 95.123 = 4.877, which matches 10.4506
            // − 5.5735.
            Assert.Equal(100 - 100 * Math.Exp(-0.05), call.OptionPrice - put.OptionPrice, 1e-6);
            Assert.Equal(call.Delta - 1, put.Delta, 1e-6);

            // Settled: the payoff alone, for a call and a put.
            Assert.Equal(0, price(option(Constants.OC_TYPE_CALL, 110, 0, 0.20, 0)), 1e-9);
            // A put struck at 110 with the asset at 100 pays 10 at settlement.
            Assert.Equal(10, price(option(Constants.OC_TYPE_PUT, 110, 0, 0.20, 0)), 1e-9);
        }

        [Fact]
        public void ImpliedVolatilityRoundTripsAndIsMinus999WhereNoVolatilityFits()
        {
            // Volatility starts at 0 and only the price is given. The solve writes 0.20 back, and
            // the price recomputed with it should match the input.
            OptionsComplexStruct call = option(Constants.OC_TYPE_CALL, 100, 365, 0, 127);
            call.OptionPrice = 10.4506;
            OCClass2010.OptionsComplex_BL(ref call);
            Assert.Equal(0.20, call.Volatility, 1e-4);
            Assert.Equal(10.4506, call.OptionPrice, 1e-3);

            OptionsComplexStruct binomial = option(Constants.OC_TYPE_PUT, 100, 90, 0, Constants.REQUEST_VOLATILITY);
            binomial.ModelType = (int)ModelTypes.Binomial;
            binomial.OptionStyle = Constants.OC_OPTIONSTYLE_AMERICAN;
            binomial.Volatility = 0.3;
            binomial.OptionPrice = price(binomial);
            // Clearing volatility ensures that the 0.3 read back comes from the solver, not from
            // the input.
            binomial.Volatility = 0;
            OCClass2010.OptionsComplex_BL(ref binomial);
            Assert.Equal(0.3, binomial.Volatility, 1e-4);

            // Below its intrinsic value no volatility gives the price.
            OptionsComplexStruct cheap = option(Constants.OC_TYPE_CALL, 80, 30, 0.25, 127);
            // With strike 80 the intrinsic value is 20, so 15 has no solution. The price field is
            // then overwritten with a value above 20.
            cheap.OptionPrice = 15;
            OCClass2010.OptionsComplex_BL(ref cheap);
            Assert.Equal(-999, cheap.Volatility);
            Assert.True(cheap.OptionPrice > 20);
        }

        [Fact]
        public void BinomialTreeMatchesBlackScholesAndValuesEarlyExercise()
        {
            OptionsComplexStruct european = option(Constants.OC_TYPE_PUT, 110, 180, 0.25, 0);
            double blackScholes = price(european);
            european.ModelType = (int)ModelTypes.Binomial;
            // The binomial tree should land within 0.02 of the closed form for the same European
            // put.
            Assert.Equal(blackScholes, price(european), 0.02);

            OptionsComplexStruct american = european;
            american.OptionStyle = Constants.OC_OPTIONSTYLE_AMERICAN;
            // Early exercise makes the American put worth more, and never less than its intrinsic
            // value of 110 − 100 = 10.
            Assert.True(price(american) > price(european) + 0.1);
            Assert.True(price(american) >= 10);

            // Without dividends an American call is worth no more than the European one.
            american.OptionType = european.OptionType = Constants.OC_TYPE_CALL;
            Assert.Equal(price(european), price(american), 1e-9);

            american.infoRequested = 63;
            OCClass2010.OptionsComplex_BL(ref american);
            // An out-of-the-money call struck at 110 should have delta between 0.2 and 0.5,
            // positive gamma and vega, and negative theta.
            Assert.True(american.Delta > 0.2 && american.Delta < 0.5 && american.Gamma > 0 && american.Vega > 0 && american.Theta < 0);
        }

        [Fact]
        public void HistoricalVolatilityIsTheAnnualisedSampleDeviationOfLogReturnsUpToIndex()
        {
            double a = 0.01;
            // The final close of 500 lies past index 4, so it must not affect the result.
            List<double> closes = new List<double> { 100, 100 * Math.Exp(a), 100, 100 * Math.Exp(a), 100, 500 };
            // Returns +a, -a, +a, -a: mean 0, sample variance 4a^2/3.
            Assert.Equal(a * Math.Sqrt(4.0 / 3 * 252), OCTools.HistoricalVolatility(closes, 4, 252), 1e-9);
            // Up to index 2 the returns are +a and −a, giving a sample variance of 2a², annualised
            // over 252 periods.
            Assert.Equal(a * Math.Sqrt(2.0 * 252), OCTools.HistoricalVolatility(closes, 2, 252), 1e-9);
        }

        [Fact]
        public void VolatilityIndexOfAFlatVolatilityChainIsThatVolatility()
        {
            // Builds 41 strikes from 50 to 150 in steps of 2.5, quoted a cent either side of
            // prices at 25% volatility.
            Func<double, OptionsChainStruct[]> chain = days => Enumerable.Range(0, 41).Select(i =>
            {
                double strike = 50 + 2.5 * i;
                double put = price(option(Constants.OC_TYPE_PUT, strike, days, 0.25, 0));
                double call = price(option(Constants.OC_TYPE_CALL, strike, days, 0.25, 0));
                OptionsChainStruct s = new OptionsChainStruct();
                s.SetStrike(strike);
                s.SetPutBid(Math.Round(put - 0.01, 2));
                s.SetPutAsk(Math.Round(put + 0.01, 2));
                s.SetCallBid(Math.Round(call - 0.01, 2));
                s.SetCallAsk(Math.Round(call + 0.01, 2));
                return s;
            }).ToArray();

            // Two expiries, 20 and 50 days, bracket the index term. The result is a fraction, not
            // a percentage.
            double vix = OCTools.VolatilityIndex(chain(20), 20 / 365.0, chain(50), 50 / 365.0, 0.05);
            Assert.InRange(vix, 0.245, 0.255);
        }

        [Fact]
        public void SettlementIsTheDayBeforeAMonthlyExpiryAndADayEarlierWhenAmSettled()
        {
            DateTime expiry = new DateTime(2027, 3, 19), close = new DateTime(2026, 1, 1, 16, 0, 0);
            // The close argument's date is far from expiry; only its time of day reaches the
            // result.
            Assert.Equal(new DateTime(2027, 3, 18, 16, 0, 0),
                MarketDataWrapper.GetSettlementDateTime(expiry, close, ExpiryType.Monthly, AmPmSettled.PM));
            Assert.Equal(new DateTime(2027, 3, 19, 16, 0, 0),
                MarketDataWrapper.GetSettlementDateTime(expiry, close, ExpiryType.Weekly, AmPmSettled.PM));
            Assert.Equal(new DateTime(2027, 3, 18, 16, 0, 0),
                MarketDataWrapper.GetSettlementDateTime(expiry, close, ExpiryType.Weekly, AmPmSettled.AM));
        }

        [Fact]
        public void FindYReadsTheNearestPointOfTheRequestedSet()
        {
            // Two sets of three points are stored end to end, so set 1 occupies indices 3 to 5.
            GraphData data = new GraphData(2, 3);
            data.Reset();
            float[] x = { 1, 2, 3, 1, 2, 3 }, y = { 10, 20, 30, 40, 50, 60 };
            x.CopyTo(data.XData, 0);
            y.CopyTo(data.YData, 0);

            // In set 1 the x nearest to 2.2 is 2, which reads y = 50.
            Assert.Equal(50, data.FindY(2.2f, 1));
            // An x outside the range falls to the nearer end of the set: 10 at the low end, 30 at
            // the high.
            Assert.Equal(10, data.FindY(-5, 0));
            Assert.Equal(30, data.FindY(9, 0));
        }
    }
}
