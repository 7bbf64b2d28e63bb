using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IdentityManager2;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests
{
    /// <summary>
    /// The identity manager on a temporary SQLite file, signing in through the identity server
    /// stand-in, whose user holds the given role.
    /// </summary>
    public sealed class IdMngApp : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, formatted "N" as 32 hex digits without hyphens, keeps every
        /// fixture on its own database file, e.g. Data Source=/tmp/&lt;32 hex digits&gt;.db.
        /// </summary>
        public readonly string ConnectionString = $"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))}.db";
        public readonly WebApplicationFactory<IdSrv.Program> IdSrv;
        public readonly WebApplicationFactory<Telbezo.Identity.IdMng.Program> App;

        /// <summary>
        /// xUnit builds class fixtures through this parameterless constructor, so shared fixtures
        /// sign in as administrator; SignInTests passes another role to the internal constructor.
        /// </summary>
        public IdMngApp() : this("IdentityManagerAdministrator")
        {
        }

        internal IdMngApp(string role)
        {
            IdSrv = new WebApplicationFactory<IdSrv.Program>().WithWebHostBuilder(b => b.UseSetting("User:Role", role));
            App = new WebApplicationFactory<Telbezo.Identity.IdMng.Program>().WithWebHostBuilder(b =>
            {
                b.UseSetting("ConnectionStrings:TdIdentityDbContext", ConnectionString);
                b.UseSetting("IdSrv:Endpoint", "http://localhost/");
                b.ConfigureServices(s => s.Configure<OpenIdConnectOptions>("oidc", o => o.BackchannelHttpHandler = IdSrv.Server.CreateHandler()));
            });
        }

        /// <summary>
        /// Redirects are not followed so tests can read each Location header; the https base lets
        /// cookies marked Secure be sent back during the sign-in round trip.
        /// </summary>
        public HttpClient CreateClient() =>
            App.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri("https://localhost") });

        /// <summary>
        /// Follows the challenge of "/" to the identity server and posts its form back, as a browser would.
        /// </summary>
        public async Task<HttpClient> SignIn()
        {
            var client = CreateClient();
            var challenge = await client.GetAsync("/");
            // The challenge Location is the identity server's authorize URL, fetched with that
            // server's own client; the hidden inputs of the returned form are collected by name
            // and HTML-decoded.
            var form = await IdSrv.CreateClient().GetStringAsync(challenge.Headers.Location);
            var fields = Regex.Matches(form, "name=\"(\\w+)\" value=\"([^\"]*)\"")
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            var action = WebUtility.HtmlDecode(Regex.Match(form, "action=\"([^\"]*)\"").Groups[1].Value);
            // The manager's client posts the form, so cookies set at the challenge go along; a
            // completed callback answers with a redirect, and anything else is reported with its
            // body.
            var back = await client.PostAsync(action, new FormUrlEncodedContent(fields));
            if (back.StatusCode != HttpStatusCode.Redirect)
            {
                throw new InvalidOperationException($"Sign-in failed: {back.StatusCode} {await back.Content.ReadAsStringAsync()}");
            }
            return client;
        }

        /// <summary>
        /// Each call resolves the service from a new scope, bypassing HTTP and its authorization
        /// policy.
        /// </summary>
        public IIdentityManagerService Service() => App.Services.CreateScope().ServiceProvider.GetRequiredService<IIdentityManagerService>();

        public void Dispose()
        {
            App.Dispose();
            IdSrv.Dispose();
        }
    }
}
