using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Telbezo.Utils.Web
{
    /// <summary>
    /// Common start of the web programs: builds the application from the command line, lets the
    /// derived program add its services and its middleware, then runs it.
    /// </summary>
    public abstract class ProgramBase
    {
        public void Run(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            ConfigureServices(builder.Services, builder.Configuration);

            var app = builder.Build();
            ConfigureApplication(app, app.Configuration, app.Services);
            app.Run();
        }

        public virtual void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
        }

        /// <summary>
        /// Applies "Hosting:VirtualPath" as the path base, so that everything added later sees
        /// paths relative to it.
        /// </summary>
        public virtual void ConfigureApplication(WebApplication app, IConfiguration configuration, IServiceProvider services)
        {
            string virtualPath = configuration.GetSection("Hosting").GetValue<string>("VirtualPath");
            if (!string.IsNullOrEmpty(virtualPath))
            {
                app.UsePathBase(new PathString(virtualPath));
            }
        }
    }
}
