/*
 * Stamps a dump description with a fixed format identifier and version 10.3, and exposes a
 * constant platform identifier string.
 */
using System;
using ForeignMigratorCore;

namespace EvmeZo
{
    public class SmbAgent : IEvmeZo
    {
        /// <summary>
        /// Sets only the two format fields, leaving every other field of dumpDesc as it was passed
        /// in.
        /// </summary>
        public ForeignMigratorCore.DumpDescription InitializeDump(ForeignMigratorCore.DumpDescription dumpDesc)
        {
            dumpDesc.m_FormatID = "{34DF212F-46BB-4ac1-B562-3522B9E9EE03}";
            dumpDesc.m_FormatVersion = new System.Version(10, 3);
            return dumpDesc;
        }

        public string PlatformID
        {
            get { return "{84F637D2-44CB-4097-A35A-3F838DCD9866}"; }
        }

    }
}
