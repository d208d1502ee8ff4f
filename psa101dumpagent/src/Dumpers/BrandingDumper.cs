/*
 * Exports a vendor's branding theme with the branding_theme API CLI call into a temporary zip. The
 * zip is added to the content owner's backup content, and the temporary file is deleted in the
 * finally block whether or not the call succeeds. Nothing is exported when dumping for conflicts.
 */
using System.Collections.Generic;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using ixvarel;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa101dumpagent.Dumpers
{
	sealed class BrandingDumper : Dumper
	{
		public BrandingDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }

		public void dumpBrandingTheme(INamedDumpObject themeOwner, IContentOwner contentOwner)
		{
			if (DumpEnv.Params.ForConflicts)
			{
				return;
			}

			try
			{
				var parameters = new Dictionary<string, string> { { "--pack", null }, { "-vendor", themeOwner.Name } };

				string zipFilename = CommonEnv.GetTempFileName();
				parameters.Add("-destination", zipFilename);

				try
				{
					DumpEnv.execApiCli("branding_theme", parameters);


					ContentBuilder builder = DumpAgent.CreateContentBuilder();
					builder.AddFileToContent(contentOwner, CidType.BrandingTheme, zipFilename, contentOwner, "branding");
				}
				catch (ApiCliExecutionException e)
				{
					// Exit code 13 is treated as the no-data case and ignored. Any other CLI
					// failure is rethrown to the outer catch, which reports it through onError.
					if (e.ExecutionResult.ExitCode != 13) // NO_DATA_MSG
					{
						throw;
					}
					// else ignore - because we don't have any custom settings
				}
				finally
				{
					FileUtils.DeleteFile(zipFilename);
				}

			}
			catch (System.Exception e)
			{
				DumpEnv.onError("Unable to dump branding theme", e);
			}
		}
	}
}
