// Plain stand-in of IdentityManager2's admin host, written for this project.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IdentityManager2.Configuration;
using IdentityManager2.Core;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace IdentityManager2.Controllers
{
    // Checks the admin policy and answers 401/403 itself, so the cookie scheme never redirects.
    public class AdminAuthorizeAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var http = context.HttpContext;
            var security = http.RequestServices.GetRequiredService<IdentityManagerOptions>().SecurityConfiguration;
            var auth = await http.AuthenticateAsync(security.HostAuthenticationType);
            if (!auth.Succeeded)
            {
                context.Result = new UnauthorizedResult();
                return;
            }

            // The host sets no default scheme, so the admin becomes the request user only here.
            http.User = auth.Principal;
            var authorization = http.RequestServices.GetRequiredService<IAuthorizationService>();
            var result = await authorization.AuthorizeAsync(auth.Principal, IdentityManagerServiceCollectionExtensions.AdminPolicy);
            if (!result.Succeeded)
            {
                context.Result = new StatusCodeResult(403);
            }
        }
    }

    [ApiController, AdminAuthorize, Route("api")]
    public class IdentityManagerApiController(IIdentityManagerService svc) : ControllerBase
    {
        [HttpGet]
        public async Task<IActionResult> GetMetadata() => Ok(await svc.GetMetadataAsync());

        [HttpGet("users")]
        public Task<IActionResult> QueryUsers(string filter, int start = 0, int count = 100) => Answer(svc.QueryUsersAsync(filter, start, count));

        [HttpPost("users")]
        public Task<IActionResult> CreateUser(PropertyValue[] properties) => Answer(svc.CreateUserAsync(properties));

        [HttpGet("users/{subject}")]
        public Task<IActionResult> GetUser(string subject) => Answer(svc.GetUserAsync(subject));

        [HttpDelete("users/{subject}")]
        public Task<IActionResult> DeleteUser(string subject) => Answer(svc.DeleteUserAsync(subject));

        [HttpPut("users/{subject}/properties/{type}")]
        public async Task<IActionResult> SetUserProperty(string subject, string type) => await Answer(svc.SetUserPropertyAsync(subject, type, await ReadBody()));

        [HttpPost("users/{subject}/claims")]
        public Task<IActionResult> AddUserClaim(string subject, ClaimValue claim) => Answer(svc.AddUserClaimAsync(subject, claim.Type, claim.Value));

        [HttpDelete("users/{subject}/claims")]
        public Task<IActionResult> RemoveUserClaim(string subject, string type, string value) => Answer(svc.RemoveUserClaimAsync(subject, type, value));

        [HttpGet("roles")]
        public Task<IActionResult> QueryRoles(string filter, int start = 0, int count = 100) => Answer(svc.QueryRolesAsync(filter, start, count));

        [HttpPost("roles")]
        public Task<IActionResult> CreateRole(PropertyValue[] properties) => Answer(svc.CreateRoleAsync(properties));

        [HttpGet("roles/{subject}")]
        public Task<IActionResult> GetRole(string subject) => Answer(svc.GetRoleAsync(subject));

        [HttpDelete("roles/{subject}")]
        public Task<IActionResult> DeleteRole(string subject) => Answer(svc.DeleteRoleAsync(subject));

        [HttpPut("roles/{subject}/properties/{type}")]
        public async Task<IActionResult> SetRoleProperty(string subject, string type) => await Answer(svc.SetRolePropertyAsync(subject, type, await ReadBody()));

        private async Task<string> ReadBody()
        {
            using var reader = new StreamReader(Request.Body);
            return await reader.ReadToEndAsync();
        }

        // 204 or 200 with the JSON of Result on success, otherwise 400 with the errors.
        private async Task<IActionResult> Answer(Task<IdentityManagerResult> task)
        {
            var r = await task;
            return r.IsSuccess ? NoContent() : BadRequest(r.Errors);
        }

        private async Task<IActionResult> Answer<T>(Task<IdentityManagerResult<T>> task)
        {
            var r = await task;
            return r.IsSuccess ? Ok(r.Result) : BadRequest(r.Errors);
        }
    }

    public class IdentityManagerHomeController(IdentityManagerOptions options) : ControllerBase
    {
        // Relative URLs, so the page also works below a path base.
        private const string Page = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Admin</title></head><body>\n"
            + "<div id=\"app\"></div><a href=\"assets/Templates.home.html\">Templates</a> <a href=\"api/logout\">Logout</a>\n"
            + "<script src=\"assets/Scripts.Bundle.js\"></script></body></html>\n";

        private SecurityConfiguration Security => options.SecurityConfiguration;

        [HttpGet("/")]
        public async Task<IActionResult> Index()
        {
            var auth = await HttpContext.AuthenticateAsync(Security.HostAuthenticationType);
            return auth.Succeeded ? Content(Page, "text/html") : Challenge(Security.HostChallengeType);
        }

        [HttpGet("/api/logout")]
        public IActionResult Logout()
        {
            var schemes = new[] { Security.HostAuthenticationType, Security.AdditionalSignOutType }.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            // "~/" keeps the path base, so the browser comes back to this app after the sign-out.
            return SignOut(new AuthenticationProperties { RedirectUri = Url.Content("~/") }, schemes);
        }
    }
}
