/*
 * Applies administrators' changes to the identity store through the context inherited from
 * IdentityRepository. Each public write stages its removals and additions on the context and ends
 * in Save. Save commits them in one SaveChangesAsync and only then logs the operation, so a
 * failing save throws before anything is logged. Claim writes first pass the validator, which
 * checks a user name against the stored claims through UserIdAndNames.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telbezo.Identity.Legacy.Validation;
using Telbezo.Identity.Model;

namespace Telbezo.Identity.Legacy
{
    /// <summary>
    /// Writes the identity store. Each write is validated, saved and logged with the signed-in
    /// administrator.
    /// </summary>
    public class IdentityRepository2 : IdentityRepository, IIdentityRepository2
    {
        private readonly UserIdAndNames _userIdAndNames;
        private readonly IdentityOperationValidator _validator;
        private readonly IAuthenticationContext _authenticationContext;

        public IdentityRepository2(TdIdentityDbContext context, UserIdAndNames userIdAndNames, IdentityOperationValidator validator,
            IAuthenticationContext authenticationContext, ILogger<IdentityRepository> logger) : base(context, logger)
        {
            _userIdAndNames = userIdAndNames;
            _validator = validator;
            _authenticationContext = authenticationContext;
        }

        public Task<string> GetNewSubjectId()
        {
            // Returns a new GUID in the 32-digit "N" form. Nothing is stored until a claim is
            // written for it.
            return Task.FromResult(Guid.NewGuid().ToString("N"));
        }

        public async Task SetClaim(string subject, string type, string value)
        {
            // Validation comes first, so a user name held by another subject throws before
            // anything is staged.
            _validator.ValidateClaim(_userIdAndNames, subject, type, value);
            await SetValue(_context.SubjectClaims, subject, type, value);
            await Save(nameof(SetClaim), subject, type);
        }

        public async Task AddClaim(string subject, string type, string value)
        {
            _validator.ValidateClaim(_userIdAndNames, subject, type, value);
            // Only the exact type and value pair is checked, so adding it twice keeps one row,
            // while another value of the same type adds a second row.
            if (!await _context.SubjectClaims.AnyAsync(x => x.Subject == subject && x.Type == type && x.Value == value))
            {
                _context.SubjectClaims.Add(new SubjectClaim { Subject = subject, Type = type, Value = value });
            }
            await Save(nameof(AddClaim), subject, type);
        }

        public async Task RemoveClaim(string subject, string type, string value)
        {
            _context.SubjectClaims.RemoveRange(await _context.SubjectClaims.Where(x => x.Subject == subject && x.Type == type && x.Value == value).ToListAsync());
            await Save(nameof(RemoveClaim), subject, type);
        }

        public async Task SetSecret(string subject, string type, string value)
        {
            // Secrets skip the validator but follow the same single-value rule as claims.
            await SetValue(_context.SubjectSecrets, subject, type, value);
            await Save(nameof(SetSecret), subject, type);
        }

        /// <summary>
        /// Keeps one value of the type: the first existing row is updated in place, so it keeps
        /// its position; an empty value removes them all.
        /// </summary>
        private async Task SetValue<T>(DbSet<T> set, string subject, string type, string value) where T : SubjectValue, new()
        {
            // Example: rows with ID 4 "a" and ID 9 "b", given value "c", leave row 4 holding "c"
            // and delete row 9. Null or "" deletes both rows, and with no rows "c" adds one.
            var existing = await set.Where(x => x.Subject == subject && x.Type == type).OrderBy(x => x.ID).ToListAsync();
            if (string.IsNullOrEmpty(value))
            {
                set.RemoveRange(existing);
            }
            else if (existing.Any())
            {
                // The rows were loaded without AsNoTracking, so the context tracks this change and
                // SaveChangesAsync writes it as an update.
                existing[0].Value = value;
                set.RemoveRange(existing.Skip(1));
            }
            else
            {
                set.Add(new T { Subject = subject, Type = type, Value = value });
            }
        }

        public async Task AddTenant(string id)
        {
            // An existing id is left alone, but Save still runs and logs.
            if (!await _context.Tenants.AnyAsync(x => x.ID == id))
            {
                _context.Tenants.Add(new Tenant { ID = id });
            }
            await Save(nameof(AddTenant), id, null);
        }

        public async Task RemoveTenant(string id)
        {
            _context.Tenants.RemoveRange(await _context.Tenants.Where(x => x.ID == id).ToListAsync());
            // The tenant's claims are removed in the same save. Subject claims of type "tenant"
            // that name it are not touched.
            _context.TenantClaims.RemoveRange(await _context.TenantClaims.Where(x => x.Tenant == id).ToListAsync());
            await Save(nameof(RemoveTenant), id, null);
        }

        /// <summary>
        /// Replaces the tenant's claims of the type; a "feature" value is split at ";" into one
        /// claim a feature. An empty value removes them.
        /// </summary>
        public async Task SetTenantClaim(string tenant, string type, string value)
        {
            _context.TenantClaims.RemoveRange(await _context.TenantClaims.Where(x => x.Tenant == tenant && x.Type == type).ToListAsync());
            if (!string.IsNullOrEmpty(value))
            {
                // Example: type "feature" with " a; b;;c " gives the claims "a", "b" and "c". Any
                // other type stores the whole value as one claim.
                var values = type == "feature" ? value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : new[] { value };
                _context.TenantClaims.AddRange(values.Select(x => new TenantClaim { Tenant = tenant, Type = type, Value = x }));
            }
            await Save(nameof(SetTenantClaim), tenant, type);
        }

        /// <summary>
        /// Removes the subject's U2F or Fido2 device with that id.
        /// </summary>
        public async Task RemoveU2FDevice(string subject, string deviceId)
        {
            // Both tables are searched together with the subject, so an id owned by another
            // subject removes nothing.
            _context.U2FDevices.RemoveRange(await _context.U2FDevices.Where(x => x.Subject == subject && x.DeviceId == deviceId).ToListAsync());
            _context.Fido2Devices.RemoveRange(await _context.Fido2Devices.Where(x => x.Subject == subject && x.DeviceId == deviceId).ToListAsync());
            await Save(nameof(RemoveU2FDevice), subject, deviceId);
        }

        public async Task RemoveSubject(string subject)
        {
            _context.SubjectClaims.RemoveRange(await _context.SubjectClaims.Where(x => x.Subject == subject).ToListAsync());
            _context.SubjectSecrets.RemoveRange(await _context.SubjectSecrets.Where(x => x.Subject == subject).ToListAsync());
            _context.U2FDevices.RemoveRange(await _context.U2FDevices.Where(x => x.Subject == subject).ToListAsync());
            _context.Fido2Devices.RemoveRange(await _context.Fido2Devices.Where(x => x.Subject == subject).ToListAsync());
            await Save(nameof(RemoveSubject), subject, null);
        }

        private async Task Save(string operation, string target, string type)
        {
            await _context.SaveChangesAsync();
            // The ?. lets the repository run without an authentication context, and the admin is
            // then logged as null. The Type slot holds null for tenant and subject removals and
            // the device id for RemoveU2FDevice.
            _logger.LogInformation("{Admin}: {Operation} {Target} {Type}", _authenticationContext?.UserName, operation, target, type);
        }
    }
}
