/*
 * Serves the read side of the identity store with Entity Framework Core queries on untracked rows.
 * Most methods filter and project in the database and return empty arrays or null when nothing
 * matches. FindAll instead loads all relevant claims and devices into memory and filters, sorts
 * and pages there. The context and logger are protected so that IdentityRepository2 writes through
 * the same context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telbezo.Identity.Legacy.Model;
using Telbezo.Identity.Model;

namespace Telbezo.Identity.Legacy
{
    /// <summary>
    /// Reads the identity store. Rows are read untracked, so a long-lived instance sees what
    /// other contexts wrote.
    /// </summary>
    public class IdentityRepository : IIdentityRepository
    {
        protected readonly TdIdentityDbContext _context;
        protected readonly ILogger<IdentityRepository> _logger;

        public IdentityRepository(TdIdentityDbContext context, ILogger<IdentityRepository> logger)
        {
            _context = context;
            _logger = logger;
        }

        public async Task<ClaimDTO[]> GetClaims(string subject, string[] types)
        {
            // Ordering by ID returns several values of one type in a stable order. An empty types
            // array matches no rows and gives an empty array.
            return await _context.SubjectClaims.AsNoTracking()
                .Where(x => x.Subject == subject && types.Contains(x.Type))
                .OrderBy(x => x.ID)
                .Select(x => new ClaimDTO(x.Type, x.Value))
                .ToArrayAsync();
        }

        public async Task<string> GetSecret(string subject, string type)
        {
            return await _context.SubjectSecrets.AsNoTracking()
                .Where(x => x.Subject == subject && x.Type == type)
                .Select(x => x.Value)
                .FirstOrDefaultAsync();
        }

        public async Task<TenantDTO> GetTenant(string id)
        {
            return (await QueryTenants(_context.Tenants.Where(x => x.ID == id))).FirstOrDefault();
        }

        public Task<TenantDTO[]> GetTenants()
        {
            return QueryTenants(_context.Tenants.OrderBy(x => x.ID));
        }

        /// <summary>
        /// Deployment is a correlated subquery that takes a "deployment" claim of each tenant
        /// within the same query, and a tenant without one gets null. GetTenant narrows the set
        /// first, so an unknown id gives null.
        /// </summary>
        private Task<TenantDTO[]> QueryTenants(IQueryable<Tenant> tenants)
        {
            return tenants.AsNoTracking()
                .Select(t => new TenantDTO
                {
                    Id = t.ID,
                    Deployment = _context.TenantClaims.Where(c => c.Tenant == t.ID && c.Type == "deployment").Select(c => c.Value).FirstOrDefault()
                })
                .ToArrayAsync();
        }

        public async Task<ClaimDTO[]> GetTenantClaims(string tenant, string[] types)
        {
            return await _context.TenantClaims.AsNoTracking()
                .Where(x => x.Tenant == tenant && types.Contains(x.Type))
                .OrderBy(x => x.ID)
                .Select(x => new ClaimDTO(x.Type, x.Value))
                .ToArrayAsync();
        }

        /// <summary>
        /// Every word of the filter must occur, ignoring case, in the subject id, its "name" or its
        /// "username"; the word "token" instead keeps only subjects that have a device. The
        /// matches are ordered by name, and the page from start holds at most count entries.
        /// </summary>
        public async Task<SubjectFindResult> FindAll(string filter, int start, int count)
        {
            var types = new[] { "name", "username", "tenant", "role" };
            // The rows are ordered by ID, so each group below keeps that order and Name takes the
            // lowest-ID "name" claim. A subject with none of these four claim types is never
            // found, even if it has devices.
            var claims = await _context.SubjectClaims.AsNoTracking().Where(x => types.Contains(x.Type)).OrderBy(x => x.ID).ToListAsync();
            // Both device kinds are merged into one lookup from subject to device ids, with U2F
            // first. Indexing a lookup with an unknown key gives an empty sequence, so the
            // indexing below needs no check.
            var devices = (await _context.U2FDevices.AsNoTracking().ToListAsync()).Cast<Device>()
                .Concat(await _context.Fido2Devices.AsNoTracking().ToListAsync())
                .ToLookup(x => x.Subject, x => x.DeviceId);
            // A null or blank filter gives no words, and All is then true for every subject.
            // Example: "ann token" keeps subjects whose id, name or username contains "ann" in any
            // case and that own a device. The comparison with "token" is exact, so "Token" is
            // searched as text.
            var words = (filter ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);

            var found = claims.GroupBy(x => x.Subject)
                .Where(g => words.All(w => w == "token"
                    ? devices.Contains(g.Key)
                    : g.Where(x => x.Type == "name" || x.Type == "username").Select(x => x.Value).Append(g.Key)
                        .Any(v => v != null && v.Contains(w, StringComparison.OrdinalIgnoreCase))))
                .Select(g => new SubjectFindResultEntry
                {
                    Subject = g.Key,
                    Name = g.Where(x => x.Type == "name").Select(x => x.Value).FirstOrDefault(),
                    Tenants = g.Where(x => x.Type == "tenant").Select(x => x.Value).ToArray(),
                    Roles = g.Where(x => x.Type == "role").Select(x => x.Value).ToArray(),
                    Devices = devices[g.Key].ToArray()
                })
                .OrderBy(x => x.Name)
                .ToArray();

            // Total counts all matches before paging. Example: 25 matches with start 20 and count
            // 10 give 5 entries and Total 25, and a start past the end gives an empty Result.
            return new SubjectFindResult
            {
                Result = found.Skip(start).Take(count).ToArray(),
                Start = start,
                Total = found.Length
            };
        }

        public async Task<DeviceEntry[]> GetU2FDevices(string subject)
        {
            return await _context.U2FDevices.AsNoTracking().Where(x => x.Subject == subject)
                .Select(x => new DeviceEntry { U2fDevice = x })
                .ToArrayAsync();
        }

        public async Task<DeviceEntry[]> GetFido2Devices(string subject)
        {
            return await _context.Fido2Devices.AsNoTracking().Where(x => x.Subject == subject)
                .Select(x => new DeviceEntry { Fido2Device = x })
                .ToArrayAsync();
        }

        public async Task<U2FDeviceCounter[]> GetU2FDeviceCounters(string[] deviceIds)
        {
            return await _context.U2FDeviceCounters.AsNoTracking().Where(x => deviceIds.Contains(x.DeviceID)).ToArrayAsync();
        }

        public async Task<Fido2DeviceCounter[]> GetFido2DeviceCounters(string[] deviceIds)
        {
            return await _context.Fido2DeviceCounters.AsNoTracking().Where(x => deviceIds.Contains(x.DeviceID)).ToArrayAsync();
        }
    }
}
