/*
 * Runs the web app through ProgramBase, then adds middleware to serve static files of any
 * extension, with directory requests mapped to default files.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Telbezo.Utils.Web;

public class Program : ProgramBase
{
    public static void Main(string[] args) => new Program().Run(args);

    public override void ConfigureApplication(WebApplication app, Microsoft.Extensions.Configuration.IConfiguration configuration, IServiceProvider services)
    {
        base.ConfigureApplication(app, configuration, services);

        // This must precede UseStaticFiles, because it only rewrites the request path.
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            ServeUnknownFileTypes = true
        });
    }
}
