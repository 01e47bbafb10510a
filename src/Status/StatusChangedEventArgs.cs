/*
 * Event data for status reports: a category, a message, a timestamp, an optional exception and the
 * matching Windows event log entry type. When no date is given, the timestamp is the local time at
 * construction.
 */
using System;
using System.Diagnostics;

namespace LanraTec.Common.Status
{
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(string message, DateTime? date = null)
            : this(StatusCategory.Info, message, date)
        {
        }

        public StatusChangedEventArgs(StatusCategory category, string message, DateTime? date = null)
        {
            Category = category;
            Message = message;
            Date = date ?? DateTime.Now;

            // A category not listed here leaves EventLogType at the default enum value 0.
            switch (category)
            {
                case StatusCategory.Config:
                case StatusCategory.Info:
                case StatusCategory.Success:
                case StatusCategory.ScreenOnly:
                    EventLogType = EventLogEntryType.Information;
                    break;

                case StatusCategory.Error:
                    EventLogType = EventLogEntryType.Error;
                    break;

                case StatusCategory.Warning:
                    EventLogType = EventLogEntryType.Warning;
                    break;
            }
        }

        /// <summary>
        /// Chains to the Error constructor first. For a non-null exception, the message becomes the
        /// exception message, a newline, then the exception's full ToString text, which repeats
        /// that message. A null exception keeps the generic message and leaves Exception null.
        /// </summary>
        public StatusChangedEventArgs(Exception exception, DateTime? date = null)
            : this(StatusCategory.Error, "An error has occurred.", date)
        {
            if (exception == null)
                return;

            Exception = exception;
            Message = string.Format("{0}{1}{2}", exception.Message, Environment.NewLine, exception);
        }

        public StatusCategory Category { get; }

        public DateTime Date { get; }

        public Exception Exception { get; }

        public EventLogEntryType EventLogType { get; }

        public string Message { get; }
    }
}
