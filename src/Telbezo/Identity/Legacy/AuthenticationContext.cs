using Microsoft.AspNetCore.Http;

namespace Telbezo.Identity.Legacy
{
    /// <summary>
    /// The administrator on whose behalf the store is changed.
    /// </summary>
    public interface IAuthenticationContext
    {
        string UserName { get; }
    }

    /// <summary>
    /// Reads the signed-in administrator from the current request: the "name" claim, else "sub".
    /// </summary>
    public class HttpContextAuthenticationContext : IAuthenticationContext
    {
        private readonly IHttpContextAccessor _accessor;

        public HttpContextAuthenticationContext(IHttpContextAccessor accessor)
        {
            _accessor = accessor;
        }

        public string UserName
        {
            get
            {
                var user = _accessor.HttpContext?.User;
                return user?.FindFirst("name")?.Value ?? user?.FindFirst("sub")?.Value;
            }
        }
    }
}
