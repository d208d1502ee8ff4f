/*
 * Builds backup file and directory names by joining non-empty parts with underscores and ending
 * with the start date, optionally including an incremental creation date. It also keeps, per owner
 * object, the content index files registered during the dump, and deletes those files when the
 * instance is finalized.
 */
using System;
using System.IO;
using System.Collections.Generic;
using psadumpschema;
using System.Text;

namespace psa121dumpagent
{
   public class FileNameStructureCreator : psa100dump.FileNameStructureCreator
   {
      /// <summary>
      /// Maps an owner object to IndexData whose pathName maps an index file path to its name.
      /// </summary>
      protected Dictionary<object, FileNameStructureCreator.IndexData> m_indexes = 
         new Dictionary<object, FileNameStructureCreator.IndexData>();
      /// <summary>
      /// When null or empty, the incremental date is left out of every generated name.
      /// </summary>
      private string m_incrementalCreationDate;

      #region Constructors
      public FileNameStructureCreator(string profileName, string profileId, string incrementalCreationDate) 
         : base(profileName, profileId)
      {
         m_incrementalCreationDate = incrementalCreationDate;
      }

      /// <summary>
      /// Runs only when the garbage collector finalizes the instance, so when the index files are
      /// deleted is not deterministic.
      /// </summary>
      ~FileNameStructureCreator()
      {
         removeTmpIndexFiles();
      }
      #endregion

      #region Methods
      /// <summary>
      /// Each non-empty part is followed by an underscore; for profile "daily", object id "42",
      /// file "info" and incremental date "D" the result is "daily_42_info_D_" plus StartDate plus
      /// ".zip".
      /// </summary>
      protected override string getExportFileName(string normalizedProfileName, string normalizedObjectId, string fileName)
      {
         StringBuilder builder = new StringBuilder();

         if (!string.IsNullOrEmpty(normalizedProfileName))
         {
            builder.Append(normalizedProfileName);
            builder.Append("_");
         }

         if (!string.IsNullOrEmpty(normalizedObjectId))
         {
            builder.Append(normalizedObjectId);
            builder.Append("_");
         }

         if (!string.IsNullOrEmpty(fileName))
         {
            builder.Append(fileName);
            builder.Append("_");
         }
            if (!string.IsNullOrEmpty(m_incrementalCreationDate))
            {
                builder.Append(m_incrementalCreationDate);
                builder.Append("_");
            }
      
         builder.Append(StartDate);
         builder.Append(".zip");

         return builder.ToString();
      }

      /// <summary>
      /// Unlike the export name, the object id is not part of this name; the result is placed under
      /// normalizedPath when one is given.
      /// </summary>
      protected override string getNormalizedFileName(string normalizedPath, string normalizedProfileName, string normalizedObjectId, string fileName, string ext)
      {
         string fullPath = string.Empty;

         if (normalizedPath != null)
            fullPath = Path.Combine(fullPath, normalizedPath);

         StringBuilder builder = new StringBuilder();

         if (!string.IsNullOrEmpty(normalizedProfileName))
         {
            builder.Append(normalizedProfileName);
            builder.Append("_");
         }

         if (!string.IsNullOrEmpty(fileName))
         {
            builder.Append(fileName);
            builder.Append("_");
         }
         if (!string.IsNullOrEmpty(m_incrementalCreationDate))
         {
            builder.Append(m_incrementalCreationDate);
            builder.Append("_");
         }
         builder.Append(StartDate);

         //If extension is not provided, consider normalizedFileName as directory
         if (!string.IsNullOrEmpty(ext))
            builder.Append(ext);

         return Path.Combine(fullPath, builder.ToString());
      }

      /// <summary>
      /// A second registration for the same owner adds or overwrites one path entry; the first
      /// creates the owner's IndexData.
      /// </summary>
      public override void RegistryContentIndex(object owner, string indexFilePath, string name)
      {
         if (m_indexes.ContainsKey(owner))
         {
            m_indexes[owner].pathName[indexFilePath] = name;
            return;
         }

         IndexData data = new IndexData();
         data.pathName = new Dictionary<string, string>();
         data.pathName[indexFilePath] = name;

         m_indexes[owner] = data;
      }

      public override IndexData GetObjectIndexData(object owner)
      {
         // Owners that never registered an index file get null.
         if (!m_indexes.ContainsKey(owner))
            return null;
         return m_indexes[owner];
      }

      private void removeTmpIndexFiles()
      {
         if (m_indexes == null || m_indexes.Count < 1)
            return;

         foreach (KeyValuePair<object, IndexData> keyValue in m_indexes)
         {
            foreach (KeyValuePair<string, string> filePair in keyValue.Value.pathName)
            {
               // Each delete is attempted independently and any exception is ignored, so one
               // failure does not stop the remaining files.
               try
               {
                  File.Delete(filePair.Key);
               }
               catch{}
            }
         }
      }
      #endregion
   }
}
