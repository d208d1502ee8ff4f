/*
 * Creates the local dump agent and file-name creator and adds registered content index files to
 * the repository.
 */
using System;
using psadumpagent;
using psadumpschema;
using System.Collections.Generic;

namespace psa121dumpagent
{
   public class PsaDumpEnv: psa120dumpagent.PsaDumpEnv
   {
      #region Constructors
      public PsaDumpEnv(DumpParams _params)
         : base(_params)
      {
      }
      #endregion

      #region Overrides
      protected override psadumpagent.PsaDumpagent getPsaDumpagent(psadumpschema.FileNameStructureCreator fsCreator)
      {
         return new PsaDumpAgent(this, fsCreator);
      }

      protected override psadumpschema.FileNameStructureCreator getFileStructureCreator()
      {
         // Passes the incremental creation date from the parameters, which the creator inserts
         // into generated names.
         return new FileNameStructureCreator(Params.m_backupProfileName, Params.m_backupProfileId, Params.m_incrementalCreationDate);
      }

      public override void CreateDumpIndex(string infoDir, string infoFile, psadumpschema.FileNameStructureCreator.IndexData indexData)
      {
         // Null or empty index data adds nothing; otherwise each entry goes to the repository as
         // name first, then file path.
         if (indexData == null || indexData.pathName.Count < 1)
            return;

         foreach (KeyValuePair<string, string> keyvalue in indexData.pathName)
         {
            Repository.AddContentIndexFileToRepository(keyvalue.Value, keyvalue.Key, infoDir, infoFile);
         }
      }
      #endregion
   }
}
