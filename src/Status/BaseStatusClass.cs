/*
 * Abstract base that gives a class a StatusChanged event and overloads that raise it from a
 * message, a category with a message, an exception, or existing event args. No overload does
 * anything when no handler is attached.
 */
using System;

namespace LanraTec.Common.Status
{
    public abstract class BaseStatusClass
    {
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        public void OnStatusChanged(string message, DateTime? date = null)
        {
            StatusChanged?.Invoke(this, new StatusChangedEventArgs(message, date));
        }

        public void OnStatusChanged(StatusCategory category, string message, DateTime? date = null)
        {
            StatusChanged?.Invoke(this, new StatusChangedEventArgs(category, message, date));
        }

        public void OnStatusChanged(Exception exception, DateTime? date = null)
        {
            StatusChanged?.Invoke(this, new StatusChangedEventArgs(exception, date));
        }

        /// <summary>
        /// Has the EventHandler signature, so it can be subscribed to another object's
        /// StatusChanged to raise that object's events again here while keeping the original
        /// sender.
        /// </summary>
        public void OnStatusChanged(object sender, StatusChangedEventArgs e)
        {
            StatusChanged?.Invoke(sender, e);
        }
    }
}
