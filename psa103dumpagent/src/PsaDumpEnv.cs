/*
 * Environment that creates the 10.3 dump agent in place of the 10.2 one.
 */
using psadumpagent;

namespace psa103dumpagent
{
	public class PsaDumpEnv : psa102dump.PsaDumpEnv
	{
		public PsaDumpEnv(DumpParams _params)
			: base(_params)
		{
		}

		protected override PsaDumpagent getPsaDumpagent(psadumpschema.FileNameStructureCreator fsCreator)
		{
			return new Psa103DumpAgent(this, fsCreator);
		}
	}
}
