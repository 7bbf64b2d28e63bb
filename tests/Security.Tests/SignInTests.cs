/*
 * Runs the sign-in flow end to end, each test on its own IdMngApp so the identity server's user
 * can hold a different role. An anonymous visit is challenged toward the identity server while the
 * API answers 401 instead of redirecting; signing in as administrator opens the API, and logging
 * out redirects to the end-session endpoint. A user with another role signs in but is refused with
 * 403.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task AdminSignsInThroughTheIdentityServerAndOut()
        {
            using var app = new IdMngApp();
            var anonymous = app.CreateClient();
            var challenge = await anonymous.GetAsync("/");
            Assert.StartsWith("http://localhost/connect/authorize?", challenge.Headers.Location.ToString());
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/users")).StatusCode);

            var admin = await app.SignIn();
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/users")).StatusCode);

            var logout = await admin.GetAsync("/api/logout");
            Assert.StartsWith("http://localhost/connect/endsession?", logout.Headers.Location.ToString());
        }

        [Fact]
        public async Task UserWithoutAdminRoleIsForbidden()
        {
            using var app = new IdMngApp("Verwaltung");
            var user = await app.SignIn();
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/users")).StatusCode);
        }
    }
}
