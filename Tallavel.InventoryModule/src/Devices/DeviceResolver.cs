/*
 * Abstract base that gives derived resolvers one static logger named after DeviceResolver.
 */
using NLog;

namespace Tallavel.InventoryModule.Devices
{
	public abstract class DeviceResolver
	{
		protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		protected DeviceResolver() { }
	}
}
