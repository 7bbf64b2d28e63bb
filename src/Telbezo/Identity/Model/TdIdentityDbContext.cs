using Microsoft.EntityFrameworkCore;

namespace Telbezo.Identity.Model
{
    /// <summary>
    /// The identity store on SQLite: claims and secrets of subjects, tenants with their claims,
    /// and the U2F and Fido2 devices of subjects with their usage counters.
    /// </summary>
    public class TdIdentityDbContext : DbContext
    {
        public TdIdentityDbContext(DbContextOptions<TdIdentityDbContext> options) : base(options)
        {
        }

        public DbSet<SubjectClaim> SubjectClaims { get; set; }
        public DbSet<SubjectSecret> SubjectSecrets { get; set; }
        public DbSet<Tenant> Tenants { get; set; }
        public DbSet<TenantClaim> TenantClaims { get; set; }
        public DbSet<U2FDevice> U2FDevices { get; set; }
        public DbSet<Fido2Device> Fido2Devices { get; set; }
        public DbSet<U2FDeviceCounter> U2FDeviceCounters { get; set; }
        public DbSet<Fido2DeviceCounter> Fido2DeviceCounters { get; set; }

        /// <summary>
        /// Opens the store at the connection string, creating its schema when it is missing.
        /// </summary>
        public static TdIdentityDbContext Create(string connectionString)
        {
            var options = new DbContextOptionsBuilder<TdIdentityDbContext>().UseSqlite(connectionString).Options;
            var context = new TdIdentityDbContext(options);
            context.Database.EnsureCreated();
            return context;
        }
    }
}
