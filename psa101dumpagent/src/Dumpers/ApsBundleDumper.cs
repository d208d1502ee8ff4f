/*
 * Builds an ApsBundle for an object from the aps_bundle_filter_id entry of its parameter map.
 * dumpApsBundle checks that the key is present, then dumpApsBundleFilter reads the filter type
 * from smb_apsBundleFilters and its name/value items from smb_apsBundleFilterItems.
 */
using System;
using System.Collections.Generic;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpagent;
using psadumpschema;

namespace psa101dumpagent.Dumpers
{
	sealed class ApsBundleDumper : Dumper
	{
		public const string APS_BUNDLE_FILTER_ID = "aps_bundle_filter_id";

		public ApsBundleDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

		public ApsBundle dumpApsBundle(IDictionary<string, string> objectParams)
		{
			// Without the key there is nothing to dump, so the caller gets null instead of an
			// empty bundle.
			if (!objectParams.ContainsKey(APS_BUNDLE_FILTER_ID))
			{
				return null;
			}

			var apsBundle = new ApsBundle();
			apsBundle.filter = dumpApsBundleFilter(objectParams[APS_BUNDLE_FILTER_ID]);

			return apsBundle;
		}

		ApsBundleFilter dumpApsBundleFilter(string filterId)
		{
			try
			{
				ApsBundleFilter filter = null;

				using (var rs = Db.query("SELECT `type` FROM `smb_apsBundleFilters` WHERE `id` = ?", filterId))
				{
					// An unknown filter id returns null and skips the item query.
					if (!rs.next())
					{
						return null;
					}

					filter = new ApsBundleFilter();
					filter.type = new ApsBundleFilter.FilterTypeEnry(rs.getEnum<ApsBundleFilter.FilterType>("type"));
				}

				var items = new List<ApsBundleFilterItem>();

				using (var rs = Db.query("SELECT `propertyName`, `propertyValue` FROM `smb_apsBundleFilterItems` WHERE `filterId` = ?", filterId))
				{
					while (rs.next())
					{
						items.Add(new ApsBundleFilterItem(rs["propertyName"], rs["propertyValue"]));
					}
				}

				filter.items = items;
				return filter;
			}
			catch (Exception e)
			{
				// Any query or enum-parse failure becomes a warning and a null filter, so the rest
				// of the dump continues.
				DumpEnv.addWarning("Unable to dump Marketplace Catalog Filters", e.Message);
				return null;
			}

		}
	}
}
