/*
 * Declares three file log writers that only pass their name and file name unchanged to a base
 * constructor; the third also overrides enableWrite.
 */
using System;

namespace ixvarel.Logger
{
    /// <summary>
    /// Класс для создания лога ошибок Inplace
    /// </summary>
    public class InplaceTraceFileLogWriter : TraceFileLogWriter
    {
        public InplaceTraceFileLogWriter(string name, string fileName) : base(name, fileName) { }
    }

    /// <summary>
    /// Класс для создания Admin лога
    /// </summary>
    public class InplaceAdminFileLogWriter : AdminFileLogWriter
    {
        public InplaceAdminFileLogWriter(string name, string fileName) : base(name, fileName) { }
    }

    public class InplaceFileLogWriter : TraceFileLogWriter
    {
        public InplaceFileLogWriter(string name, string fileName) : base(name, fileName) { }

        /// <summary>
        /// Returns true for every call, whatever the level, date, message or details, so this check
        /// never refuses an entry.
        /// </summary>
        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return true;
        }
    }
}
