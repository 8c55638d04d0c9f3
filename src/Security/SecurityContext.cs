/*
 * Works out the signed-in user for a request and the account membership under which later checks
 * run. SecurityContext reads the user id from the identity name once, on first use, and starts
 * with the user's membership that has the lowest AccountId. AuthorizationService then swaps in the
 * membership of a named account, or of account 1, and throws when the user is not a member of it.
 * Permission and access-right checks read the role of whichever membership is current. Any check
 * made before an Authorize call therefore judges the user's first account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landedex.Entities;
using Landedex.Services;
using Microsoft.AspNetCore.Http;

namespace Landedex.Web.Security
{
    /// <summary>
    /// The signed-in user from the cookie token "userId;method", starting in his first account.
    /// </summary>
    public class SecurityContext : ISecurityContext
    {
        private readonly IHttpContextAccessor httpContextAccessor;
        private readonly LandedexDbContext db;
        /// <summary>
        /// Set before the lookup, so Load queries at most once per instance, even when no user is
        /// found and user stays null.
        /// </summary>
        private bool loaded;
        private User user;
        private AccountUser membership;

        public SecurityContext(IHttpContextAccessor httpContextAccessor, LandedexDbContext db)
        {
            this.httpContextAccessor = httpContextAccessor;
            this.db = db;
        }

        public User User
        {
            get { Load(); return user; }
        }

        public AccountUser Membership
        {
            get { Load(); return membership; }
        }

        public Account Account
        {
            get { return Membership?.Account; }
        }

        public void SetMembership(AccountUser membership)
        {
            // Loading first matters here: a later Load call would otherwise replace the membership
            // chosen here with the user's first one.
            Load();
            this.membership = membership;
        }

        public bool HasPermission(string permission)
        {
            // A missing membership means no permission, and no exception is thrown.
            return Membership != null && Membership.Role.Permissions.Contains(permission);
        }

        public void RequirePermission(params string[] permissions)
        {
            if (User == null)
                throw new UnauthorizedAccessException("You must be logged in.");

            // Reports the first missing permission in argument order. With no permissions given,
            // only the login is required.
            var missing = permissions.FirstOrDefault(p => !HasPermission(p));
            if (missing != null)
                throw new AccessDeniedException($"Access denied: the \"{missing}\" permission is required.");
        }

        /// <summary>
        /// Returns whether role permissions must still decide: false without a membership (a
        /// public view) or when the caller's role is listed with the right; true when the role is
        /// not listed. A role listed without the right is denied.
        /// </summary>
        public bool RequireAccessRight(IList<RoleAccessRights> accessRights, string right)
        {
            if (Membership == null)
                return false;

            // A null list counts the same as a list that leaves the role out, so the result is
            // true.
            var entry = accessRights?.FirstOrDefault(r => r.RoleId == Membership.RoleId);
            if (entry == null)
                return true;

            if (entry.Rights.Contains(right))
                return false;

            throw new AccessDeniedException($"Access denied: the \"{right}\" right is required.");
        }

        private void Load()
        {
            if (loaded)
                return;

            loaded = true;
            var identity = httpContextAccessor.HttpContext?.User?.Identity;
            // A name such as "12;cookie" gives user id 12. A non-numeric first part or a null name
            // leaves the request anonymous.
            if (identity?.IsAuthenticated != true || !int.TryParse(identity.Name?.Split(';')[0], out var userId))
                return;

            user = db.Users.Find(userId);
            // The membership with the lowest AccountId is the default until SetMembership replaces
            // it.
            membership = user?.Accounts.OrderBy(a => a.AccountId).FirstOrDefault();
        }
    }

    public class AuthorizationService : IAuthorizationService
    {
        private readonly ISecurityContext securityContext;

        public AuthorizationService(ISecurityContext securityContext)
        {
            this.securityContext = securityContext;
        }

        public void AuthorizeAccount(string accountName)
        {
            // Matches the account name exactly against the user's own memberships, so an account
            // the user does not belong to looks the same as one that does not exist.
            var membership = securityContext.User?.Accounts.FirstOrDefault(a => a.Account.Name == accountName);
            if (membership == null)
                throw new ResourceNotFoundException("Account \"{0}\" not found or access denied.", accountName);

            securityContext.SetMembership(membership);
        }

        /// <summary>
        /// The system account is the installation's first account.
        /// </summary>
        public void AuthorizeSystemAccount()
        {
            // Only a membership in the account whose AccountId is 1 qualifies.
            var membership = securityContext.User?.Accounts.FirstOrDefault(a => a.AccountId == 1);
            if (membership == null)
                throw new ResourceNotFoundException("System account not found or access denied.");

            securityContext.SetMembership(membership);
        }
    }
}
