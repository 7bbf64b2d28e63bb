/*
 * Exercises the identity manager against one shared IdMngApp: xUnit hands the same fixture, and so
 * the same database, to every test in this class, which is why each test works on its own names.
 * The first test drives the HTTP API with a signed-in client, the middle three call
 * IIdentityManagerService from the container, and the last checks assets, headers and metadata
 * over HTTP. The expectations pin down how values are normalized, how U2F devices appear as claims
 * and how tenants map onto roles.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using IdentityManager2.Core;
using Telbezo.Identity.Model;
using Xunit;

namespace Security.Tests
{
    public class IdMngTests : IClassFixture<IdMngApp>
    {
        private readonly IdMngApp _app;

        public IdMngTests(IdMngApp app)
        {
            _app = app;
        }

        /// <summary>
        /// Pairs the arguments in order, e.g. ("a", "1", "b", "2") gives a=1 and b=2; an odd count
        /// leaves a one-element chunk and x[1] throws.
        /// </summary>
        private static PropertyValue[] Props(params string[] typesAndValues) =>
            typesAndValues.Chunk(2).Select(x => new PropertyValue { Type = x[0], Value = x[1] }).ToArray();

        /// <summary>
        /// Single throws when the property is missing or listed twice, so each lookup also checks
        /// that the type appears exactly once.
        /// </summary>
        private static string Prop(UserDetail user, string type) => user.Properties.Single(x => x.Type == type).Value;

        [Fact]
        public async Task PersonIsCreatedViewedQueriedAndDeletedThroughTheApi()
        {
            var admin = await _app.SignIn();
            var created = await admin.PostAsJsonAsync("/api/users", Props("family_name", "Lehner", "given_name", "Eva", "username", "elehner"));
            // The new subject is read from the CreateResult JSON and used for all later calls.
            string subject = (await created.Content.ReadFromJsonAsync<CreateResult>()).Subject;

            var user = await admin.GetFromJsonAsync<UserDetail>($"/api/users/{subject}");
            // Name is expected as family name, a space, then given name.
            Assert.Equal("Lehner Eva", user.Name);
            Assert.Equal("elehner", user.Username);
            // The lowercase filter still matches "Lehner"; Assert.Single fails if any other
            // subject in the shared database matched as well.
            var found = await admin.GetFromJsonAsync<QueryResult<UserSummary>>("/api/users?filter=lehner");
            Assert.Equal(subject, Assert.Single(found.Items).Subject);

            // Deletion answers 204 No Content, after which the same query reports a Total of 0.
            Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/users/{subject}")).StatusCode);
            Assert.Equal(0, (await admin.GetFromJsonAsync<QueryResult<UserSummary>>("/api/users?filter=lehner")).Total);
        }

        [Fact]
        public async Task SetPropertyNormalizesEachKindOfValue()
        {
            // The tool runs under a German culture, which FormatDateTime tries first.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-AT");
            var svc = _app.Service();
            string s = (await svc.CreateUserAsync(Props("family_name", "Gruber", "given_name", "Max"))).Result.Subject;
            await svc.SetUserPropertyAsync(s, "password", "geheim");
            // Under de-AT "3.7.1990" reads as day.month.year, so the expected stored form is
            // 1990-07-03.
            await svc.SetUserPropertyAsync(s, "birthdate", "3.7.1990");
            await svc.SetUserPropertyAsync(s, "q", "xyz");
            await svc.SetUserPropertyAsync(s, "gbr", " 42 ");
            await svc.SetUserPropertyAsync(s, "yubikey_identity", "abcdefghijklmnop, abcdefghijklxyz, kurz");
            await svc.SetUserPropertyAsync(s, "Auszubildend", "true");
            await svc.SetUserPropertyAsync(s, "Verwaltung", "ja");
            await svc.SetUserPropertyAsync(s, "given_name", "Moritz");

            var user = (await svc.GetUserAsync(s)).Result;
            // Expected: a set password reads back only as "...", the unknown q value "xyz" becomes
            // empty, gbr is trimmed, and the boolean text "ja" reads as "false".
            Assert.Equal("...", Prop(user, "password"));
            Assert.Equal("1990-07-03", Prop(user, "birthdate"));
            Assert.Equal("", Prop(user, "q"));
            Assert.Equal("42", Prop(user, "gbr"));
            // Of the three entries only "abcdefghijkl" is expected back, the 12 characters the two
            // longer entries share; "kurz" does not appear.
            Assert.Equal("abcdefghijkl", Prop(user, "yubikey_identity"));
            Assert.Equal("true", Prop(user, "Auszubildend"));
            Assert.Equal("false", Prop(user, "Verwaltung"));
            // Changing given_name alone is expected to rebuild Name from both name parts.
            Assert.Equal("Gruber Moritz", user.Name);

            await svc.SetUserPropertyAsync(s, "q", "dgkp");
            await svc.SetUserPropertyAsync(s, "password", "");
            await svc.SetUserPropertyAsync(s, "Auszubildend", "false");
            user = (await svc.GetUserAsync(s)).Result;
            // Unlike "xyz", "dgkp" is accepted and stored in upper case; setting an empty password
            // removes it, so its value reads back as null.
            Assert.Equal("DGKP", Prop(user, "q"));
            Assert.Null(Prop(user, "password"));
            Assert.Equal("false", Prop(user, "Auszubildend"));
        }

        [Fact]
        public async Task ClaimsAndTokensAreAddedAndRemoved()
        {
            var svc = _app.Service();
            string s = (await svc.CreateUserAsync(Props("family_name", "Wolf", "given_name", "Ida"))).Result.Subject;
            await svc.AddUserClaimAsync(s, "tenant", "t1");
            Assert.Contains((await svc.GetUserAsync(s)).Result.Claims, x => x.Type == "tenant" && x.Value == "t1");
            await svc.RemoveUserClaimAsync(s, "tenant", "t1");
            Assert.DoesNotContain((await svc.GetUserAsync(s)).Result.Claims, x => x.Type == "tenant");

            // The device is written through a separate context straight into the table, so the
            // service must pick up rows it did not write itself.
            using (var db = TdIdentityDbContext.Create(_app.ConnectionString))
            {
                db.U2FDevices.Add(new U2FDevice { DeviceId = "DB6E991CA887140F", Subject = s, Created = new DateTime(2021, 9, 2) });
                db.SaveChanges();
            }
            // The device appears as a u2ftoken claim built from the creation date, the quoted
            // device id and a fixed German note.
            var token = Assert.Single((await svc.GetUserAsync(s)).Result.Claims, x => x.Type == "u2ftoken").Value;
            Assert.Equal("2021-09-02: 'DB6E991CA887140F' (Noch nicht verwendet)", token);
            // Every word of the filter must match: "token" selects subjects that have a device and
            // "wolf" the name.
            Assert.Equal(s, Assert.Single((await svc.QueryUsersAsync("token wolf", 0, 10)).Result.Items).Subject);

            await svc.RemoveUserClaimAsync(s, "u2ftoken", token);
            Assert.DoesNotContain((await svc.GetUserAsync(s)).Result.Claims, x => x.Type == "u2ftoken");
            // A second removal given only the bare device id must throw InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => svc.RemoveUserClaimAsync(s, "u2ftoken", "DB6E991CA887140F"));
        }

        [Fact]
        public async Task TenantsAreCreatedViewedQueriedConfiguredAndDeleted()
        {
            var svc = _app.Service();
            // Roles stand for tenants; the Name property becomes the role's subject, which the
            // later calls use.
            await svc.CreateRoleAsync(Props("Name", "deployment_prod"));
            await svc.SetRolePropertyAsync("deployment_prod", "feature", "A;B");
            await svc.CreateRoleAsync(Props("Name", "kunde1"));
            await svc.SetRolePropertyAsync("kunde1", "deployment", "prod");
            await svc.SetRolePropertyAsync("kunde1", "feature", "a; C ;D");

            var deployment = (await svc.GetRoleAsync("deployment_prod")).Result;
            // A role named deployment_ plus a suffix is expected to carry endpoint, feature and
            // squirrelurl, a plain tenant only deployment and feature, each in this order.
            Assert.Equal(new[] { "endpoint", "feature", "squirrelurl" }, deployment.Properties.Select(x => x.Type));
            Assert.Equal("A;B", deployment.Properties.Single(x => x.Type == "feature").Value);
            var tenant = (await svc.GetRoleAsync("kunde1")).Result;
            Assert.Equal(new[] { "deployment", "feature" }, tenant.Properties.Select(x => x.Type));
            // "a; C ;D" comes back as "C;D": entries are trimmed and rejoined with ";", and "a" is
            // not kept.
            Assert.Equal("C;D", tenant.Properties.Single(x => x.Type == "feature").Value);

            var found = (await svc.QueryRolesAsync("KUNDE", 0, 10)).Result;
            // The uppercase filter matches kunde1 but not deployment_prod, and the summary's
            // Description carries the tenant's deployment.
            Assert.Equal("prod", Assert.Single(found.Items).Description);

            await svc.DeleteRoleAsync("kunde1");
            // A missing role gives a failed result instead of an exception, while an empty name on
            // create throws.
            Assert.False((await svc.GetRoleAsync("kunde1")).IsSuccess);
            await Assert.ThrowsAsync<InvalidOperationException>(() => svc.CreateRoleAsync(Props("Name", "")));
        }

        [Fact]
        public async Task MetadataAssetsAndSecurityHeadersAreServed()
        {
            // An anonymous client is used, so the assets must be served without sign-in.
            var client = _app.CreateClient();
            var navbar = await client.GetAsync("/assets/Templates.navbar.html");
            Assert.Contains("Alle Personen", await navbar.Content.ReadAsStringAsync());
            // Both directives come from the UseCsp setup; the legacy x-content-security-policy
            // header must carry the same value.
            Assert.Equal("script-src 'self' 'unsafe-inline'; style-src 'self' 'unsafe-inline'", navbar.Headers.GetValues("Content-Security-Policy").Single());
            Assert.Equal(navbar.Headers.GetValues("Content-Security-Policy"), navbar.Headers.GetValues("x-content-security-policy"));

            var script = await client.GetStringAsync("/assets/Scripts.Bundle.js");
            // The bundle is expected to have the IdSrv:Endpoint setting written into it, along
            // with German texts.
            Assert.Contains("idm.idSrvApiUrl = \"http://localhost/\";", script);
            Assert.Contains("Die Person wurde gelöscht.", script);

            // The metadata at /api needs a signed-in administrator and is serialized with
            // camelCase names.
            var metadata = await (await _app.SignIn()).GetStringAsync("/api");
            Assert.Contains("\"roleClaimType\":\"tenant\"", metadata);
            Assert.Contains("\"name\":\"Kennwort\"", metadata);
        }
    }
}
