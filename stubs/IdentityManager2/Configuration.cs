// Plain stand-in of IdentityManager2's admin host, written for this project.
namespace IdentityManager2.Configuration
{
    // Scheme names as registered by the host; an admin carries the claim "role" = AdminRoleName.
    public class SecurityConfiguration
    {
        public string HostAuthenticationType { get; set; }
        public string HostChallengeType { get; set; }
        public string AdditionalSignOutType { get; set; }
        public string AdminRoleName { get; set; }
        public bool ShowLoginButton { get; set; }
    }

    public class IdentityManagerOptions
    {
        public SecurityConfiguration SecurityConfiguration { get; set; } = new SecurityConfiguration();
    }
}
