/*
 * Adds the external_id column to DNS zones and records created by the psa9 DNS dumper, returning
 * the base result unchanged when it is null or the column is empty.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;

namespace psa121dumpagent.Dumpers
{
   public class DnsDumper : psa9dumpagent.Dumpers.DnsDumper
   {
      #region Constructors
      public DnsDumper(psa9dumpagent.Psa9DumpAgent dumpAgent) : base(dumpAgent)
      {
      }
      #endregion

      #region Methods
      protected override DnsZone createDnsZoneFromRs(StatusCreator createStatus, PSASQLRecordSet dnsZoneRs)
      {
         DnsZone dnsZone = base.createDnsZoneFromRs(createStatus, dnsZoneRs);
         if (dnsZone == null)
            return dnsZone;

         if (!string.IsNullOrEmpty(dnsZoneRs["external_id"]))
            dnsZone.externalId = dnsZoneRs["external_id"];

         return dnsZone;
      }

      protected override DnsRec dumpDnsRecord(PSASQLRecordSet dnsRecRs, List<string> dnsAclList, bool includeAXFR)
      {
         DnsRec dnsRec = base.dumpDnsRecord(dnsRecRs, dnsAclList, includeAXFR);
         if (dnsRec == null)
            return dnsRec;

         // Record rowsets built from a DNS template have no external_id column; reading it throws,
         // which is logged at debug level and the record is returned without an external id.
         try
         {
            if (!string.IsNullOrEmpty(dnsRecRs["external_id"]))
               dnsRec.externalId = dnsRecRs["external_id"];
         }
         catch (Exception)
         {
            DumpEnv.addDebug("external_id not found in DNS record recordset. This column is absent DNS template. Skip exception.");
         }

         return dnsRec;
      }
      #endregion
   }
}
