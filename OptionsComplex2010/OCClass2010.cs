using System;

namespace OptionsComplex2010
{
    /// <summary>
    /// Option pricing without dividends: Black-Scholes-Merton, or a Cox-Ross-Rubinstein tree for
    /// ModelTypes.Binomial, which exercises early when the option is American.
    /// </summary>
    public static class OCClass2010
    {
        private const int TreeSteps = 200;
        private const double NoVolatility = -999;
        private const double MinVolatility = 0.0001;
        private const double MaxVolatility = 5;
        /// <summary>Half of the one-point bump used for vega and rho.</summary>
        private const double Bump = 0.005;

        /// <summary>
        /// Fills what OCS.infoRequested asks for. Implied volatility, when asked for, is solved
        /// first from OCS.OptionPrice into OCS.Volatility, and the other results use it; where no
        /// volatility gives that price, Volatility is -999 and they use the volatility given.
        /// </summary>
        public static void OptionsComplex_BL(ref OptionsComplexStruct OCS)
        {
            double time = OCS.DaysToSettlement / 365;
            double volatility = OCS.Volatility;
            double delta, gamma, theta;

            if ((OCS.infoRequested & Constants.REQUEST_VOLATILITY) != 0)
            {
                OCS.Volatility = impliedVolatility(OCS, time);
                if (OCS.Volatility != NoVolatility)
                    volatility = OCS.Volatility;
            }

            double price = value(OCS, time, volatility, OCS.Rate, out delta, out gamma, out theta);

            if ((OCS.infoRequested & Constants.REQUEST_PNL) != 0)
                OCS.OptionPrice = price;
            if ((OCS.infoRequested & Constants.REQUEST_DELTA) != 0)
                OCS.Delta = delta;
            if ((OCS.infoRequested & Constants.REQUEST_GAMMA) != 0)
                OCS.Gamma = gamma;
            if ((OCS.infoRequested & Constants.REQUEST_THETA) != 0)
                OCS.Theta = theta;
            if ((OCS.infoRequested & Constants.REQUEST_VEGA) != 0)
                OCS.Vega = value(OCS, time, volatility + Bump, OCS.Rate, out delta, out gamma, out theta)
                         - value(OCS, time, volatility - Bump, OCS.Rate, out delta, out gamma, out theta);
            if ((OCS.infoRequested & Constants.REQUEST_RHO) != 0)
                OCS.Rho = value(OCS, time, volatility, OCS.Rate + Bump, out delta, out gamma, out theta)
                        - value(OCS, time, volatility, OCS.Rate - Bump, out delta, out gamma, out theta);
        }

        public static double GetIntrinsicValue(double assetPrice, int optionType, double strike)
        {
            return Math.Max(0, sign(optionType) * (assetPrice - strike));
        }

        private static int sign(int optionType)
        {
            return (optionType == Constants.OC_TYPE_CALL) ? 1 : -1;
        }

        /// <summary>
        /// Bisection between MinVolatility and MaxVolatility; the price rises with volatility.
        /// </summary>
        private static double impliedVolatility(OptionsComplexStruct OCS, double time)
        {
            double delta, gamma, theta;
            double low = MinVolatility, high = MaxVolatility;

            if (OCS.OptionPrice < value(OCS, time, low, OCS.Rate, out delta, out gamma, out theta) ||
                OCS.OptionPrice > value(OCS, time, high, OCS.Rate, out delta, out gamma, out theta))
                return NoVolatility;

            while (high - low > 1e-8)
            {
                double middle = (low + high) / 2;
                if (value(OCS, time, middle, OCS.Rate, out delta, out gamma, out theta) < OCS.OptionPrice)
                    low = middle;
                else
                    high = middle;
            }
            return (low + high) / 2;
        }

