// Stand-in for the sign-in authority (login.microsoftonline.com) and the directory Graph API
// (graph.windows.net, api-version 1.6), reached through the tunnel: the client-credential token
// that ADAL asks for, and an in-memory directory of users, groups and memberships answering the
// calls GraphService makes.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public static class Directory
    {
        private const string Authority = "login.microsoftonline.com";
        private const string Graph = "graph.windows.net";

        private static readonly ConcurrentDictionary<string, bool> Tokens = new ConcurrentDictionary<string, bool>();
        private static readonly ConcurrentDictionary<Guid, JObject> Objects = new ConcurrentDictionary<Guid, JObject>();
        private static readonly ConcurrentDictionary<Guid, HashSet<Guid>> Members = new ConcurrentDictionary<Guid, HashSet<Guid>>();

        public static void Map(WebApplication app, IEnumerable<JObject> seed)
        {
            foreach (var item in seed)
                Objects[(Guid)item["objectId"]] = item;

            app.Use(async (context, next) =>
            {
                if (context.Request.Host.Host == Authority)
                    Console.WriteLine($"authority: {context.Request.Method} {context.Request.Path}{context.Request.QueryString}");
                // Tokens are kept until the process ends and checked only for presence. So in this
                // stub a token stays accepted past the 3600 seconds it advertises, unlike the real
                // Graph API, which rejects expired tokens.
                if (context.Request.Host.Host == Graph && !Tokens.ContainsKey(context.Request.Headers.Authorization.ToString().Replace("Bearer ", "")))
                {
                    await Error(context, 401, "Authentication_MissingOrMalformed", "Access Token missing or malformed.").ExecuteAsync(context);
                    return;
                }
                await next();
            });

            app.MapGet("/common/discovery/instance", (HttpContext context) => Results.Json(new Dictionary<string, object>
            {
                ["tenant_discovery_endpoint"] = $"https://{Authority}/common/.well-known/openid-configuration",
                ["api-version"] = "1.1",
                ["metadata"] = new[] { new Dictionary<string, object> { ["preferred_network"] = Authority, ["preferred_cache"] = Authority, ["aliases"] = new[] { Authority } } }
            })).RequireHost(Authority);

            app.MapPost("/{tenant}/oauth2/token", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                // Any non-empty client id and secret get a token here. The real sign-in authority
                // issues one only for a registered application whose secret matches.
                if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
                    return Results.Json(new Dictionary<string, string> { ["error"] = "invalid_client", ["error_description"] = "Client credentials are required." }, statusCode: 401);

                var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                Tokens[token] = true;
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return Results.Json(new Dictionary<string, string>
                {
                    ["token_type"] = "Bearer", ["expires_in"] = "3600", ["ext_expires_in"] = "3600", ["expires_on"] = (now + 3600).ToString(),
                    ["not_before"] = now.ToString(), ["resource"] = form["resource"], ["access_token"] = token
                });
            }).RequireHost(Authority);

            foreach (var kind in new[] { "users", "groups" })
            {
                app.MapPost($"/{{tenant}}/{kind}", async (HttpContext context) =>
                {
                    var item = await Body(context);
                    var id = Guid.NewGuid();
                    item["objectId"] = id;
                    item["objectType"] = kind == "users" ? "User" : "Group";
                    item.Remove("passwordProfile");
                    Objects[id] = item;
                    return Json(item, 201);
                }).RequireHost(Graph);

                app.MapGet($"/{{tenant}}/{kind}", (HttpContext context) =>
                {
                    var items = Objects.Values.Where(item => Type(item) == kind).Where(Filter(context.Request.Query["$filter"]));
                    return Json(new JObject { ["value"] = new JArray(items) });
                }).RequireHost(Graph);

                app.MapGet($"/{{tenant}}/{kind}/{{id:guid}}", (HttpContext context, Guid id) => Find(id, kind, out var item) ? Json(item) : NotFound(context, id)).RequireHost(Graph);

                app.MapPatch($"/{{tenant}}/{kind}/{{id:guid}}", async (HttpContext context, Guid id) =>
                {
                    if (!Find(id, kind, out var item))
                        return NotFound(context, id);
                    var changes = await Body(context);
                    changes.Remove("objectId");
                    // As on create, a passwordProfile in the body is dropped, so this stub never
                    // sets or keeps a password. The real Graph API applies the new password given
                    // in it.
                    changes.Remove("passwordProfile");
                    lock (item)
                        item.Merge(changes, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                    return Results.NoContent();
                }).RequireHost(Graph);

                app.MapDelete($"/{{tenant}}/{kind}/{{id:guid}}", (HttpContext context, Guid id) =>
                {
                    if (!Find(id, kind, out _))
                        return NotFound(context, id);
                    Objects.TryRemove(id, out _);
                    Members.TryRemove(id, out _);
                    foreach (var members in Members.Values)
                        lock (members)
                            members.Remove(id);
                    return Results.NoContent();
                }).RequireHost(Graph);
            }

            app.MapGet("/{tenant}/directoryObjects/{id:guid}/{type?}", (HttpContext context, Guid id) => Objects.TryGetValue(id, out var item) ? Json(item) : NotFound(context, id)).RequireHost(Graph);

            app.MapPost("/{tenant}/groups/{id:guid}/$links/members", async (HttpContext context, string tenant, Guid id) =>
            {
                var link = await Body(context);
                var member = Regex.Match((string)link["url"] ?? "", @"directoryObjects/([0-9a-fA-F-]{36})");
                if (!Find(id, "groups", out _))
                    return NotFound(context, id);
                if (!member.Success || !Objects.ContainsKey(Guid.Parse(member.Groups[1].Value)))
                    return Error(context, 404, "Request_ResourceNotFound", $"Resource '{link["url"]}' does not exist or one of its queried reference-property objects are not present.");
                var members = Members.GetOrAdd(id, _ => new HashSet<Guid>());
                lock (members)
                    if (!members.Add(Guid.Parse(member.Groups[1].Value)))
                        return Error(context, 400, "Request_BadRequest", "One or more added object references already exist for the following modified properties: 'members'.");
                return Results.NoContent();
            }).RequireHost(Graph);

            app.MapGet("/{tenant}/groups/{id:guid}/$links/members", (HttpContext context, string tenant, Guid id) =>
            {
                if (!Find(id, "groups", out _))
                    return NotFound(context, id);
                var members = Members.GetOrAdd(id, _ => new HashSet<Guid>());
                lock (members)
                    return Links(tenant, members.Where(Objects.ContainsKey));
            }).RequireHost(Graph);

            app.MapDelete("/{tenant}/groups/{id:guid}/$links/members/{member:guid}", (HttpContext context, Guid id, Guid member) =>
            {
                var members = Members.GetOrAdd(id, _ => new HashSet<Guid>());
                lock (members)
                    return members.Remove(member) ? Results.NoContent() : NotFound(context, member);
            }).RequireHost(Graph);

            app.MapGet("/{tenant}/users/{id:guid}/$links/memberOf", (HttpContext context, string tenant, Guid id) =>
            {
                if (!Find(id, "users", out _))
                    return NotFound(context, id);
                return Links(tenant, Members.Where(group => { lock (group.Value) return group.Value.Contains(id); }).Select(group => group.Key).Where(Objects.ContainsKey));
            }).RequireHost(Graph);
        }

        private static string Type(JObject item) => (string)item["objectType"] == "User" ? "users" : "groups";

        private static bool Find(Guid id, string kind, out JObject item) => Objects.TryGetValue(id, out item) && Type(item) == kind;

        /// <summary>
        /// The two filters GetUsers sends: a sign-in name, or names, job title and sign-in name
        /// starting with the text.
        /// </summary>
        private static Func<JObject, bool> Filter(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return item => true;

            var text = Regex.Match(filter, @"'((?:[^']|'')*)'").Groups[1].Value.Replace("''", "'");
            bool SignInName(JObject item) => (item["signInNames"] as JArray ?? new JArray()).Any(name => string.Equals((string)name["value"], text, StringComparison.OrdinalIgnoreCase));
            // Only a startswith filter is told apart. Any other $filter, whatever property it
            // names, matches its quoted text against sign-in names, whereas the real Graph API
            // filters on the property named.
            if (!filter.StartsWith("startswith"))
                return SignInName;
            return item => SignInName(item) || new[] { "givenName", "surname", "jobTitle" }.Any(field => ((string)item[field] ?? "").StartsWith(text, StringComparison.OrdinalIgnoreCase));
        }

        private static IResult Links(string tenant, IEnumerable<Guid> ids) => Json(new JObject
        {
            ["value"] = new JArray(ids.Select(id => new JObject { ["url"] = $"https://{Graph}/{tenant}/directoryObjects/{id}/Microsoft.DirectoryServices.{Objects[id]["objectType"]}" }))
        });

        private static async Task<JObject> Body(HttpContext context)
        {
            using var reader = new StreamReader(context.Request.Body);
            return JObject.Parse(await reader.ReadToEndAsync());
        }

        private static IResult Json(JToken value, int status = 200) => Results.Content(value.ToString(Formatting.None), "application/json", null, status);

        private static IResult NotFound(HttpContext context, Guid id) =>
            Error(context, 404, "Request_ResourceNotFound", $"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");

        private static IResult Error(HttpContext context, int status, string code, string message) =>
            Json(new JObject { ["odata.error"] = new JObject { ["code"] = code, ["message"] = new JObject { ["lang"] = "en", ["value"] = message } } }, status);
    }
}
