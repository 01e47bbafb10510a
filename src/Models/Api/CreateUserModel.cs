/*
 * Gathers the fields for creating a user: names, email, user name, job title and password choices.
 * It also carries group ids as two lists, which start null, plus one single user-type group id.
 */
using System;
using System.Collections.Generic;

namespace LanraTec.Models.Api
{
    public class CreateUserModel
    {
        public bool ChangePassword { get; set; }

        public string Email { get; set; }

        public bool GeneratePassword { get; set; }

        public string GivenName { get; set; }

        public string JobTitle { get; set; }

        public string Password { get; set; }

        public List<Guid> PhnGroupIds { get; set; }

        public List<Guid> PracticeGroupIds { get; set; }

        public string Surname { get; set; }

        public string Username { get; set; }

        public Guid UserTypeGroupId { get; set; }
    }
}
