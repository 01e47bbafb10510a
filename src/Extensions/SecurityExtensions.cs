/*
 * Role checks for IPrincipal that accept several role names, a nullable Guid, or a model whose
 * identifier is tested as the role. A null model or a Guid without a value yields false.
 */
using System;
using System.Security.Principal;
using LanraTec.Models.Api;
using LanraTec.Models.Azure;
using LanraTec.Models.Core;

namespace LanraTec.Common.Extensions
{
    public static class SecurityExtensions
    {
        public static bool IsInRole(this IPrincipal principal, params string[] roles)
        {
            // Stops at the first role the principal holds; an empty list returns false.
            foreach (var role in roles)
                if (principal.IsInRole(role))
                    return true;

            return false;
        }

        public static bool IsInRole(this IPrincipal principal, Guid? role)
        {
            if (!role.HasValue)
                return false;

            // A principal in this fixed role passes every Guid check that has a value, before the
            // specific role is tested.
            if (principal.IsInRole("b8c53841-4953-452d-8adf-c07648bf1872"))
                return true;

            // The role is compared as the Guid's default lowercase, hyphenated text.
            return principal.IsInRole(role.ToString());
        }

        public static bool IsInRole(this IPrincipal principal, GroupModel group)
        {
            return group != null && principal.IsInRole(group.ObjectId);
        }

        public static bool IsInRole(this IPrincipal principal, PhnModel phn)
        {
            return phn != null && principal.IsInRole(phn.GraphID);
        }

        public static bool IsInRole(this IPrincipal principal, PracticeModel practice)
        {
            return practice != null && principal.IsInRole(practice.GraphId);
        }
    }
}
