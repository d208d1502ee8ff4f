/*
 * Reads service plan items from the PlanItems table. PlanItemNames lazily loads and caches only
 * the names, which the template and domain dumpers use to pick plan item values out of key/value
 * maps. getPlanItems builds full PlanItem objects with their applicability and properties, and for
 * custom buttons it adds an icon file to the backup content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpschema;
using psadumpschema.Types;

namespace psa101dumpagent
{
	public class PlanItemsDumper : Dumper
	{
		public const string PLAN_ITEM_CUSTOM_PROPERTY_ICON = "file";

		public List<string> m_planItemNames;

		public PlanItemsDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) {	}

		public List<String> PlanItemNames
		{
			get
			{
				// After the first query the list is cached, so later changes to PlanItems are not
				// seen by this instance.
				if (null == m_planItemNames)
				{
					m_planItemNames = getPlanItemNames();
				}

				return m_planItemNames;
			}
		}

		private List<string> getPlanItemNames()
		{
			var names = new List<string>();

			using (var rs = Db.query("SELECT `name` from PlanItems"))
			{
				while (rs.next())
				{
					names.Add(rs["name"]);
				}
			}

			return names;
		}

		public List<PlanItem> getPlanItems(object owner)
		{
			var planItems = new List<PlanItem>();

			using (var rs = Db.query("SELECT * from PlanItems"))
			{
				while (rs.next())
				{
					int planItemId = rs.getInt32("id");
					// Each row is handled in its own try block, so one failing row, such as one
					// with an unparsable classname, only adds a warning and is left out of the
					// list.
					try
					{
						var planType = new PlanItemTypeEntity(rs.getEnum<PlanItemType>("classname"));

						//creating PlanItem
						var planItem = new PlanItem();
						planItem.name = rs["name"];
						planItem.type = planType;
						planItem.guid = rs["uuid"];
						planItem.visible = new CBoolean(rs["isVisible"] == "1");

						//apply plan item
						var item = new Applicable();
						// Each applicability column equal to "1" becomes an empty DumpObject
						// marker; any other value leaves that target null.
						if (rs["applicableToSubscription"] == "1")
						{
							item.subscription = new DumpObject();
						}
						if (rs["applicableToEmail"] == "1")
						{
							item.email = new DumpObject();
						}
						if (rs["applicableToSite"] == "1")
						{
							item.site = new DumpObject();
						}
						planItem.applicable = item;

						//item properties
						planItem.properties = new PlanItemProperties();
						planItem.properties.planItemProperty = new List<PlanItemProperty>();
						string iconName = null;

						using (var rsProperty = Db.query("SELECT name, value FROM PlanItemProperties WHERE plan_item_id = ?", planItemId))
						{
							while (rsProperty.next())
							{
								var propertyName = rsProperty["name"];
								var propertyValue = rsProperty["value"];
								// The icon property is still added to the property list; its value
								// is also kept for the icon lookup below.
								if (propertyName == PLAN_ITEM_CUSTOM_PROPERTY_ICON)
								{
									iconName = propertyValue;
								}
								planItem.properties.planItemProperty.Add(new PlanItemProperty(propertyName, propertyValue));
							}
						}

						//custom button icon
						if (planItem.type.Value == PlanItemType.CUSTOM_BUTTON && !string.IsNullOrEmpty(iconName))
						{
							var iconFile = DumpEnv.getCustomButtonFile(iconName);
							// A missing icon file is skipped silently, and the plan item is still
							// dumped.
							if (File.Exists(iconFile))
							{
								var builder = DumpAgent.CreateContentBuilder();
								// The content name includes the row id; for example, id 7 gives
								// icon_planitem_7.
								builder.AddFileToContent(planItem, CidType.CustomButtonIcon, iconFile, owner, string.Format("icon_planitem_{0}", planItemId));
							}
						}

						planItems.Add(planItem);
					}
					catch (Exception e)
					{
						DumpEnv.addWarning(string.Format("Unable to backup PlanItem id '{0}'", planItemId), e.Message);
					}
				}
			}

			return planItems;
		}
	}
}
