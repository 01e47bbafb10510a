using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Security;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using LanraTec.Models.Api;
using LanraTec.Models.Azure;
using LanraTec.Models.Core;

namespace LanraTec.Common.Services
{
    /// <summary>
    /// Wraps the directory Graph API (api-version 1.6) for user and group administration. Every
    /// call is synchronous: it blocks on the async HTTP and token calls through .Result.
    /// </summary>
    public class GraphService
    {
        private readonly string _clientId;

        private readonly string _clientSecret;

        /// <summary>
        /// Lazy, so the token is fetched only on the first request. The bearer token is read once
        /// and never refreshed, so a long-lived instance keeps sending the same token after it
        /// expires.
        /// </summary>
        private readonly Lazy<HttpClient> _graphClient;

        private readonly JsonSerializerSettings _settings;

        private readonly string _tenant;

        public GraphService(string clientId, string clientSecret, string tenant)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _tenant = tenant;

            // The contract resolver shapes property names for Graph, and nulls are dropped. A
            // PATCH built from a partly filled model therefore sends only the fields that were
            // set.
            _settings = new JsonSerializerSettings
                        {
                            ContractResolver = new GraphContractResolver(),
                            NullValueHandling = NullValueHandling.Ignore
                        };

            _graphClient = new Lazy<HttpClient>(CreateHttpClient);
        }

