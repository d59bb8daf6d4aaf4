namespace Zenratec.Hdp.Timeback.Events
{
	internal static class NetworkEvents
	{
		/// <summary>
		/// A NetworkAddressChangedEventHandler; each change gets a fresh address-change handler.
		/// </summary>
		public static void OnIpChanged(object? sender, EventArgs e)
		{
			new NetworkAddressChangeEventHandler().Handle();
		}
	}
}
