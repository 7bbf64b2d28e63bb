/*
 * Hosts the IdentityManager2 admin UI, authenticating users with a cookie and challenging through
 * OpenID Connect against the configured IdSrv endpoint. It registers identity repository services
 * backed by TdIdentityDbContext. It serves the UI's embedded assets under /assets through
 * LipstickFileSystem, which rewrites selected templates and scripts. ConfigureServices registers
 * the services, and ConfigureApplication builds the request pipeline, where middleware order
 * matters.
 */
using System;
using System.Collections.Generic;
using IdentityManager2.Configuration;

using Microsoft.AspNetCore.Authentication.OpenIdConnect;

using IdentityManager2;
using Telbezo.Utils.Web;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Joonasw.AspNetCore.SecurityHeaders;

namespace Telbezo.Identity.IdMng
{
    public class Program : ProgramBase
    {
        public static void Main(string[] args)
        {
            new Program().Run(args);
        }

        public override void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            base.ConfigureServices(services, configuration);

            // IdSrv:Endpoint is used as the OIDC authority here and as the API base injected into
            // the scripts bundle.
            string idSrv = configuration.GetSection("IdSrv").GetValue<string>("Endpoint");

            // Clearing the map keeps JWT claim names as issued instead of renaming them to long
            // URI claim types.
            JwtSecurityTokenHandler.DefaultInboundClaimTypeMap.Clear();

            services.AddAuthentication().AddCookie("cookie")
                .AddOpenIdConnect("oidc", options =>
                {
                    options.ClientId = "your-oidc-client-id";
                    options.CallbackPath = new Microsoft.AspNetCore.Http.PathString("/signin-oidc");
                    // After the OIDC callback the resulting identity is persisted by the "cookie"
                    // scheme.
                    options.SignInScheme = "cookie";
                    options.Authority = idSrv;
                    // Requests only an id_token from the authorization response, so no code
                    // exchange with the token endpoint takes place.
                    options.ResponseType = "id_token";
                    // Removes the handler's default scopes so that exactly openid and idmgr are
                    // requested.
                    options.Scope.Clear();
                    options.Scope.Add("openid");
                    options.Scope.Add("idmgr");
                    options.MapInboundClaims = false;
                });

            services.AddSingleton<Microsoft.AspNetCore.Http.IHttpContextAccessor, Microsoft.AspNetCore.Http.HttpContextAccessor>();
            services.AddTransient<Telbezo.Identity.Legacy.IAuthenticationContext, Telbezo.Identity.Legacy.HttpContextAuthenticationContext>();

            string cs = configuration.GetConnectionString("TdIdentityDbContext");

            // Created once for the app's lifetime, with its own context built from the same
            // connection string.
            services.AddSingleton(_ => new Telbezo.Identity.Legacy.UserIdAndNames(Telbezo.Identity.Model.TdIdentityDbContext.Create(cs)));

            // Each resolution builds a new IdentityRepository2 with a fresh TdIdentityDbContext.
            // This registration and the next one never share an instance.
            services.AddTransient<Telbezo.Identity.Legacy.IIdentityRepository>(sp =>
            {
                return new Telbezo.Identity.Legacy.IdentityRepository2(
                    Telbezo.Identity.Model.TdIdentityDbContext.Create(cs),
                    sp.GetService<Telbezo.Identity.Legacy.UserIdAndNames>(),
                    new Telbezo.Identity.Legacy.Validation.IdentityOperationValidator(),
                    sp.GetService<Telbezo.Identity.Legacy.IAuthenticationContext>(),
                    sp.GetService <Microsoft.Extensions.Logging.ILogger<Telbezo.Identity.Legacy.IdentityRepository>>());
            });

            services.AddTransient<Telbezo.Identity.Legacy.IIdentityRepository2>(sp =>
            {
                return new Telbezo.Identity.Legacy.IdentityRepository2(
                    Telbezo.Identity.Model.TdIdentityDbContext.Create(cs),
                    sp.GetService<Telbezo.Identity.Legacy.UserIdAndNames>(),
                    new Telbezo.Identity.Legacy.Validation.IdentityOperationValidator(),
                    sp.GetService<Telbezo.Identity.Legacy.IAuthenticationContext>(),
                    sp.GetService<Microsoft.Extensions.Logging.ILogger<Telbezo.Identity.Legacy.IdentityRepository>>());

            });

            services.AddIdentityManager(opt =>
            {
                // "cookie" authenticates requests, "oidc" handles challenges, and sign-out also
                // goes through "oidc". Admin access is tied to the IdentityManagerAdministrator
                // role name.
                opt.SecurityConfiguration = new SecurityConfiguration
                {
                    HostAuthenticationType = "cookie",
                    HostChallengeType = "oidc",
                    AdditionalSignOutType = "oidc",
                    AdminRoleName = "IdentityManagerAdministrator",
                    ShowLoginButton = false,
                };
            });

            services.AddScoped<IIdentityManagerService, IdentityManagerService>();
        }
        public override void ConfigureApplication(Microsoft.AspNetCore.Builder.WebApplication app, Microsoft.Extensions.Configuration.IConfiguration configuration, IServiceProvider services)
        {
            base.ConfigureApplication(app, configuration, services); 
            
            // Scripts and styles are allowed from the app's own origin and inline, which covers
            // inline code in the served templates.
            app.UseCsp(csp =>
            {
                csp.AllowScripts
                    .FromSelf()
                    .AllowUnsafeInline();
                csp.AllowStyles
                    .FromSelf()
                    .AllowUnsafeInline();
            });

            app.Use(async (ctx, next) =>
            {
                // Copies whatever content-security-policy value is on the response when this runs
                // into the x- prefixed header; TryAdd leaves an existing one untouched.
                ctx.Response.Headers.TryAdd("x-content-security-policy", ctx.Response.Headers["content-security-policy"]);
                await next();
            });

            app.Use(async (ctx, next) =>
            {
                // Every request is treated as https, so absolute URLs built from the request, such
                // as the OIDC redirect URI, use https. This has to run before authentication.
                ctx.Request.Scheme = "https";
                await next();
            });

            // Routing, authentication, then authorization: authorization needs the user set by
            // authentication and the endpoint chosen by routing.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();

            string idSrv = configuration.GetSection("IdSrv").GetValue<string>("Endpoint");

            // A trailing slash is ensured before the value is injected as {idSrvApiUrl}. A missing
            // IdSrv:Endpoint throws here.
            if (!idSrv.EndsWith("/")) idSrv += "/";

            // Embedded resources under IdentityManager2.Assets appear as flat dotted names, for
            // example "/Templates.users.edit.html", which is what LipstickFileSystem matches on.
            var fileProvider = new Microsoft.Extensions.FileProviders.EmbeddedFileProvider(typeof(Microsoft.AspNetCore.Builder.IdentityManagerApplicationBuilderExtensions).Assembly, "IdentityManager2.Assets");

            var lipstick = new Lipstick.LipstickFileSystem(fileProvider, idSrv);

            // A request for /assets/Templates.home.html reaches LipstickFileSystem.GetFileInfo as
            // "/Templates.home.html".
            app.UseFileServer(new Microsoft.AspNetCore.Builder.FileServerOptions
            {
                RequestPath = new Microsoft.AspNetCore.Http.PathString("/assets"),
                FileProvider = lipstick,
            });

            app.MapDefaultControllerRoute();
        }
    }
}
