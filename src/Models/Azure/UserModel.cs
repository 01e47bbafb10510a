/*
 * Describes a directory user for JSON exchange through Newtonsoft. Members marked JsonIgnore
 * (email, user name and the group ids) are neither written nor read, so they live only in memory.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanraTec.Models.Azure
{
    public class UserModel
    {
        public bool AcceptedEula { get; set; }

        public bool AccountEnabled { get; set; }

        public string CreationType { get; set; }

        public string DisplayName { get; set; }

        [JsonIgnore]
        public string Email { get; set; }

        public string GivenName { get; set; }

        public string JobTitle { get; set; }

        public Guid ObjectId { get; set; }

        /// <summary>
        /// These start empty rather than null, so they can be added to without a null check and
        /// serialize as empty arrays or a default profile.
        /// </summary>
        public List<string> OtherMails { get; set; } = new List<string>();

        public string PasswordPolicies { get; set; }

        public PasswordProfileModel PasswordProfile { get; set; } = new PasswordProfileModel();

        [JsonIgnore]
        public List<Guid> PhnGroupIds { get; set; }

        [JsonIgnore]
        public List<Guid> PracticeGroupIds { get; set; }

        public List<SignInNameModel> SignInNames { get; set; } = new List<SignInNameModel>();

        public string Surname { get; set; }

        [JsonIgnore]
        public string Username { get; set; }

        [JsonIgnore]
        public Guid UserTypeGroupId { get; set; }
    }
}
