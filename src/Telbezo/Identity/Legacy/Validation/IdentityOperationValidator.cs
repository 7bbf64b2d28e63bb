using System;
using System.Linq;

namespace Telbezo.Identity.Legacy.Validation
{
    /// <summary>
    /// Checks a claim before it is written.
    /// </summary>
    public class IdentityOperationValidator
    {
        /// <summary>
        /// Refuses a "username" that another subject already holds.
        /// </summary>
        public void ValidateClaim(UserIdAndNames names, string subject, string type, string value)
        {
            if (type == "username" && !string.IsNullOrEmpty(value) && names.GetSubjects(value).Any(x => x != subject))
            {
                throw new InvalidOperationException($"Der Benutzername '{value}' ist bereits vergeben.");
            }
        }
    }
}
