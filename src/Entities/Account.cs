/*
 * Defines the account and membership records. An account owns its roles, and a user belongs to
 * accounts only through AccountUser rows, each of which carries one role. An invitation points to
 * an account and a role in the same way. Each relation is held twice: as an id field and as a
 * matching object reference beside it. Role permissions and role access rights are plain string
 * lists, and FormsLoginMethod names two login methods, Password and Vso.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Entities
{
    public class Account
    {
        public int AccountId { get; set; }
        public string Name { get; set; }
        public string TimeZoneId { get; set; }
        public string EncryptionKey { get; set; }
        public string WebhookId { get; set; }
        public string RetentionPolicy { get; set; }
        public string SecuritySettings { get; set; }
        public DateTime Created { get; set; }

        /// <summary>
        /// Both collections start empty rather than null, so code can add to them or loop over them
        /// on a new Account without a null check.
        /// </summary>
        public virtual ICollection<AccountUser> Users { get; set; } = new List<AccountUser>();
        public virtual ICollection<Role> Roles { get; set; } = new List<Role>();
    }

    public class User
    {
        public int UserId { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string PasswordHash { get; set; }
        public string VsoUsername { get; set; }
        public bool SubscribeCompanyUpdates { get; set; }
        public bool SubscribeTechnicalUpdates { get; set; }
        public DateTime Created { get; set; }

        public virtual ICollection<AccountUser> Accounts { get; set; } = new List<AccountUser>();
    }

    /// <summary>
    /// A user's membership in an account. The owner who registered the account is not a
    /// collaborator; users who joined by invitation are.
    /// </summary>
    public class AccountUser
    {
        public int AccountId { get; set; }
        public virtual Account Account { get; set; }
        public int UserId { get; set; }
        public virtual User User { get; set; }
        public int RoleId { get; set; }
        public virtual Role Role { get; set; }
        public bool IsCollaborator { get; set; }
        public DateTime Created { get; set; }
    }

    public class Role
    {
        public int RoleId { get; set; }
        /// <summary>
        /// A role belongs to a single account, unlike User, which joins accounts only through
        /// AccountUser.
        /// </summary>
        public int AccountId { get; set; }
        public virtual Account Account { get; set; }
        public string Name { get; set; }
        public bool IsSystem { get; set; }
        /// <summary>
        /// Permissions is a list of free strings with no fixed set defined here, and it starts
        /// empty.
        /// </summary>
        public List<string> Permissions { get; set; } = new List<string>();
    }

    public class Invitation
    {
        public int InvitationId { get; set; }
        public string Token { get; set; }
        public int AccountId { get; set; }
        public virtual Account Account { get; set; }
        public int RoleId { get; set; }
        public virtual Role Role { get; set; }
    }

    /// <summary>
    /// The rights that one role holds on a project or an environment.
    /// </summary>
    public class RoleAccessRights
    {
        /// <summary>
        /// This type holds only the role id, with no Role reference and no key of its own. It is
        /// stored as a list inside Project and DeploymentEnvironment.
        /// </summary>
        public int RoleId { get; set; }
        public List<string> Rights { get; set; } = new List<string>();
    }

    public enum FormsLoginMethod
    {
        Password,
        Vso
    }
}
