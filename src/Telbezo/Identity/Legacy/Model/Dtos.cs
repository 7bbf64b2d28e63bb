/*
 * Plain shapes that the repositories return, built from entities by the queries. DeviceEntry alone
 * carries an entity itself, read untracked.
 */
using Telbezo.Identity.Model;

namespace Telbezo.Identity.Legacy.Model
{
    public class ClaimDTO
    {
        public ClaimDTO(string type, string value)
        {
            Type = type;
            Value = value;
        }

        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class TenantDTO
    {
        public string Id { get; set; }

        /// <summary>
        /// The tenant's "deployment" claim.
        /// </summary>
        public string Deployment { get; set; }
    }

    /// <summary>
    /// A device of a subject; exactly one of the two is set.
    /// </summary>
    public class DeviceEntry
    {
        public U2FDevice U2fDevice { get; set; }
        public Fido2Device Fido2Device { get; set; }
    }

    public class SubjectFindResultEntry
    {
        public string Subject { get; set; }
        public string Name { get; set; }
        public string[] Tenants { get; set; }
        public string[] Roles { get; set; }
        /// <summary>
        /// Ids of the subject's devices of both kinds, U2F ones first.
        /// </summary>
        public string[] Devices { get; set; }
    }

    public class SubjectFindResult
    {
        /// <summary>
        /// One page of FindAll matches in name order. Start repeats the requested start, and Total
        /// counts all matches.
        /// </summary>
        public SubjectFindResultEntry[] Result { get; set; }
        public int Start { get; set; }
        public int Total { get; set; }
    }
}
