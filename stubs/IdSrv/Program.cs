// A plain stand-in of the identity server for local runs and tests, not the real server.
// It signs in the user named in the configuration (User:Sub, User:Name, User:Role) at once.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace IdSrv
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            var rsa = RSA.Create(2048);
            var kid = Guid.NewGuid().ToString("N");

            static string Issuer(HttpRequest r) => $"{r.Scheme}://{r.Host}{r.PathBase}";

            app.MapGet("/.well-known/openid-configuration", (HttpRequest r) =>
            {
                var iss = Issuer(r);
                return Results.Json(new Dictionary<string, object>
                {
                    ["issuer"] = iss,
                    ["authorization_endpoint"] = iss + "/connect/authorize",
                    ["jwks_uri"] = iss + "/.well-known/jwks",
                    ["end_session_endpoint"] = iss + "/connect/endsession",
                    ["response_types_supported"] = new[] { "id_token" },
                    ["subject_types_supported"] = new[] { "public" },
                    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                });
            });

            app.MapGet("/.well-known/jwks", () =>
            {
                var p = rsa.ExportParameters(false);
                var key = new { kty = "RSA", use = "sig", alg = "RS256", kid, n = B64(p.Modulus!), e = B64(p.Exponent!) };
                return Results.Json(new { keys = new[] { key } });
            });

            // An OpenID Connect provider matches redirect_uri against the URIs registered for
            // client_id, but this stub accepts any client_id and redirect_uri.
            app.MapGet("/connect/authorize", (HttpRequest r, string? client_id, string? redirect_uri,
                string? response_type, string? state, string? nonce) =>
            {
                // Only the implicit id_token response type is served. OpenID Connect also defines
                // the code flow and others, which get 400 here.
                if (response_type != "id_token" || string.IsNullOrEmpty(redirect_uri))
                {
                    return Results.BadRequest("response_type must be id_token and redirect_uri is required");
                }
                var user = app.Configuration.GetSection("User");
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var header = new { alg = "RS256", kid, typ = "JWT" };
                var claims = new Dictionary<string, object?>
                {
                    ["iss"] = Issuer(r),
                    ["aud"] = client_id,
                    ["sub"] = user["Sub"],
                    ["name"] = user["Name"],
                    ["role"] = user["Role"],
                    ["nonce"] = nonce,
                    ["iat"] = now,
                    ["exp"] = now + 3600,
                };
                var body = B64(JsonSerializer.SerializeToUtf8Bytes(header)) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(claims));
                var sig = rsa.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var token = body + "." + B64(sig);
                static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
                var html = $"<!DOCTYPE html><html><body>"
                    + $"<form method=\"post\" action=\"{H(redirect_uri)}\">"
                    + $"<input type=\"hidden\" name=\"id_token\" value=\"{H(token)}\">"
                    + $"<input type=\"hidden\" name=\"state\" value=\"{H(state)}\">"
                    + "<noscript><button type=\"submit\">Continue</button></noscript></form>"
                    + "<script>document.forms[0].submit();</script></body></html>";
                return Results.Content(html, "text/html");
            });

            // No session is kept, so nothing is ended, and the redirect target is not checked
            // against any registration.
            app.MapGet("/connect/endsession", (string? post_logout_redirect_uri, string? state) =>
            {
                if (string.IsNullOrEmpty(post_logout_redirect_uri))
                {
                    return Results.BadRequest("post_logout_redirect_uri is required");
                }
                var url = string.IsNullOrEmpty(state)
                    ? post_logout_redirect_uri
                    : QueryHelpers.AddQueryString(post_logout_redirect_uri, "state", state);
                return Results.Redirect(url);
            });

            app.Run();
        }

        // Base64url without padding.
        private static string B64(byte[] data) =>
            Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
