/*
 * Drives GraphService against a directory reached from this machine, creating real users and
 * groups and reading them back. CreateUser is the shared helper: each user it makes has a padded
 * given name, a generated password, the practice-users type group and one PHN group, so the later
 * group lists start from those two. Names are made unique with eight hex characters of a new GUID.
 * Only the listing test deletes its user and only the group test deletes its group; other objects
 * stay in the directory. The last test covers argument checks and the error text for a missing
 * resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraTec.Common.Services;
using LanraTec.Models.Api;
using LanraTec.Models.Azure;
using LanraTec.Models.Core;
using Xunit;

namespace LanraTec.Common.Tests
{
    /// <summary>
    /// Directory administration through the real GraphService, against the stand-in sign-in
    /// authority and directory reached through the tunnel.
    /// </summary>
    public class GraphTests
    {
        /// <summary>
        /// Group ids the directory must already hold; the assertions expect their display names in
        /// the lists below.
        /// </summary>
        private static readonly Guid Administrators = new Guid("86a1881f-f9d1-4779-89f6-a67f47f87c48");
        private static readonly Guid PracticeUsers = new Guid("2f1d7a52-3c1e-4b7a-9d0e-6a0c1f2b3c4d");
        private static readonly Guid PhnNorth = new Guid("5b8e2c9d-7f4a-4c3b-8e1d-2a9f0b7c6d5e");

        private readonly GraphService _graph = new GraphService("client-id", "client-secret", "sampletenant.example");

        /// <summary>
        /// GivenName is padded with spaces, yet the expected display name is "Mary " plus the
        /// surname, so the service trims before joining; Username is the lowercased surname.
        /// </summary>
        private UserModel CreateUser(string surname, List<Guid> practiceGroups = null) => _graph.CreateUser(new CreateUserModel
        {
            GivenName = " Mary ", Surname = surname, JobTitle = "GP", Email = "mary@practice.example", Username = surname.ToLowerInvariant(), GeneratePassword = true,
            UserTypeGroupId = PracticeUsers, PhnGroupIds = new List<Guid> { PhnNorth }, PracticeGroupIds = practiceGroups
        });

        [Fact]
        public void AUserIsCreatedWithAGeneratedPasswordAndItsGroups()
        {
            var surname = "Create" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var user = CreateUser(surname);

            Assert.NotEqual(Guid.Empty, user.ObjectId);
            Assert.Equal(("Mary " + surname, surname.ToLowerInvariant(), "mary@practice.example"), (user.DisplayName, user.Username, user.Email));
            // Every GetGroups check here expects names in alphabetical order and compares that
            // exact sequence.
            Assert.Equal(new[] { "PHN North", "Practice Users" }, _graph.GetGroups(user).Select(g => g.DisplayName));

            var fetched = _graph.GetUser(user.ObjectId);
            Assert.Equal((user.DisplayName, user.Username), (fetched.DisplayName, fetched.Username));
        }

        [Fact]
        public void UsersAreListedByTheServerFilterAndByGroup()
        {
            var surname = "List" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var user = CreateUser(surname);
            var group = _graph.CreateGroup(new PracticeModel { Id = 900, Name = surname });
            Assert.True(_graph.AddMember(group, user));

            // Without the flag the surname is found through the server filter; with true only the
            // full lowercased username matches, so the six-character prefix below finds nothing.
            Assert.Equal(user.ObjectId, Assert.Single(_graph.GetUsers(surname)).ObjectId);
            Assert.Equal(user.ObjectId, Assert.Single(_graph.GetUsers(surname.ToLowerInvariant(), true)).ObjectId);
            Assert.Empty(_graph.GetUsers(surname.Substring(0, 6), true));
            // Within a group the name filter is case-sensitive here: "Mary" finds the user, "mary"
            // finds no one.
            Assert.Equal(user.ObjectId, Assert.Single(_graph.GetUsers(group, "Mary")).ObjectId);
            Assert.Empty(_graph.GetUsers(group, "mary"));

            Assert.True(_graph.RemoveMember(group, user));
            Assert.Empty(_graph.GetUsers(group));
            Assert.True(_graph.DeleteUser(user));
            // After DeleteUser, GetUser throws ApplicationException carrying the directory's
            // does-not-exist text.
            Assert.Contains("does not exist", Assert.Throws<ApplicationException>(() => _graph.GetUser(user.ObjectId)).Message);
        }

        [Fact]
        public void AnUpdatedUserHasItsGroupsBroughtInLineAndTheFixedGroupKept()
        {
            var surname = "Update" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var user = CreateUser(surname);
            // Administrators membership is added apart from the user's own group lists; the update
            // must keep it.
            _graph.AddMember(Administrators, user.ObjectId);
            var practice = _graph.CreateGroup(new PracticeModel { Id = 901, Name = surname });

            user.JobTitle = "Practice Manager";
            user.UserTypeGroupId = PracticeUsers;
            user.PhnGroupIds = new List<Guid>();
            user.PracticeGroupIds = new List<Guid> { practice.ObjectId };
            // With true the groups are brought in line: the PHN group goes because the list is
            // empty, the practice group is added under its id-prefixed name "901 " plus surname,
            // and the administrators group stays.
            var updated = _graph.UpdateUser(user, true);

            Assert.Equal("Practice Manager", updated.JobTitle);
            Assert.Equal(new[] { "901 " + surname, "LanraTec Administrators", "Practice Users" }, _graph.GetGroups(user.ObjectId).Select(g => g.DisplayName));

            // An empty user type id drops the earlier type group on UpdateUserGroups, while the
            // practice and administrators groups remain.
            user.UserTypeGroupId = Guid.Empty;
            _graph.UpdateUserGroups(user);
            Assert.Equal(new[] { "901 " + surname, "LanraTec Administrators" }, _graph.GetGroups(user.ObjectId).Select(g => g.DisplayName));
        }

        [Fact]
        public void APasswordIsReset()
        {
            var user = CreateUser("Reset" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var reset = _graph.ResetPassword(user.ObjectId);
            // The reset returns the same user with a new password 8 characters long.
            Assert.Equal((user.ObjectId, user.DisplayName, 8), (reset.ObjectId, reset.DisplayName, reset.Password.Length));
        }

        [Fact]
        public void APracticeGroupIsCreatedReadListedUpdatedAndDeleted()
        {
            var name = "Practice" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var group = _graph.CreateGroup(new PracticeModel { Id = 42, Name = name });
            // A practice group takes "id name" as display name and the id as mail nickname, and is
            // security-enabled but not mail-enabled: Id 42 gives "42 " plus the name and nickname
            // "42".
            Assert.Equal(("42 " + name, "42", true, false), (group.DisplayName, group.MailNickname, group.SecurityEnabled, group.MailEnabled));

            Assert.Equal(group.DisplayName, _graph.GetGroup(new PracticeModel { GraphId = group.ObjectId }).DisplayName);
            // A PracticeModel without a GraphId gives null rather than an exception.
            Assert.Null(_graph.GetGroup(new PracticeModel()));
            Assert.Contains(_graph.GetGroups(), g => g.ObjectId == group.ObjectId);

            group.Description = "Renamed";
            Assert.Equal("Renamed", _graph.UpdateGroup(group).Description);
            Assert.Equal("Renamed", _graph.GetGroup(group.ObjectId).Description);

            Assert.True(_graph.DeleteGroup(group));
            Assert.DoesNotContain(_graph.GetGroups(), g => g.ObjectId == group.ObjectId);
        }

        [Fact]
        public void BadRequestsAreRefused()
        {
            // Guid.Empty is refused with ArgumentNullException, even on a service built with
            // unused credentials.
            Assert.Throws<ArgumentNullException>(() => new GraphService("unused", "unused", "unused").GetUser(Guid.Empty));
            Assert.Throws<ArgumentNullException>(() => _graph.AddMember(Guid.Empty, Guid.NewGuid()));
            // A GroupModel carrying only an ObjectId is refused by CreateGroup with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => _graph.CreateGroup(new GroupModel { ObjectId = Guid.NewGuid() }));

            var unknown = Guid.NewGuid();
            // Deleting an unknown id passes the directory's error text through unchanged as the
            // ApplicationException message.
            Assert.Equal($"Resource '{unknown}' does not exist or one of its queried reference-property objects are not present.",
                Assert.Throws<ApplicationException>(() => _graph.DeleteGroup(unknown)).Message);
        }
    }
}
