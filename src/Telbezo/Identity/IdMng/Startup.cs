/*
 * Configures the ASP.NET Core host for an IdentityManager2 admin interface whose users sign in
 * through an external OpenID Connect server. ConfigureServices registers cookie and OIDC
 * authentication, the identity repositories built over TdIdentityDbContext, and IdentityManager's
 * security settings. Configure then builds the request pipeline in a set order: path base, error
 * handling, security headers and scheme rewriting run before routing and authentication, and the
 * /assets files are served before controller endpoints. Both methods read the "IdSrv:Endpoint"
 * setting, once as the OIDC authority and once as an argument to LipstickFileSystem.
 */
using System;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Razor;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Extensions.Logging;
using IdentityManager2.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Logging;
using Telbezo.Identity.Legacy;
using Telbezo.Identity.Legacy.Validation;
using Telbezo.Identity.Model;
using IdentityManager2;
using Telbezo.Identity.IdMng.Lipstick;

namespace Telbezo.Identity.IdMng
{
    public class Startup
    {
        public Startup(IConfiguration configuration, IWebHostEnvironment env)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            var idSrv = Configuration.GetSection("IdSrv").GetValue<string>("Endpoint");

            // Clearing the default inbound map keeps JWT claim names such as "sub" as issued
            // instead of turning them into long URN claim types; MapInboundClaims = false below
            // does the same for the OIDC handler.
            JwtSecurityTokenHandler.DefaultInboundClaimTypeMap.Clear();
            // The scheme names "cookie" and "oidc" must match the names used in the
            // SecurityConfiguration further down.
            services.AddAuthentication()
                .AddCookie("cookie")
                .AddOpenIdConnect("oidc", options =>
                {
                    options.ClientId = "motile.identity_idm";
                    options.CallbackPath = "/signin-oidc";
                    options.SignInScheme = "cookie";
                    options.Authority = idSrv;
                    // With "id_token" only an identity token is requested, with no authorization
                    // code or access token, so the cookie holds only the claims carried in that
                    // token.
                    options.ResponseType = "id_token";
                    // scopes
                    options.Scope.Clear();
                    // The default scopes were cleared just above, so only openid and idmgr are
                    // requested.
                    options.Scope.Add("openid");
                    options.Scope.Add("idmgr");
                    // For proper Microsoft URN client mapping
                    options.MapInboundClaims = false;
                });

            services.AddTransient<YubiKeyOTPValidator>();

            services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            services.AddTransient<IAuthenticationContext, HttpContextAuthenticationContext>();

            string connectionString = Configuration.GetConnectionString("TdIdentityDbContext");

            // One UserIdAndNames instance, with its own database context, lives for the
            // application's lifetime and is passed to every repository created below.
            services.AddSingleton(_ => new UserIdAndNames(TdIdentityDbContext.Create(connectionString)));
            // Each resolution creates a new TdIdentityDbContext, so no two repository instances
            // share a context. IIdentityRepository and IIdentityRepository2 are both built as
            // IdentityRepository2 with identical arguments.
            services.AddTransient<IIdentityRepository>((sp) =>
            {
                var dbc = TdIdentityDbContext.Create(connectionString);
                return new IdentityRepository2(dbc,
                                               sp.GetService<UserIdAndNames>(),
                                               new IdentityOperationValidator(),
                                               sp.GetService<IAuthenticationContext>(),
                                               sp.GetService<ILogger<IdentityRepository>>());
            });

            services.AddTransient<IIdentityRepository2>((sp) =>
            {
                var dbc = TdIdentityDbContext.Create(connectionString);
                return new IdentityRepository2(dbc,
                                               sp.GetService<UserIdAndNames>(),
                                               new IdentityOperationValidator(),
                                               sp.GetService<IAuthenticationContext>(),
                                               sp.GetService<ILogger<IdentityRepository>>());
            });

            // HostAuthenticationType and HostChallengeType name the cookie and OIDC schemes
            // registered above, and AdditionalSignOutType adds an "oidc" sign-out. AdminRoleName
            // names the role used for administrator access.
            services.AddIdentityManager(opt =>
            {
                opt.SecurityConfiguration = new IdentityManager2.Configuration.SecurityConfiguration
                {
                    HostAuthenticationType = "cookie",
                    HostChallengeType = "oidc",
                    AdditionalSignOutType = "oidc",
                    AdminRoleName = "IdentityManagerAdministrator",
                    ShowLoginButton = false
                };
            });

            services.AddScoped<IIdentityManagerService, IdentityManagerService>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // If Hosting:VirtualPath is set, for example "/idm", a request for "/idm/assets/x"
            // reaches later middleware with PathBase "/idm" and Path "/assets/x". It runs first so
            // that every later step sees the stripped path.
            var vPath = Configuration.GetSection("Hosting").GetValue<string>("VirtualPath");
            if (!string.IsNullOrEmpty(vPath)) 
            { 
                app.UsePathBase(new PathString(vPath));            
            }
            
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            app.UseCsp(csp =>
            {
                csp.AllowScripts.FromSelf().AllowUnsafeInline();
                csp.AllowStyles.FromSelf().AllowUnsafeInline();
            });

            //  Work-around for the issue that CSP is partly requested with the x-content-security-policy header.
            //  Has influence on Firefox only (at least in this application).
            app.Use(async (ctx, next) =>
            {
                // Requested CSP header is added to the response
                ctx.Response.Headers.Add("x-content-security-policy", ctx.Response.Headers["content-security-policy"]);
                await next();
            });

            //  Work-around for the issue that the request scheme is not proper with
            //  reverse proxies
            app.Use(async (ctx, next) =>
            {
                // Each request is treated as https however it arrived, so URLs built later in the
                // pipeline, such as the OIDC callback, use https. This must run before
                // UseAuthentication.
                ctx.Request.Scheme = "https";
                await next();
            });

            app.UseRouting();

            app.UseAuthentication();
            app.UseAuthorization();

            string idSrv = Configuration.GetSection("IdSrv").GetValue<string>("Endpoint");
            if (!idSrv.EndsWith("/"))
            {
                idSrv = idSrv + "/";
            }

            // The files come from resources embedded in the IdentityManager2 assembly under the
            // "IdentityManager2.Assets" namespace.
            var embeddedFileProvider = new EmbeddedFileProvider(typeof(IdentityManagerApplicationBuilderExtensions).Assembly, "IdentityManager2.Assets");
            var lipstickFS = new LipstickFileSystem(embeddedFileProvider, idSrv);

            // Files found under /assets are answered here and never reach the endpoints below.
            app.UseFileServer(new FileServerOptions
            {
                RequestPath = new PathString("/assets"),
                FileProvider = lipstickFS
            });

            //  Place these directives after IdMng so they are checked after any Authentication settings were evaluated.
            app.UseEndpoints(builder =>
            {
                // Maps the conventional {controller=Home}/{action=Index}/{id?} route.
                builder.MapDefaultControllerRoute();
            });
        }
    }
}
