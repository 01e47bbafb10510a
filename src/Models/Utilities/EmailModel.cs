/*
 * Holds an email's recipient, subject and message, with Html marking the message format.
 */
namespace LanraTec.Models.Utilities
{
    public class EmailModel
    {
        public bool Html { get; set; }

        public string Message { get; set; }

        public string RecipientEmail { get; set; }

        public string RecipientName { get; set; }

        public string Subject { get; set; }
    }
}
