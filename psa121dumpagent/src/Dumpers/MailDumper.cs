/*
 * Adds an expiry limit to mail autoresponders on top of the limits dumped by the psa111 mail
 * dumper.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa121dumpagent.Dumpers
{
   public class MailDumper : psa111dumpagent.Dumpers.MailDumper
   {
      #region Constructors
      public MailDumper(psa9dumpagent.Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent, domain)
      {
      }
      #endregion

      #region Overrides
      protected override void dumpAutoresponderLimits(PSASQLRecordSet respRs, MailAutoresponder responder)
      {
         base.dumpAutoresponderLimits(respRs, responder);

         // The expiry limit is appended unconditionally after the base limits, whatever the
         // endDate column holds.
         string date = respRs.getItemByName("endDate");
         MailAutoresponderLimit limit = new MailAutoresponderLimit(date);
         limit.name = new MailAutoresponderLimitNameEntity(MailAutoresponderLimitName.aexpiry);
         
         responder.autoresponderLimit.Add(limit);
      }
      #endregion
   }
}
