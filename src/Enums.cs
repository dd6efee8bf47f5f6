using System.Reactive;

namespace MarketDataEngine
{
    /// <summary>
    /// Useful for communicating things over to the charting client.
    /// </summary>
    public enum BarsUnit
    {
		/// <summary>
		/// Intraday in minute increments.
		/// </summary>
		MINUTE = 0,
		
		/// <summary>
		/// Daily chart.
		/// </summary>
        DAILY = 1,
    }

	/// <summary>
	/// Handles connection status notifications.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="status"></param>
	public delegate void ConnectionStatusEventHandler(object sender, TradeStation.MarketData.Interop.CAL.ConnectionStatus status);
}
