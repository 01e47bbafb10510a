/*
 * Describes a directory group: display name, description, mail nickname, mail and security flags,
 * and its object Guid.
 */
using System;

namespace LanraTec.Models.Azure
{
    public class GroupModel
    {
        public string Description { get; set; }

        public string DisplayName { get; set; }

        public bool MailEnabled { get; set; }

        public string MailNickname { get; set; }

        public Guid ObjectId { get; set; }

        public bool SecurityEnabled { get; set; }
    }
}
