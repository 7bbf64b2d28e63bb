// Plain stand-in of IdentityManager2's admin host, written for this project.
using System;
using IdentityManager2.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class IdentityManagerServiceCollectionExtensions
    {
        public const string AdminPolicy = "IdentityManagerAdmin";

        public static IServiceCollection AddIdentityManager(this IServiceCollection services, Action<IdentityManagerOptions> setup)
        {
            var options = new IdentityManagerOptions();
            setup?.Invoke(options);
            services.AddSingleton(options);

            var security = options.SecurityConfiguration;
            services.AddAuthorization(auth => auth.AddPolicy(AdminPolicy, policy => policy
                .AddAuthenticationSchemes(security.HostAuthenticationType)
                .RequireAuthenticatedUser()
                .RequireClaim("role", security.AdminRoleName)));

            services.AddControllers().AddApplicationPart(typeof(IdentityManagerServiceCollectionExtensions).Assembly);
            return services;
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    // Intentionally empty: the host only uses this type to locate the assembly that embeds the
    // assets; the endpoints come from the controllers added by AddIdentityManager.
    public static class IdentityManagerApplicationBuilderExtensions
    {
    }
}
