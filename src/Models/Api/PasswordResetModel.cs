/*
 * Holds a display name, object Guid and new password for a reset.
 */
using System;

namespace LanraTec.Models.Api
{
    public class PasswordResetModel
    {
        public string DisplayName { get; set; }

        public Guid ObjectId { get; set; }

        public string Password { get; set; }
    }
}
