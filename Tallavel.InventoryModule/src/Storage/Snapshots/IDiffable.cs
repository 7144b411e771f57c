/*
 * Contract returning a string-keyed dictionary diff against another IDiffable.
 */
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Snapshots
{
	public interface IDiffable
	{
		IDictionary<string, object> GetDiff(IDiffable obj);
	}
}
