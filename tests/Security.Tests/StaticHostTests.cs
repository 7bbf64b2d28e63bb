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
        [Fact]
        public async Task ServesIndexAtRootAndUnknownExtensions()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(root, "index.html"), "<p>Startseite</p>");
            File.WriteAllText(Path.Combine(root, "data.xyz"), "roh");

            using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("webroot", root));
            var client = factory.CreateClient();

            Assert.Equal("<p>Startseite</p>", await client.GetStringAsync("/"));
            var data = await client.GetAsync("/data.xyz");
            Assert.Equal(HttpStatusCode.OK, data.StatusCode);
            Assert.Equal("roh", await data.Content.ReadAsStringAsync());
        }
    }
}
