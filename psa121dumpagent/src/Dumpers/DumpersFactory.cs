/*
 * Supplies this namespace's mail, database, DNS and subscription dumpers to the dump agent and
 * adds a ScheduledTaskDumper, which DomainDumpObject and ServerDumpObject reach by casting the
 * agent's factory to this type.
 */
using psadumpschema;
using psa9dumpagent;

namespace psa121dumpagent.Dumpers
{
   public class DumpersFactory : psa120dumpagent.Dumpers.DumpersFactory
   {
      private ScheduledTaskDumper m_scheduledTaskDumper;

      #region Constructors
      public DumpersFactory(Psa9DumpAgent dumpAgent) : base(dumpAgent)
      {
      }
      #endregion

      #region Properties
      /// <summary>
      /// The task dumper is created on first access and the same instance is returned afterwards.
      /// </summary>
      public ScheduledTaskDumper ScheduledTaskDumper
      {
         get
         {
            if (m_scheduledTaskDumper == null)
               m_scheduledTaskDumper = createScheduledTaskDumper();
            return m_scheduledTaskDumper;
         }
      }
      #endregion

      #region Methods
      /// <summary>
      /// Subclasses can override this to supply a different scheduled task dumper.
      /// </summary>
      protected virtual ScheduledTaskDumper createScheduledTaskDumper()
      {
         return new ScheduledTaskDumper(m_dumpAgent);
      }
      #endregion
   
      #region Overrides
      public override psa9dumpagent.Dumpers.MailDumper CreateMailDumper(Site domain)
      {
         return new MailDumper(m_dumpAgent, domain);
      }

      protected override psa9dumpagent.Dumpers.DatabaseDumper createDatabaseDumper()
      {
         return new DatabaseDumper(m_dumpAgent);
      }

      protected override psa9dumpagent.Dumpers.DnsDumper createDnsDumper()
      {
         return new DnsDumper(m_dumpAgent);
      }

      protected override psa100dumpagent.Dumpers.SubscriptionDumper createSubscriptionDumper()
      {
         return new SubscriptionDumper(m_dumpAgent);
      }
      #endregion
   }
}
