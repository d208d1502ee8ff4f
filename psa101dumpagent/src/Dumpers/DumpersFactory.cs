/*
 * Factory subclass that swaps in the psa101 template, custom button and subscription dumpers. It
 * also adds a lazily created PlanItemsDumper, which is shared by every caller that reaches it
 * through this factory.
 */
using psa100dumpagent.Dumpers;
using psa9dumpagent;
using psa9dumpagent.Dumpers;


namespace psa101dumpagent.Dumpers
{
	public class DumpersFactory : psa100dumpagent.Dumpers.DumpersFactory
	{
		public DumpersFactory(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{}

		protected override psa9dumpagent.Dumpers.TemplateDumper createTemplateDumper()
		{
			return new psa101dumpagent.Dumpers.TemplateDumper(m_dumpAgent);
		}

		protected override psa9dumpagent.Dumpers.CustomButtonDumper createCustomButtonDumper()
		{
			return new psa101dumpagent.Dumpers.CustomButtonDumper(m_dumpAgent);
		}

		PlanItemsDumper m_planItemsDumper;
		public PlanItemsDumper PlanItemsDumper
		{
			get
			{
				// The dumper is created on first access and then reused, so its cached plan item
				// name list is loaded once per factory.
				if (null == m_planItemsDumper)
				{
					m_planItemsDumper = createPlanItemsDumper();
				}

				return m_planItemsDumper;
			}
		}

		protected virtual PlanItemsDumper createPlanItemsDumper()
		{
			return new PlanItemsDumper(m_dumpAgent);
		}

		protected override psa100dumpagent.Dumpers.SubscriptionDumper createSubscriptionDumper()
		{
			return new psa101dumpagent.Dumpers.SubscriptionDumper(m_dumpAgent);
		}
	}
}
