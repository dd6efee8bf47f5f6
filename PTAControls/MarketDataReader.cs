using System;

namespace PTAControls
{
    /// <summary>
    /// Tells the client's readers of the data set that a calculation pass has finished.
    /// </summary>
    public static class MarketDataReader
    {
        /// <summary>
        /// Raised on the market data thread at the end of each pass.
        /// </summary>
        public static event EventHandler Ticked;

        public static void Tick()
        {
            EventHandler handler = Ticked;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }
    }
}
