/*
 * Tests the repository directly against SQLite, without a web host. xUnit creates a new instance
 * for every test, so each test gets a fresh database file and a repository built by hand from two
 * contexts on it. AddDevices writes through a third context, so the repository must see rows saved
 * elsewhere. The last test checks the password hash format on its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Telbezo.Identity.Legacy;
using Telbezo.Identity.Legacy.Validation;
using Telbezo.Identity.Model;
using Xunit;

namespace Security.Tests
{
    public class RepositoryTests
    {
        private readonly string _cs = $"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))}.db";
        private readonly IdentityRepository2 _repo;

        public RepositoryTests()
        {
            // The HttpContextAccessor has no current request here, since no web host is running.
            _repo = new IdentityRepository2(TdIdentityDbContext.Create(_cs), new UserIdAndNames(TdIdentityDbContext.Create(_cs)),
                new IdentityOperationValidator(), new HttpContextAuthenticationContext(new HttpContextAccessor()),
                NullLogger<IdentityRepository>.Instance);
        }

        /// <summary>
        /// Taking the base type lets one call mix U2F and FIDO2 devices; AddRange files each by its
        /// runtime type.
        /// </summary>
        private void AddDevices(params Device[] devices)
        {
            using var db = TdIdentityDbContext.Create(_cs);
            db.AddRange(devices);
            db.SaveChanges();
        }

        [Fact]
        public async Task FindAllMatchesEveryWordPagesAndFiltersTokens()
        {
            await _repo.SetClaim("s1", "name", "Meier Anna");
            await _repo.SetClaim("s2", "name", "Meier Bert");
            await _repo.SetClaim("s2", "username", "bmeier");
            await _repo.AddClaim("s2", "tenant", "t1");
            await _repo.SetClaim("s3", "name", "Huber Carl");
            AddDevices(new U2FDevice { DeviceId = "D1", Subject = "s3", Created = DateTime.Now });

            // Start 1 and count 1 over the two Meier matches skip "Meier Anna" and return s2,
            // while Total still counts both; the result carries s2's tenant.
            var page = await _repo.FindAll("meier", 1, 1);
            Assert.Equal(2, page.Total);
            Assert.Equal("s2", Assert.Single(page.Result).Subject);
            Assert.Equal(new[] { "t1" }, page.Result[0].Tenants);

            // Every word must match somewhere, case-insensitively: "meier" hits both names, "bmei"
            // only s2's username.
            Assert.Equal("s2", Assert.Single((await _repo.FindAll("MEIER BMEI", 0, 10)).Result).Subject);
            // No subject matches both words, so the result is empty.
            Assert.Empty((await _repo.FindAll("meier carl", 0, 10)).Result);

            // "token" selects subjects that own a device and lists their device ids.
            var tokens = await _repo.FindAll("token", 0, 10);
            Assert.Equal(new[] { "D1" }, Assert.Single(tokens.Result).Devices);
        }

        [Fact]
        public async Task ClaimsAreSetInPlaceRemovedWhenEmptyAndAddedOnce()
        {
            await _repo.SetClaim("s1", "family_name", "Meier");
            await _repo.SetClaim("s1", "given_name", "Anna");
            await _repo.SetClaim("s1", "family_name", "Huber");
            // The second family_name replaces the first rather than adding a claim, and values
            // come back in the order of the requested types.
            Assert.Equal(new[] { "Huber", "Anna" }, (await _repo.GetClaims("s1", new[] { "family_name", "given_name" })).Select(x => x.Value));

            await _repo.SetClaim("s1", "given_name", "");
            // An empty value deletes the claim, leaving only family_name.
            Assert.Single(await _repo.GetClaims("s1", new[] { "family_name", "given_name" }));

            await _repo.AddClaim("s1", "role", "Verwaltung");
            await _repo.AddClaim("s1", "role", "Verwaltung");
            // Adding the same type and value twice stores it once.
            Assert.Single(await _repo.GetClaims("s1", new[] { "role" }));
            await _repo.RemoveClaim("s1", "role", "Verwaltung");
            Assert.Empty(await _repo.GetClaims("s1", new[] { "role" }));
        }

        [Fact]
        public async Task TenantFeaturesAreSplitAndDeploymentIsCarried()
        {
            await _repo.AddTenant("t1");
            await _repo.SetTenantClaim("t1", "feature", "a; b;");
            await _repo.SetTenantClaim("t1", "deployment", "prod");
            // "a; b;" is split on ";", trimmed and its empty tail dropped, giving one claim per
            // feature.
            Assert.Equal(new[] { "a", "b" }, (await _repo.GetTenantClaims("t1", new[] { "feature" })).Select(x => x.Value));
            // The deployment claim surfaces as the tenant's Deployment.
            Assert.Equal("prod", Assert.Single(await _repo.GetTenants()).Deployment);

            await _repo.RemoveTenant("t1");
            Assert.Null(await _repo.GetTenant("t1"));
            // Removing the tenant also removes its claims.
            Assert.Empty(await _repo.GetTenantClaims("t1", new[] { "feature", "deployment" }));
        }

        [Fact]
        public async Task DevicesAndSubjectsAreRemoved()
        {
            await _repo.SetClaim("s1", "name", "Meier Anna");
            await _repo.SetSecret("s1", "password", "x");
            AddDevices(new U2FDevice { DeviceId = "D1", Subject = "s1" }, new U2FDevice { DeviceId = "D2", Subject = "s1" },
                new Fido2Device { DeviceId = "#F1", Subject = "s1" });

            await _repo.RemoveU2FDevice("s1", "D1");
            // The FIDO2 id goes through the same removal method and that device is expected gone
            // as well; only D2 remains.
            await _repo.RemoveU2FDevice("s1", "#F1");
            Assert.Equal("D2", Assert.Single(await _repo.GetU2FDevices("s1")).U2fDevice.DeviceId);
            Assert.Empty(await _repo.GetFido2Devices("s1"));

            // Removing the subject clears its claims, secrets and U2F devices.
            await _repo.RemoveSubject("s1");
            Assert.Empty(await _repo.GetClaims("s1", new[] { "name" }));
            Assert.Null(await _repo.GetSecret("s1", "password"));
            Assert.Empty(await _repo.GetU2FDevices("s1"));
        }

        [Fact]
        public async Task UsernameOfAnotherSubjectIsRefused()
        {
            await _repo.SetClaim("s1", "username", "anna");
            // Setting a subject's own username again is allowed; only another subject taking it
            // throws.
            await _repo.SetClaim("s1", "username", "anna");
            await Assert.ThrowsAsync<InvalidOperationException>(() => _repo.SetClaim("s2", "username", "anna"));
        }

        [Fact]
        public void PasswordHashVerifiesWithItsOwnSaltAndIterations()
        {
            // The hash string is iterations:salt:hash with salt and hash in Base64; recomputing 32
            // bytes of PBKDF2-SHA256 from the first two parts must give the third.
            var parts = PasswordHash.CreateHash("geheim").Split(':');
            var hash = Rfc2898DeriveBytes.Pbkdf2("geheim", Convert.FromBase64String(parts[1]), int.Parse(parts[0]), HashAlgorithmName.SHA256, 32);
            Assert.Equal(parts[2], Convert.ToBase64String(hash));
            // Two hashes of the same password must differ, as each carries its own salt.
            Assert.NotEqual(PasswordHash.CreateHash("geheim"), PasswordHash.CreateHash("geheim"));
        }
    }
}
