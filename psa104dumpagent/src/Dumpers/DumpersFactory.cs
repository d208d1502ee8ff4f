/*
 * Replaces the template dumper with this namespace's TemplateDumper; every other dumper comes from
 * the base factory.
 */
namespace psa104dumpagent.Dumpers
{
	public class DumpersFactory : psa103dumpagent.Dumpers.DumpersFactory
	{
		public DumpersFactory(psa9dumpagent.Psa9DumpAgent dumpAgent) : base(dumpAgent) {}

		protected override psa9dumpagent.Dumpers.TemplateDumper createTemplateDumper()
		{
			return new TemplateDumper(m_dumpAgent);
		}
	}
}