        /// <summary>
        ///     Adds a member to the <see cref="GroupModel" />.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <param name="user">The user.</param>
        /// <exception cref="System.ArgumentNullException">
        ///     group
        ///     or
        ///     user
        /// </exception>
        public bool AddMember(GroupModel group, UserModel user)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            return AddMember(group.ObjectId, user.ObjectId);
        }

        /// <summary>
        ///     Adds a member to the <see cref="GroupModel" />.
        /// </summary>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="objectId">The object identifier.</param>
        /// <exception cref="System.ArgumentNullException">
        ///     groupId
        ///     or
        ///     objectId
        /// </exception>
        public bool AddMember(Guid groupId, Guid objectId)
        {
            // Guid.Empty is treated as a missing argument, so ArgumentNullException is thrown even
            // though Guid cannot be null.
            if (groupId == Guid.Empty)
            {
                throw new ArgumentNullException("groupId");
            }
            if (objectId == Guid.Empty)
            {
                throw new ArgumentNullException("objectId");
            }

            var graphObject = new ObjectUrlModel
            {
                Url = GetObjectUrl(objectId)
            };

            // The Graph API links a member by its full directoryObjects URL, not by a bare id.
            // Success returns an empty body, so an empty string means the link was added. Errors
            // surface as exceptions from SendGraphRequest, never as false.
            var result = SendGraphRequest<string>(HttpMethod.Post, $"groups/{groupId}/$links/members", graphObject);
            return string.IsNullOrEmpty(result);
        }

        /// <summary>
        ///     Creates the group.
        /// </summary>
        /// <param name="practice">The practice.</param>
        public GroupModel CreateGroup(PracticeModel practice)
        {
            if ((practice == null) || string.IsNullOrEmpty(practice.Name))
            {
                throw new ArgumentNullException("practice");
            }

            // The display name puts the practice id first. For example, id 42 and name "Northside"
            // give "42 Northside", with mail nickname "42". Security-enabled and not mail-enabled
            // makes it an access group rather than a mailing list.
            var group = new GroupModel
            {
                DisplayName = $"{practice.Id} {practice.Name}",
                Description = "Users who have access to " + practice.Name + " data and reports.",
                MailEnabled = false,
                MailNickname = practice.Id.ToString(),
                SecurityEnabled = true
            };

            return CreateGroup(group);
        }

        /// <summary>
        ///     Creates the group.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <exception cref="System.ArgumentNullException">group - group is null.</exception>
        /// <exception cref="System.ArgumentException">Cannot create an item that has an existing ObjectId. - group</exception>
        public GroupModel CreateGroup(GroupModel group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            // A model that already has an ObjectId refers to an existing directory object, so
            // posting it as new is refused.
            if (group.ObjectId != Guid.Empty)
            {
                throw new ArgumentException("Cannot create an item that has an existing ObjectId.", "group");
            }

            return SendGraphRequest<GroupModel>(HttpMethod.Post, "groups", group);
        }

        /// <summary>
        ///     Creates the user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <exception cref="ArgumentNullException">user</exception>
        public UserModel CreateUser(CreateUserModel user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // The generated password has 8 characters, at least 2 of them non-alphanumeric. Change
            // on next sign-in is forced, so the generated value is only temporary.
            if (user.GeneratePassword)
            {
                user.Password = Membership.GeneratePassword(8, 2);
                user.ChangePassword = true;
            }

            // GivenName, Surname and JobTitle are trimmed without a null check, so each must be
            // non-null or a NullReferenceException is thrown. DisplayName is trimmed again so that
            // an empty surname leaves no trailing space.
            var graphUser = new UserModel
                            {
                                AcceptedEula = false,
                                AccountEnabled = true,
                                CreationType = "LocalAccount",
                                DisplayName = (user.GivenName.Trim() + " " + user.Surname.Trim()).Trim(),
                                GivenName = user.GivenName.Trim(),
                                JobTitle = user.JobTitle.Trim(),
                                PasswordPolicies = "DisablePasswordExpiration",
                                PasswordProfile =
                                {
                                    EnforceChangePasswordPolicy = user.ChangePassword,
                                    ForceChangePasswordNextLogin = user.ChangePassword,
                                    Password = user.Password
                                },
                                Surname = user.Surname.Trim(),
                            };
            if (!string.IsNullOrEmpty(user.Email))
            {
                graphUser.OtherMails.Add(user.Email);
            }
            // The username becomes the local-account sign-in name. SetUserProperties later reads
            // the first sign-in name back as Username.
            graphUser.SignInNames.Add(new SignInNameModel { Type = "userName", Value = user.Username });

            graphUser = SendGraphRequest<UserModel>(HttpMethod.Post, "users", graphUser);
            // The POST response holds no Username or Email, so they are filled from SignInNames
            // and OtherMails before the user is returned.
            SetUserProperties(graphUser);

            // Group links are added one at a time after the user exists. A failure part way leaves
            // the user created with only some memberships, and an exception is thrown.
            if (user.UserTypeGroupId != Guid.Empty)
            {
                AddMember(user.UserTypeGroupId, graphUser.ObjectId);
            }
            if (user.PhnGroupIds != null)
            {
                foreach (var phnId in user.PhnGroupIds)
                {
                    AddMember(phnId, graphUser.ObjectId);
                }
            }
            if (user.PracticeGroupIds != null)
            {
                foreach (var practiceId in user.PracticeGroupIds)
                {
                    AddMember(practiceId, graphUser.ObjectId);
                }
            }

            return graphUser;
        }

        /// <summary>
        ///     Deletes the group.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <exception cref="System.ArgumentNullException">Group</exception>
        public bool DeleteGroup(GroupModel group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }

            return DeleteGroup(group.ObjectId);
        }

        /// <summary>
        ///     Deletes the group.
        /// </summary>
        /// <param name="objectId">The object identifier.</param>
        /// <exception cref="System.ArgumentNullException">objectId</exception>
        public bool DeleteGroup(Guid objectId)
        {
            if (objectId == Guid.Empty)
            {
                throw new ArgumentNullException("objectId");
            }

            var result = SendGraphRequest<string>(HttpMethod.Delete, $"groups/{objectId}");
            return string.IsNullOrEmpty(result);
        }

        /// <summary>
        ///     Deletes the user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <exception cref="System.ArgumentNullException">User</exception>
        public bool DeleteUser(UserModel user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            return DeleteUser(user.ObjectId);
        }

        /// <summary>
        ///     Deletes the user.
        /// </summary>
        /// <param name="objectId">The object identifier.</param>
        /// <exception cref="System.ArgumentNullException">objectId</exception>
        public bool DeleteUser(Guid objectId)
        {
            if (objectId == Guid.Empty)
            {
                throw new ArgumentNullException("objectId");
            }

            var result = SendGraphRequest<string>(HttpMethod.Delete, $"users/{objectId}");
            return string.IsNullOrEmpty(result);
        }

        /// <summary>
        ///     Gets a single group by <see cref="Guid" />.
        /// </summary>
        /// <param name="objectId">The group object identifier.</param>
        /// <exception cref="System.ArgumentNullException">objectId</exception>
        public GroupModel GetGroup(Guid objectId)
        {
            if (objectId == Guid.Empty)
            {
                throw new ArgumentNullException("objectId");
            }

            return SendGraphRequest<GroupModel>(HttpMethod.Get, $"groups/{objectId}");
        }

        /// <summary>
        ///     Gets the group.
        /// </summary>
        /// <param name="practice">The practice.</param>
        public GroupModel GetGroup(PracticeModel practice)
        {
            if (practice == null)
            {
                throw new ArgumentNullException("practice");
            }

            // Returns null when the practice has no linked directory group, instead of throwing.
            if ((practice.GraphId == null) || (practice.GraphId == Guid.Empty))
            {
                return null;
            }

            return GetGroup(practice.GraphId.GetValueOrDefault());
        }

        /// <summary>
        ///     Gets a list of <see cref="GroupModel" />.
        /// </summary>
        public List<GroupModel> GetGroups()
        {
            // Only the single page returned by the API is read, with no paging link followed.
            return SendGraphRequest<GroupsModel<GroupModel>>(HttpMethod.Get, "groups").Groups.OrderBy(group => group.DisplayName).ToList();
        }

        /// <summary>
        ///     Gets the groups for a specific user based on the user's <see cref="UserModel" /> property.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <exception cref="System.ArgumentNullException">user</exception>
        public List<GroupModel> GetGroups(UserModel user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            return GetGroups(user.ObjectId);
        }

        /// <summary>
        ///     Gets the groups for a specific user based on the user's <see cref="Guid" />.
        /// </summary>
        /// <param name="objectId">The object identifier.</param>
        /// <exception cref="System.ArgumentNullException">objectId</exception>
        public List<GroupModel> GetGroups(Guid objectId)
        {
            if (objectId == Guid.Empty)
            {
                throw new ArgumentNullException("objectId");
            }

            // memberOf returns only link URLs, so each group costs one more GET. N groups means
            // N+1 requests.
            var groupUrls = SendGraphRequest<GroupsModel<ObjectUrlModel>>(HttpMethod.Get, $"users/{objectId}/$links/memberOf");
            var graphGroups = new List<GroupModel>();
            foreach (var groupUrl in groupUrls.Groups)
            {
                var graphGroup = SendGraphRequest<GroupModel>(HttpMethod.Get, GetRelativeUrl(groupUrl.Url));
                graphGroups.Add(graphGroup);
            }

            return graphGroups.OrderBy(group => group.DisplayName).ToList();
        }

        /// <summary>
        ///     Gets the object identifier.
        /// </summary>
        /// <param name="objectUrlModel">The graph object.</param>
        private Guid GetObjectId(ObjectUrlModel objectUrlModel)
        {
            // Strips the base address and "directoryObjects/" and keeps the first path segment.
            // For example, ".../directoryObjects/{id}/Microsoft.DirectoryServices.User" yields
            // {id}. A segment that is not a GUID throws FormatException.
            var objectId = objectUrlModel.Url.Replace($"{_graphClient.Value.BaseAddress}directoryObjects/", string.Empty)
                                         .Split('/')
                                         .First();
            if (string.IsNullOrEmpty(objectId))
            {
                throw new ArgumentOutOfRangeException("objectUrlModel");
            }
            return new Guid(objectId);
        }

        /// <summary>
        ///     Gets the object URL.
        /// </summary>
        /// <param name="objectId">The object identifier.</param>
        private string GetObjectUrl(Guid objectId)
        {
            return $"{_graphClient.Value.BaseAddress}directoryObjects/{objectId}";
        }

        /// <summary>
        ///     Gets the URL relative to the graph base address.
        /// </summary>
        /// <param name="url">The URL.</param>
        private string GetRelativeUrl(string url)
        {
            return url.Replace(_graphClient.Value.BaseAddress.ToString(), string.Empty);
        }

        /// <summary>
        ///     Gets a single user by <see cref="Guid" />.
        /// </summary>
        /// <param name="objectId">The object identifier.</param>
        /// <returns>
        ///     <see cref="UserModel" />.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">objectId</exception>
        public UserModel GetUser(Guid objectId)
        {
            if (objectId == Guid.Empty)
            {
                throw new ArgumentNullException("objectId");
            }

            var user = SendGraphRequest<UserModel>(HttpMethod.Get, $"users/{objectId}");
            SetUserProperties(user);
            return user;
        }

        /// <summary>
        ///     Gets a single user by <see cref="ObjectUrlModel" />.
        /// </summary>
        /// <param name="objectUrlModel">The graph object.</param>
        /// <returns>
        ///     <see cref="UserModel" />.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">objectUrlModel</exception>
        public UserModel GetUser(ObjectUrlModel objectUrlModel)
        {
            if (objectUrlModel == null)
            {
                throw new ArgumentNullException("objectUrlModel");
            }

            return GetUser(GetObjectId(objectUrlModel));
        }

        /// <summary>
        ///     Gets a list of <see cref="UserModel" />.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="signInNamesOnly">
        ///     if set to <c>true</c> [sign in names only].
        /// </param>
        public List<UserModel> GetUsers(string filter = "", bool signInNamesOnly = false)
        {
            if (!string.IsNullOrEmpty(filter))
            {
                // Single quotes are doubled to escape them inside OData string literals. For
                // example, O'Neil becomes O''Neil.
                filter = filter.Replace("'", "''");
                filter = signInNamesOnly
                             ? "signInNames/any(x:x/value eq '" + filter + "')"
                             : "startswith(givenName,'" + filter + "') or " +
                               "startswith(surname,'" + filter + "')  or " +
                               "startswith(jobTitle,'" + filter + "') or " +
                               "signInNames/any(x:x/value eq '" + filter + "')";
            }

            // Users without sign-in names are dropped, leaving only local accounts with a
            // username.
            var users =
                SendGraphRequest<ResultsModel<UserModel>>(HttpMethod.Get, "users", filter)
                    .Value.Where(user => user.SignInNames.Any())
                    .OrderBy(user => user.GivenName)
                    .ThenBy(user => user.Surname)
                    .ToList();

            SetUserProperties(users);
            return users;
        }

        /// <summary>
        ///     Gets a list of <see cref="UserModel" /> that are members of the group.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <param name="filter">The filter.</param>
        public List<UserModel> GetUsers(GroupModel group, string filter = "")
        {
            // group is not null-checked, so a null group throws NullReferenceException.
            var graphObjects = SendGraphRequest<ResultsModel<ObjectUrlModel>>(HttpMethod.Get, $"groups/{group.ObjectId}/$links/members");
            var graphUsers = new List<UserModel>();
            foreach (var graphObject in graphObjects.Value)
            {
                // Member links end in the object type name. Only user links are kept, so nested
                // groups and other directory objects are skipped.
                if (!graphObject.Url.EndsWith("Microsoft.DirectoryServices.User", StringComparison.Ordinal))
                {
                    continue;
                }

                graphUsers.Add(GetUser(graphObject));
            }

            // This filter runs in memory and is case-sensitive, unlike the server-side filter in
            // GetUsers(string, bool).
            if (!string.IsNullOrEmpty(filter))
            {
                graphUsers = graphUsers.Where(x => x.GivenName.StartsWith(filter) || x.Surname.StartsWith(filter) ||
                                                   x.JobTitle.StartsWith(filter) ||
                                                   x.SignInNames.Any(y => y.Value.StartsWith(filter))).ToList();
            }

            // Members without a sign-in name end up with an empty Username and are excluded here.
            graphUsers = graphUsers.Where(user => !string.IsNullOrEmpty(user.Username))
                                   .OrderBy(user => user.GivenName)
                                   .ThenBy(user => user.Surname)
                                   .ToList();

            return graphUsers;
        }

        /// <summary>
        ///     Removes a member from the <see cref="GroupModel" />.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <param name="user">The user.</param>
        /// <exception cref="System.ArgumentNullException">group</exception>
        public bool RemoveMember(GroupModel group, UserModel user)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            return RemoveMember(group.ObjectId, user.ObjectId);
        }

        /// <summary>
        ///     Removes a member from the <see cref="GroupModel" />.
        /// </summary>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="objectId">The object identifier.</param>
        /// <exception cref="System.ArgumentNullException">groupId</exception>
        public bool RemoveMember(Guid groupId, Guid objectId)
        {
            if (groupId == Guid.Empty)
            {
                throw new ArgumentNullException("groupId");
            }
            if (objectId == Guid.Empty)
            {
                throw new ArgumentNullException("objectId");
            }

            var result = SendGraphRequest<string>(HttpMethod.Delete, $"groups/{groupId}/$links/members/{objectId}");
            return string.IsNullOrEmpty(result);
        }

        /// <summary>
        ///     Resets the password for the specified OID.
        /// </summary>
        /// <param name="objectId">The object ID.</param>
        /// <returns>
        ///     <see cref="PasswordResetModel" />.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Object ID</exception>
        public PasswordResetModel ResetPassword(Guid objectId)
        {
            if (objectId == Guid.Empty)
            {
                throw new ArgumentNullException("objectId");
            }

            // A new temporary password of 8 characters, 2 of them non-alphanumeric, must be
            // changed at next sign-in. It is sent before the user is read back, so the returned
            // password is the one now in effect.
            var passwordResetModel = new ResetPasswordModel
                                      {
                                          PasswordProfile = new PasswordProfileModel
                                                            {
                                                                EnforceChangePasswordPolicy = true,
                                                                ForceChangePasswordNextLogin = true,
                                                                Password = Membership.GeneratePassword(8, 2)
                                                            }
                                      };
            SendGraphRequest<UserModel>(new HttpMethod("PATCH"), $"users/{objectId}", passwordResetModel);

            var user = GetUser(objectId);
            return new PasswordResetModel
                   {
                       DisplayName = user.DisplayName,
                       ObjectId = user.ObjectId,
                       Password = passwordResetModel.PasswordProfile.Password
                   };
        }

        /// <summary>
        ///     Sends the graph request.
        /// </summary>
        /// <typeparam name="TModel">Type of model being returned.</typeparam>
        /// <param name="method">The method.</param>
        /// <param name="api">The API.</param>
        /// <param name="data">The data.</param>
        /// <returns>
        ///     <see cref="TModel" />.
        /// </returns>
        private TModel SendGraphRequest<TModel>(HttpMethod method, string api, object data)
        {
            return SendGraphRequest<TModel>(method, api, "", JsonConvert.SerializeObject(data, _settings));
        }

        /// <summary>
        ///     Sends the graph request.
        /// </summary>
        /// <typeparam name="TModel">Type of model being returned.</typeparam>
        /// <param name="method">The method.</param>
        /// <param name="api">The API.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="json">The json.</param>
        /// <returns>
        ///     <see cref="TModel" />.
        /// </returns>
        private TModel SendGraphRequest<TModel>(HttpMethod method, string api, string filter = "", string json = "")
        {
            // Graph 1.6 requires an api-version query on every call. The filter is URL-encoded as
            // a whole and appended as $filter.
            var requestUrl = api + "?" + Constants.ActiveDirectory.Graph.Version;
            if (!string.IsNullOrEmpty(filter))
            {
                requestUrl += "&$filter=" + HttpUtility.UrlEncode(filter);
            }

            using (var request = new HttpRequestMessage(method, requestUrl))
            {
                if (!string.IsNullOrEmpty(json))
                {
                    request.Content = new StringContent(json, Encoding.UTF8, Constants.Api.JsonContentType);
                }

                var response = _graphClient.Value.SendAsync(request).Result;
                if (!response.IsSuccessStatusCode)
                {
                    var content = response.Content.ReadAsStringAsync().Result;
                    // An error body that is not Graph OData JSON can make this deserialization
                    // throw before any ApplicationException is built.
                    var error = JsonConvert.DeserializeObject<AzureErrorModel>(content);
                    if (error?.OdataError?.Message != null && !string.IsNullOrEmpty(error.OdataError.Message.Value))
                    {
                        throw new ApplicationException(error.OdataError.Message.Value);
                    }

                    // Falls back to the raw body when no OData message is present.
                    throw new ApplicationException("Error Calling the Graph API: " + JsonConvert.SerializeObject(content, Formatting.Indented));
                }

                // Success bodies that are empty deserialize to null. The string-returning callers
                // rely on this to report success.
                return JsonConvert.DeserializeObject<TModel>(response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        ///     Sets the user properties.
        /// </summary>
        /// <param name="user">The user.</param>
        public void SetUserProperties(UserModel user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // Username and Email are derived from the first sign-in name and the first other mail.
            // They are set to empty rather than null when absent, so callers can test with
            // IsNullOrEmpty.
            if (user.SignInNames.Any())
            {
                user.Username = user.SignInNames.First().Value;
            }
            else
            {
                user.Username = string.Empty;
            }

            if (user.OtherMails.Any())
            {
                user.Email = user.OtherMails.First();
            }
            else
            {
                user.Email = string.Empty;
            }
        }

        /// <summary>
        ///     Sets the user properties.
        /// </summary>
        /// <param name="users">The users.</param>
        public void SetUserProperties(IEnumerable<UserModel> users)
        {
            foreach (var user in users)
            {
                SetUserProperties(user);
            }
        }

        /// <summary>
        ///     Updates the group.
        /// </summary>
        /// <param name="group">The group.</param>
        public GroupModel UpdateGroup(GroupModel group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (group.ObjectId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException("group", "Cannot update a group that does not have an existing ObjectId.");
            }

            // The PATCH answers with no body, so the group is re-read to return the server state.
            SendGraphRequest<string>(new HttpMethod("PATCH"), $"groups/{group.ObjectId}", group);
            return GetGroup(group.ObjectId);
        }

        /// <summary>
        ///     Updates the user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="updateGroups">
        ///     if set to <c>true</c>
        ///     [update groups].
        /// </param>
        /// <exception cref="ArgumentNullException">User</exception>
        public UserModel UpdateUser(UserModel user, bool updateGroups = false)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (user.ObjectId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException("user", "Cannot update a user that does not have an existing ObjectId.");
            }

            // Password and creation fields are left out so a PATCH does not touch them. The same
            // non-null requirement applies to the name and title fields as in CreateUser.
            var graphUser = new UserModel
                            {
                                AcceptedEula = user.AcceptedEula,
                                AccountEnabled = user.AccountEnabled,
                                DisplayName = (user.GivenName.Trim() + " " + user.Surname.Trim()).Trim(),
                                GivenName = user.GivenName.Trim(),
                                JobTitle = user.JobTitle.Trim(),
                                Surname = user.Surname.Trim()
                            };
            if (!string.IsNullOrEmpty(user.Email))
            {
                graphUser.OtherMails.Add(user.Email);
            }
            graphUser.SignInNames.Add(new SignInNameModel { Type = "userName", Value = user.Username });

            SendGraphRequest<string>(new HttpMethod("PATCH"), $"users/{user.ObjectId}", graphUser);

            if (updateGroups)
            {
                UpdateUserGroups(user);
            }

            // The user is re-read so that the caller gets the server state with Username and Email
            // set.
            return GetUser(user.ObjectId);
        }

        /// <summary>
        ///     Updates the groups for a specific user based on the user's <see cref="UserModel" /> properties.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <exception cref="System.ArgumentNullException">user</exception>
        public void UpdateUserGroups(UserModel user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (user.ObjectId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException("user", "Cannot update a user that does not have an existing ObjectId.");
            }

            var existingGroupIds = GetGroups(user).Select(group => group.ObjectId)
                                                  .ToList();

            // The desired set is the user type group plus the PHN and practice groups. Both lists
            // must be non-null here, unlike in CreateUser; as there, an empty group id is not added.
            var newGroupIds = new List<Guid> { user.UserTypeGroupId };
            newGroupIds.AddRange(user.PhnGroupIds);
            newGroupIds.AddRange(user.PracticeGroupIds);
            // Membership in this fixed group is never managed through the user model. It is kept
            // if already present, so the removal pass leaves it alone.
            if (existingGroupIds.Contains(new Guid("86a1881f-f9d1-4779-89f6-a67f47f87c48")))
            {
                newGroupIds.Add(new Guid("86a1881f-f9d1-4779-89f6-a67f47f87c48"));
            }

            // Removals happen before additions. Each step is its own request, so a failure leaves
            // membership partly updated.
            foreach (var groupid in existingGroupIds.Where(groupid => !newGroupIds.Contains(groupid)))
            {
                RemoveMember(groupid, user.ObjectId);
            }

            foreach (var groupid in newGroupIds.Where(groupid => groupid != Guid.Empty && !existingGroupIds.Contains(groupid)))
            {
                AddMember(groupid, user.ObjectId);
            }
        }

        /// <summary>
        /// Creates the HTTP client.
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            //Initialize Active Directory Authentication Library (ADAL) and get a token
            var authenticationContext = new AuthenticationContext(Constants.ActiveDirectory.Graph.Instance + _tenant);
            // An app-only token is obtained with client credentials for the Azure AD Graph
            // resource.
            var result = authenticationContext.AcquireTokenAsync(Constants.ActiveDirectory.Graph.Endpoint, new ClientCredential(_clientId, _clientSecret)).Result;

            //Create an HTTP request to the Graph API
            return new HttpClient
                   {
                       BaseAddress = new Uri(Constants.ActiveDirectory.Graph.Endpoint + _tenant + "/"),
                       DefaultRequestHeaders = {Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken)}
                   };
        }
    }
}
