/*
 * Holds a feedback subject and comment text tied to a session Guid.
 */
using System;

namespace LanraTec.Models.Utilities
{
    public class FeedbackModel
    {
        public string Comment { get; set; }

        public Guid Session { get; set; }

        public string Subject { get; set; }
    }
}
