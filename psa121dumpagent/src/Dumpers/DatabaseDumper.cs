/*
 * Adds the external id and role columns to database users created by the psa120 dumper.
 */
using psadumpschema;
using psadumpagent;

namespace psa121dumpagent.Dumpers
{
   public class DatabaseDumper : psa120dumpagent.Dumpers.DatabaseDumper
   {
      #region Constructors
      public DatabaseDumper(psa9dumpagent.Psa9DumpAgent dumpAgent) : base(dumpAgent)
      {
      }
      #endregion

      #region Methods
      protected override psadumpschema.DbUser createDbUserFromRS(PSASQLRecordSet rs)
      {
         // Empty or null column values are stored as null rather than as empty strings.
         string externalId = string.IsNullOrEmpty(rs["external_id"]) ? null : rs["external_id"];
         string role       = string.IsNullOrEmpty(rs["role"])        ? null : rs["role"];

         psadumpschema.DbUser dbUser = base.createDbUserFromRS(rs);

         dbUser.externalId = externalId;
         dbUser.role = role;

         return dbUser;
      }
      #endregion
   }
}
