/*
 * Entity classes mapped by TdIdentityDbContext. Claims and secrets share SubjectValue, whose int
 * ID the repositories order by to keep the values of a type in a stable order. A subject has no
 * row of its own, only these rows and the devices that name it. Tenants are bare ids with their
 * claims in TenantClaim, and devices and counters are keyed by a string device id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Telbezo.Identity.Model
{
    /// <summary>
    /// A type and value that belong to a subject; claims and secrets each have a table of their own.
    /// </summary>
    public abstract class SubjectValue
    {
        public int ID { get; set; }
        public string Subject { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class SubjectClaim : SubjectValue
    {
    }

    public class SubjectSecret : SubjectValue
    {
    }

    public class Tenant
    {
        /// <summary>
        /// Chosen by the caller, and AddTenant adds it only if it is missing.
        /// </summary>
        public string ID { get; set; }
    }

    public class TenantClaim
    {
        public int ID { get; set; }
        public string Tenant { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public abstract class Device
    {
        [Key]
        public string DeviceId { get; set; }
        public string Subject { get; set; }
        public DateTime Created { get; set; }
    }

    public class U2FDevice : Device
    {
    }

    public class Fido2Device : Device
    {
    }

    public abstract class DeviceCounter
    {
        [Key]
        public string DeviceID { get; set; }
        public int Counter { get; set; }
        public DateTime? Date { get; set; }
    }

    public class U2FDeviceCounter : DeviceCounter
    {
    }

    public class Fido2DeviceCounter : DeviceCounter
    {
    }
}
