using System;

using ixvarel.Logger;
using Logger = ForeignMigratorCore.Logger.Logger;

namespace MisaTec
{
    public class MigratorLogWriter : AbstractLogWriter
    {
        public MigratorLogWriter(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Maps backup log levels to migrator levels; Trace (the backup library's Verbose) and any
        /// unknown level go to Debug, and Admin (its Audit) goes to Admin.
        /// </summary>
        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            switch (level)
            {
                case LogLevel.Trace:
                    Logger.Debug(message, details);
                    break;
                case LogLevel.Debug:
                    Logger.Debug(message, details);
                    break;
                case LogLevel.Info:
                    Logger.Info(message, details);
                    break;
                case LogLevel.Warning:
                    Logger.Warning(message, details);
                    break;
                case LogLevel.Error:
                    Logger.Error(message, details);
                    break;
                case LogLevel.Admin:
                    Logger.Admin(message, details);
                    break;
                default:
                    Logger.Debug(message, details);
                    break;
            }
            return;
        }
    }
}
