/*
 * Splits access to the identity store into a reading contract and a writing one that extends it.
 * Code that only reads can depend on the smaller interface, while IdentityRepository2 serves both.
 * Subjects and tenants are named by string ids, and claims come back as type and value pairs.
 */
using System.Threading.Tasks;
using Telbezo.Identity.Legacy.Model;
using Telbezo.Identity.Model;

namespace Telbezo.Identity.Legacy
{
    /// <summary>
    /// Reads subjects, tenants and devices from the identity store.
    /// </summary>
    public interface IIdentityRepository
    {
        Task<ClaimDTO[]> GetClaims(string subject, string[] types);
        Task<string> GetSecret(string subject, string type);
        Task<TenantDTO> GetTenant(string id);
        Task<TenantDTO[]> GetTenants();
        Task<ClaimDTO[]> GetTenantClaims(string tenant, string[] types);
        Task<SubjectFindResult> FindAll(string filter, int start, int count);
        Task<DeviceEntry[]> GetU2FDevices(string subject);
        Task<DeviceEntry[]> GetFido2Devices(string subject);
        Task<U2FDeviceCounter[]> GetU2FDeviceCounters(string[] deviceIds);
        Task<Fido2DeviceCounter[]> GetFido2DeviceCounters(string[] deviceIds);
    }

    /// <summary>
    /// Writes to the identity store.
    /// </summary>
    public interface IIdentityRepository2 : IIdentityRepository
    {
        Task<string> GetNewSubjectId();
        /// <summary>
        /// In IdentityRepository2, Set keeps a single value of the type, while Add appends a pair
        /// that is not yet stored. Both refuse a user name that another subject already holds.
        /// </summary>
        Task SetClaim(string subject, string type, string value);
        Task AddClaim(string subject, string type, string value);
        Task RemoveClaim(string subject, string type, string value);
        Task SetSecret(string subject, string type, string value);
        Task AddTenant(string id);
        Task RemoveTenant(string id);
        Task SetTenantClaim(string tenant, string type, string value);
        Task RemoveU2FDevice(string subject, string deviceId);
        Task RemoveSubject(string subject);
    }
}
