// Plain stand-in of IdentityManager2's admin host, written for this project.
using System;
using System.Collections.Generic;

namespace IdentityManager2.Core
{
    public class IdentityManagerResult
    {
        public static readonly IdentityManagerResult Success = new IdentityManagerResult();

        public IdentityManagerResult(params string[] errors)
        {
            Errors = errors ?? Array.Empty<string>();
        }

        public IReadOnlyList<string> Errors { get; }
        public bool IsSuccess => Errors.Count == 0;
    }

    public class IdentityManagerResult<T> : IdentityManagerResult
    {
        public IdentityManagerResult(T result)
        {
            Result = result;
        }

        public IdentityManagerResult(params string[] errors) : base(errors)
        {
        }

        public T Result { get; }
    }

    public class CreateResult
    {
        public string Subject { get; set; }
    }

    public class PropertyValue
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class ClaimValue
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class UserSummary
    {
        public string Subject { get; set; }
        public string Username { get; set; }
        public string Name { get; set; }
    }

    public class UserDetail : UserSummary
    {
        public IEnumerable<PropertyValue> Properties { get; set; }
        public IEnumerable<ClaimValue> Claims { get; set; }
    }

    public class RoleSummary
    {
        public string Subject { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class RoleDetail : RoleSummary
    {
        public IEnumerable<PropertyValue> Properties { get; set; }
    }

    public class QueryResult<T>
    {
        public int Start { get; set; }
        public int Count { get; set; }
        public int Total { get; set; }
        public string Filter { get; set; }
        public IEnumerable<T> Items { get; set; }
    }
}
