// Plain stand-in of IdentityManager2's admin host, written for this project.
using System.Collections.Generic;

namespace IdentityManager2.Core.Metadata
{
    public enum PropertyDataType
    {
        String,
        Boolean,
        Password,
        Url
    }

    public class PropertyMetadata
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public PropertyDataType DataType { get; set; }
        public bool Required { get; set; }
    }

    public class UserMetadata
    {
        public bool SupportsCreate { get; set; }
        public bool SupportsDelete { get; set; }
        public bool SupportsClaims { get; set; }
        public IEnumerable<PropertyMetadata> CreateProperties { get; set; }
        public IEnumerable<PropertyMetadata> UpdateProperties { get; set; }
    }

    public class RoleMetadata
    {
        public string RoleClaimType { get; set; }
        public bool SupportsCreate { get; set; }
        public bool SupportsDelete { get; set; }
        public IEnumerable<PropertyMetadata> CreateProperties { get; set; }
        public IEnumerable<PropertyMetadata> UpdateProperties { get; set; }
    }

    public class IdentityManagerMetadata
    {
        public UserMetadata UserMetadata { get; set; }
        public RoleMetadata RoleMetadata { get; set; }
    }
}
