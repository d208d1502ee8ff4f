/*
 * Extends the inherited custom button record processing: a non-empty plan_item_name column links
 * the button to a TemplatePlanItem with that name and an empty value.
 */
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa101dumpagent.Dumpers
{
	public class CustomButtonDumper : psa9dumpagent.Dumpers.CustomButtonDumper
	{
		public CustomButtonDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

		protected override Custombutton processCustomButton(object Owner, PSASQLRecordSet rs)
		{
			Custombutton customButton = base.processCustomButton(Owner, rs);

			string planItemName = rs.getItemByName("plan_item_name");
			if(!string.IsNullOrEmpty(planItemName))
			{
				customButton.templatePlanItem = new TemplatePlanItem(planItemName, "");
			}

			return customButton;
		}
	}
}
