/*
 * Serves as a migration agent that reports quick info and IP addresses and builds a dump in a
 * fixed format. Initialize creates the quick-info engine, and the query methods and PrepareDump
 * then reuse it. PrepareDump builds a dump engine and writer around that engine. It moves the
 * status from Busy to Ready on success, or to Idle if the writer throws.
 */
using System;

using PleskBackup811;
using PleskBackupMigratorCore;
using ForeignMigratorCore.Logger;

namespace Plesk80Agent
{
  public class Plesk80AgentImpl : ForeignMigratorCore.IAgent
  {
    private ForeignMigratorCore.AgentStatus m_status;
    private ForeignMigratorCore.MigrationParameters m_migrParams;
    private PleskBackup811.AgentQuickInfo m_agentQuickInfo;
    private PleskBackup811.PleskBackupDump m_backupDump;
    private DumpWriter m_dumpWriter;

    private void initQuickInfoEngine()
    {
      m_agentQuickInfo = new PleskBackup811.AgentQuickInfo();
    }

    private void initDumpEngine()
    {
      // The dump engine and the writer share the one quick-info instance, so Initialize must have
      // run before this.
      m_backupDump = new PleskBackup811.PleskBackupDump(m_agentQuickInfo);
      m_dumpWriter = new DumpWriter(m_agentQuickInfo, m_backupDump);
    }

    public Plesk80AgentImpl()
    {
      MisaTec.PsaUtils.InitBackup();
    }

    #region IAgent Members

    public ForeignMigratorCore.DumpDescription InitializeDump(ForeignMigratorCore.DumpDescription dumpDesc)
    {
      if (dumpDesc == null)
      {
        throw new ArgumentNullException("dumpDesc");
      }

      // These values are written into the caller's own object, and that same instance is returned.
      dumpDesc.m_FormatID = "{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}";
      dumpDesc.m_FormatVersion = new Version(8, 1, 0);
      dumpDesc.m_LocalNativeDumpFileName = "psaDump.zip";

      Logger.Debug(string.Format("Plesk80AgentImpl::InitializeDump. FormatID ({0}), FormatVersion ({1})", dumpDesc.m_FormatID, dumpDesc.m_FormatVersion));
      return dumpDesc;
    }

    public Version AgentVersion
    {
      // Reads the version of the assembly holding this class, which is separate from the 8.1.0
      // dump format version.
      get { return GetType().Assembly.GetName().Version; }
    }

    public ForeignMigratorCore.DumpDescription PrepareDump(ForeignMigratorCore.DumpDescription dumpDesc, string selectedAccounts)
    {
      if (dumpDesc == null)
      {
        throw new ArgumentNullException("dumpDesc");
      }

      Logger.Debug(string.Format("Plesk80AgentImpl::PrepareDump selectedAccounts = {0}", selectedAccounts));

      m_status = ForeignMigratorCore.AgentStatus.Busy;
      // Each PrepareDump call builds a new dump engine and writer, replacing those from any
      // earlier call.
      initDumpEngine();
      
      try
      {
        // The writer may return a different description object, so the result replaces the local
        // reference.
        dumpDesc = m_dumpWriter.GetDump(dumpDesc, selectedAccounts);
      }
      catch
      {
        // A failed dump leaves the agent idle, not busy.
        m_status = ForeignMigratorCore.AgentStatus.Idle;
        throw;
      }
      
      m_status = ForeignMigratorCore.AgentStatus.Ready;

      Logger.Debug("Plesk80AgentImpl::PrepareDump finished");
      return dumpDesc;
    }

    public string PlatformID
    {
      get { return "{F333F0EF-686B-4C55-9709-9F9CADC59510}"; }
    }

    public bool Initialize(ForeignMigratorCore.MigrationParameters param)
    {
      if (param == null)
      {
        throw new ArgumentNullException("param");
      }

      Logger.Debug("Plesk80AgentImpl::Initialize");

      m_migrParams = param;
      initQuickInfoEngine();

      m_status = ForeignMigratorCore.AgentStatus.Idle;

      return true;
    }

    public ForeignMigratorCore.AgentStatus Status
    {
      get
      {
        return m_status;
      }
    }

    public string GetQuickInfoXml()
    {
      Logger.Debug("Plesk80AgentImpl::GetQuickInfoXml");

      // Relies on Initialize having run, because m_agentQuickInfo is assigned only there.
      return m_agentQuickInfo.GetQuickInfoXml();
    }

    public string GetIPAddressesXml(string selectedAccounts)
    {
      Logger.Debug("Plesk80AgentImpl::GetIPAddressesXml");

      // The selected accounts string is passed through as is, the same way PrepareDump hands it to
      // the writer.
      return m_agentQuickInfo.GetIPAddressesXml(selectedAccounts);
    }

    #endregion
  }
}
