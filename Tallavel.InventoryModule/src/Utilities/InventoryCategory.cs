/*
 * Bit-flag set of inventory categories, one bit each from bit 0 to bit 10, each tagged with a
 * lowercase Description string. Values combine with bitwise OR; for example, Software | Services
 * is 4 | 16 = 20.
 */
using System;
using System.ComponentModel;

namespace Tallavel.InventoryModule.Utilities
{
	[Flags]
	public enum InventoryCategory
	{
		[Description("none")]
		None = 0,

		[Description("system_info")]
		SystemInfo = 1 << 0,

		[Description("system_info_deep")]
		SystemInfoDeep = 1 << 1,

		[Description("software")]
		Software = 1 << 2,

		[Description("hotfixes")]
		Hotfixes = 1 << 3,

		[Description("services")]
		Services = 1 << 4,

		[Description("peripherals")]
		Peripherals = 1 << 5,

		[Description("antivirus")]
		Antivirus = 1 << 6,

		[Description("software_licenses")]
		SoftwareLicenses = 1 << 7,

		[Description("hardware")]
		Hardware = 1 << 8,

		[Description("operating_system")]
		OperatingSystem = 1 << 9,

		[Description("network_users")]
		NetworkUsers = 1 << 10,

		/// <summary>
		/// ~0 is -1 with all 32 bits set, so All also covers bits no category uses.
		/// </summary>
		[Description("all")]
		All = ~0
	}
}
