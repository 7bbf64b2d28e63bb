/*
 * Checks a separate static file host on a temporary web root, once at the site root and once under
 * a virtual path. It expects index.html at the root URL and a file with an unknown extension
 * served as is, which ASP.NET Core's static file middleware does not serve by default.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Security.Tests
{
    public class StaticHostTests
    {
        [Theory]
        [InlineData("", "/")]
        [InlineData("/web", "/web/")]
        public async Task ServesIndexAtRootAndUnknownExtensions(string virtualPath, string root)
        {
            var webRoot = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(webRoot, "index.html"), "<p>Startseite</p>");
            File.WriteAllText(Path.Combine(webRoot, "data.xyz"), "roh");

            // The settings point the host at the temporary root and set its virtual path, "" or
            // "/web", which decides the root URL requested below.
            using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("webroot", webRoot).UseSetting("Hosting:VirtualPath", virtualPath));
            var client = factory.CreateClient();

            Assert.Equal("<p>Startseite</p>", await client.GetStringAsync(root));
            var data = await client.GetAsync(root + "data.xyz");
            Assert.Equal(HttpStatusCode.OK, data.StatusCode);
            Assert.Equal("roh", await data.Content.ReadAsStringAsync());
        }
    }
}
