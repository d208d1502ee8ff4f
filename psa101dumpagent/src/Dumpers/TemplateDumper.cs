/*
 * Template dumper that uses the psa101 checker. Outside conflict dumps, it moves the APS bundle
 * filter id and the plan item values out of the template's item map and into dedicated template
 * fields.
 */
using System.Collections.Generic;
using psa100dumpagent.Checkers;
using psa100dumpagent.Dumpers;
using psa101dumpagent.Checkers;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa101dumpagent.Dumpers
{
	public class TemplateDumper : psa100dumpagent.Dumpers.TemplateDumper
	{
		public TemplateDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

		protected override psa100dumpagent.Checkers.TemplateChecker createTemplateChecker()
		{
			return new psa101dumpagent.Checkers.TemplateChecker();
		}

		protected override void fillObjectsByReferencesFromTemplate(Template template, Dictionary<string, string> templateItemsData)
		{
			base.fillObjectsByReferencesFromTemplate(template, templateItemsData);

			if(!DumpEnv.Params.ForConflicts)
			{
				if (templateItemsData.ContainsKey(ApsBundleDumper.APS_BUNDLE_FILTER_ID))
				{
					var dumper = new ApsBundleDumper(DumpAgent);
					template.apsBundle = dumper.dumpApsBundle(templateItemsData);
					// Consumed entries are removed from templateItemsData, so they do not stay
					// among the generic template items.
					templateItemsData.Remove(ApsBundleDumper.APS_BUNDLE_FILTER_ID);
				}



				var planItemsDumper = ((psa101dumpagent.Dumpers.DumpersFactory)DumpAgent.DumpersFactory).PlanItemsDumper;

				var names = planItemsDumper.PlanItemNames;
				var templatePlanItems = new List<TemplatePlanItem>();
				// Only names present in the PlanItems table are matched. For example, a map entry
				// whose key equals a plan item name becomes a TemplatePlanItem with the entry's
				// value and is removed from the map.
				foreach (var name in names)
				{
					if (templateItemsData.ContainsKey(name))
					{
						templatePlanItems.Add(new TemplatePlanItem(name, templateItemsData[name]));
						templateItemsData.Remove(name);
					}
				}
                template.templatePlanItem = templatePlanItems;
			}
		}
	}
}
