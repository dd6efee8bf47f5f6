using System.Collections.Generic;
using System.Data;

namespace PTAControls
{
    /// <summary>
    /// A position of one or more legs. Bid and Ask are the spread's natural prices, set by
    /// MarketDataSpreadCalculator.Tick while the spread is added there; null while a leg has no quote
    /// or its row is no longer in its table.
    /// </summary>
    public class Spread
    {
        private List<Leg> m_legs = new List<Leg>();

        public List<Leg> Legs { get { return m_legs; } }

        public double? Bid { get; set; }

        public double? Ask { get; set; }

        public class Leg
        {
            public Leg(InstrumentType instrument, DataRow row, int ratio)
            {
                Instrument = instrument;
                DataRow = row;
                Ratio = ratio;
            }

            public InstrumentType Instrument { get; private set; }

            /// <summary>
            /// The leg's PositionsDataSet.OptionsRow, or its UnderliersRow for a stock leg.
            /// </summary>
            public DataRow DataRow { get; private set; }

            /// <summary>
            /// Signed position size: positive long, negative short.
            /// </summary>
            public int Ratio { get; private set; }
        }
    }
}
