/*
 * Converts one scheduled-task XML element from embedded data into a ScheduledTask by copying its
 * attributes into matching fields.
 */
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System.Xml;

namespace psa121dumpagent.Dumpers
{
   public class ScheduledTaskDumper : psa9dumpagent.Dumpers.Dumper
   {
      public ScheduledTaskDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
      {
      }
      public virtual ScheduledTask dumpScheduledTask(XmlElement embeddedScheduledTaskNode)
      {
         ScheduledTask scheduledTask = new ScheduledTask();

         // Optional attributes (sys-user-login, php-handler-id, php-handler-type, php-version,
         // description) become null when absent; the others use GetAttribute alone, which yields
         // an empty string for a missing attribute.
         scheduledTask.sysUserLogin    = embeddedScheduledTaskNode.HasAttribute("sys-user-login")    ? embeddedScheduledTaskNode.GetAttribute("sys-user-login") : null;
         // The is-active text is handed to CBoolean as is.
         scheduledTask.isActive        = new CBoolean(embeddedScheduledTaskNode.GetAttribute("is-active"));
         scheduledTask.type            = embeddedScheduledTaskNode.GetAttribute("type");
         scheduledTask.phpHandlerId    = embeddedScheduledTaskNode.HasAttribute("php-handler-id")    ? embeddedScheduledTaskNode.GetAttribute("php-handler-id")    : null;
         scheduledTask.phpHandlerType  = embeddedScheduledTaskNode.HasAttribute("php-handler-type")  ? embeddedScheduledTaskNode.GetAttribute("php-handler-type")  : null;
         scheduledTask.phpVersion      = embeddedScheduledTaskNode.HasAttribute("php-version")       ? embeddedScheduledTaskNode.GetAttribute("php-version")       : null;
         scheduledTask.command         = embeddedScheduledTaskNode.GetAttribute("command");
         scheduledTask.arguments       = embeddedScheduledTaskNode.GetAttribute("arguments");
         scheduledTask.description     = embeddedScheduledTaskNode.HasAttribute("description")       ? embeddedScheduledTaskNode.GetAttribute("description")       : null;
         scheduledTask.notify          = embeddedScheduledTaskNode.GetAttribute("notify");
         scheduledTask.emailType       = embeddedScheduledTaskNode.GetAttribute("email-type");
         scheduledTask.email           = embeddedScheduledTaskNode.GetAttribute("email");
         scheduledTask.minute          = embeddedScheduledTaskNode.GetAttribute("minute");
         scheduledTask.hour            = embeddedScheduledTaskNode.GetAttribute("hour");
         scheduledTask.dayOfMonth      = embeddedScheduledTaskNode.GetAttribute("day-of-month");
         scheduledTask.month           = embeddedScheduledTaskNode.GetAttribute("month");
         scheduledTask.dayOfWeek       = embeddedScheduledTaskNode.GetAttribute("day-of-week");
         // Period must be a non-negative integer such as "60"; an empty, missing or non-numeric
         // value makes uint.Parse throw, and nothing here catches it.
         scheduledTask.period          = uint.Parse(embeddedScheduledTaskNode.GetAttribute("period"));

         return scheduledTask;
      }
   }
}