        private static double value(OptionsComplexStruct OCS, double time, double volatility, double rate,
            out double delta, out double gamma, out double theta)
        {
            double S = OCS.AssetPrice, K = OCS.StrikePrice;
            int w = sign(OCS.OptionType);
            bool american = OCS.OptionStyle == Constants.OC_OPTIONSTYLE_AMERICAN;

            if (time <= 0 || volatility <= 0 || S <= 0)
            {
                // No uncertainty left: the option is worth its discounted payoff, or its exercise
                // value where it may be exercised now.
                double forward = w * (S - K * Math.Exp(-rate * time));
                double price = Math.Max(0, forward);
                if (american && OCS.ModelType == Constants.OC_MODEL_BINOMIAL)
                    price = Math.Max(price, w * (S - K));
                delta = (forward > 0) ? w : 0;
                gamma = theta = 0;
                return price;
            }

            if (OCS.ModelType == Constants.OC_MODEL_BINOMIAL)
                return tree(S, K, time, volatility, rate, w, american, out delta, out gamma, out theta);

            double sd = volatility * Math.Sqrt(time);
            double d1 = (Math.Log(S / K) + (rate + volatility * volatility / 2) * time) / sd;
            double d2 = d1 - sd;
            double discountedStrike = K * Math.Exp(-rate * time);

            delta = w * cdf(w * d1);
            gamma = pdf(d1) / (S * sd);
            theta = (-S * pdf(d1) * volatility / (2 * Math.Sqrt(time)) - w * rate * discountedStrike * cdf(w * d2)) / 365;
            return w * (S * cdf(w * d1) - discountedStrike * cdf(w * d2));
        }

        /// <summary>
        /// Cox-Ross-Rubinstein tree; delta, gamma and theta come from the nodes of its first two steps.
        /// </summary>
        private static double tree(double S, double K, double time, double volatility, double rate, int w,
            bool american, out double delta, out double gamma, out double theta)
        {
            int n = TreeSteps;
            double dt = time / n;
            double u = Math.Exp(volatility * Math.Sqrt(dt));
            double p = (Math.Exp(rate * dt) - 1 / u) / (u - 1 / u);
            double discount = Math.Exp(-rate * dt);

            // The asset price at step i after j up moves is S * u^(2j - i), that is S * powers[2j - i + n].
            double[] powers = new double[2 * n + 1];
            for (int k = 0; k <= 2 * n; k++)
                powers[k] = Math.Pow(u, k - n);

            double[] values = new double[n + 1];
            for (int j = 0; j <= n; j++)
                values[j] = Math.Max(0, w * (S * powers[2 * j] - K));

            double[] step1 = new double[2], step2 = new double[3];
            for (int i = n - 1; i >= 0; i--)
            {
                for (int j = 0; j <= i; j++)
                {
                    values[j] = discount * (p * values[j + 1] + (1 - p) * values[j]);
                    if (american)
                        values[j] = Math.Max(values[j], w * (S * powers[2 * j - i + n] - K));
                }
                if (i == 2)
                    Array.Copy(values, step2, 3);
                else if (i == 1)
                    Array.Copy(values, step1, 2);
            }

            double up = S * u, down = S / u, upUp = S * u * u, downDown = S / (u * u);
            delta = (step1[1] - step1[0]) / (up - down);
            gamma = ((step2[2] - step2[1]) / (upUp - S) - (step2[1] - step2[0]) / (S - downDown)) / ((upUp - downDown) / 2);
            theta = (step2[1] - values[0]) / (2 * dt) / 365;
            return values[0];
        }

        private static double pdf(double x)
        {
            return Math.Exp(-x * x / 2) / Math.Sqrt(2 * Math.PI);
        }

        /// <summary>
        /// Standard normal distribution (Zelen and Severo, error under 7.5e-8).
        /// </summary>
        private static double cdf(double x)
        {
            double t = 1 / (1 + 0.2316419 * Math.Abs(x));
            double tail = pdf(x) * t * (0.319381530 + t * (-0.356563782 + t * (1.781477937 + t * (-1.821255978 + t * 1.330274429))));
            return (x >= 0) ? 1 - tail : tail;
        }
    }
}
