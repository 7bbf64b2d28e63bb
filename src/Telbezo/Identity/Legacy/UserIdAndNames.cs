using System.Linq;
using Telbezo.Identity.Model;

namespace Telbezo.Identity.Legacy
{
    /// <summary>
    /// Looks up which subjects hold a user name. Used as a singleton over one long-lived context,
    /// so each lookup is serialized and reads untracked rows.
    /// </summary>
    public class UserIdAndNames
    {
        private readonly TdIdentityDbContext _context;
        private readonly object _sync = new object();

        public UserIdAndNames(TdIdentityDbContext context)
        {
            _context = context;
        }

        public string[] GetSubjects(string userName)
        {
            lock (_sync)
            {
                return _context.SubjectClaims
                    .Where(x => x.Type == "username" && x.Value == userName)
                    .Select(x => x.Subject)
                    .ToArray();
            }
        }
    }
}
