// Plain stand-in of Joonasw.AspNetCore.SecurityHeaders, written for this project: only the
// Content-Security-Policy members that the identity manager calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Joonasw.AspNetCore.SecurityHeaders
{
    public class CspSourceBuilder
    {
        private readonly List<string> _sources = new List<string>();

        public CspSourceBuilder FromSelf()
        {
            _sources.Add("'self'");
            return this;
        }

        public CspSourceBuilder AllowUnsafeInline()
        {
            _sources.Add("'unsafe-inline'");
            return this;
        }

        internal string Build(string directive) => _sources.Count == 0 ? null : $"{directive} {string.Join(" ", _sources)}";
    }

    public class CspBuilder
    {
        public CspSourceBuilder AllowScripts { get; } = new CspSourceBuilder();
        public CspSourceBuilder AllowStyles { get; } = new CspSourceBuilder();

        internal string Build() => string.Join("; ", new[] { AllowScripts.Build("script-src"), AllowStyles.Build("style-src") }.Where(x => x != null));
    }

    public static class CspApplicationBuilderExtensions
    {
        /// <summary>
        /// Sets the Content-Security-Policy header before the next middleware runs.
        /// </summary>
        public static IApplicationBuilder UseCsp(this IApplicationBuilder app, Action<CspBuilder> configure)
        {
            var builder = new CspBuilder();
            configure(builder);
            string policy = builder.Build();
            return app.Use(async (ctx, next) =>
            {
                ctx.Response.Headers["Content-Security-Policy"] = policy;
                await next();
            });
        }
    }
}
