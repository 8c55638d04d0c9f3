/*
 * Lists, reads, updates and removes collaborators of the account in the current membership. Every
 * lookup goes through securityContext.Membership.Account.Users. GetCollaboratorInternal returns
 * only users flagged IsCollaborator whose id differs from the caller's, so a caller can never
 * target their own entry. Updates and removals each write two event log entries, one for the
 * account and one for the affected user. Account-scoped routes authorize the named account and
 * then delegate to the unscoped action.
 */
using System.Collections.Generic;
using System.Linq;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Landedex.Web.Controllers.Api
{
    [Route("api")]
    [ApiController]
    [Authorize("Cookie or Token")]
    public class CollaboratorsController : Controller
    {
        private readonly IAuthorizationService authorizationService;
        private readonly ISecurityContext securityContext;
        private readonly IAccountUserService accountUserService;
        private readonly IRoleService roleService;
        private readonly IEventLogService eventLog;

        public CollaboratorsController(IAuthorizationService authorizationService, ISecurityContext securityContext, IAccountUserService accountUserService, IRoleService roleService, IEventLogService eventLog)
        {
            this.authorizationService = authorizationService;
            this.securityContext = securityContext;
            this.accountUserService = accountUserService;
            this.roleService = roleService;
            this.eventLog = eventLog;
        }

        [HttpGet]
        [Route("collaborators")]
        public IEnumerable<UserModel> GetCollaborators()
        {
            securityContext.RequirePermission("AddUser", "UpdateUserDetails");

            // Only collaborators must be displayed
            return securityContext.Membership!.Account.Users
                .Where(u => u.IsCollaborator && u.UserId != securityContext.User!.UserId)
                .Select(m => m.ToModel());
        }

        [HttpGet]
        [Route("account/{accountName}/collaborators")]
        public IEnumerable<UserModel> GetCollaborators(string accountName)
        {
            authorizationService.AuthorizeAccount(accountName);

            return GetCollaborators();
        }

        [HttpGet]
        [Route("collaborators/{userId}")]
        public UpdateUserModel GetCollaborator(int userId)
        {
            securityContext.RequirePermission("AddUser", "UpdateUserDetails");

            // Fails with not found when the id is not a collaborator of the current account, or
            // when it is the caller's own id.
            var user = GetCollaboratorInternal(userId);

            // The response pairs the collaborator with every role of the current account, each
            // converted with false as the second argument.
            return new UpdateUserModel
            {
                User = user.ToModel(),
                Roles = roleService.GetRoles(securityContext.Membership!.Account).Select(r => roleService.ConvertRoleToModel(r, false)).ToList()
            };
        }

        [HttpGet]
        [Route("account/{accountName}/collaborators/{userId}")]
        public UpdateUserModel GetCollaborator(string accountName, int userId)
        {
            authorizationService.AuthorizeAccount(accountName);

            return GetCollaborator(userId);
        }

        [HttpPut]
        [Route("collaborators")]
        public void UpdateCollaborator(UpdateAccountCollaboratorRequest request)
        {
            securityContext.RequirePermission("UpdateUserDetails");

            var user = GetCollaboratorInternal(request.UserId);
            // The role must belong to the caller's account; otherwise GetRole reports it as not
            // found.
            var role = GetRole(request.RoleId);

            // The returned account supplies the model attached to both event log entries.
            var account = accountUserService.UpdateCollaborator(user, role);

            // One entry goes to the account's settings log and names the acting user and the
            // collaborator. The other goes to the collaborator's own user settings log.
            eventLog.Info(EventLogSource.AccountSettings, securityContext.Account!.AccountId, $"<user-details id=\"{securityContext.User!.UserId}\"></user-details> updated collaborator details <user-details id=\"{user.UserId}\"></user-details>", account.ToModel());
            eventLog.Info(EventLogSource.UserSettings, user.UserId, $"Collaborator details in account \"{user.Account.Name}\" (#{user.AccountId}) updated by account admin", account.ToModel());
        }

        [HttpPut]
        [Route("account/{accountName}/collaborators")]
        public void UpdateCollaborator(string accountName, UpdateAccountCollaboratorRequest request)
        {
            authorizationService.AuthorizeAccount(accountName);

            UpdateCollaborator(request);
        }

        [HttpDelete]
        [Route("collaborators/{userId}")]
        public void DeleteCollaborator(int userId)
        {
            securityContext.RequirePermission("DeleteUser");

            var collaborator = GetCollaboratorInternal(userId);

            // Deletion is refused when the collaborator's account id and user id both match the
            // current membership.
            if (collaborator.AccountId == securityContext.Membership!.AccountId && collaborator.UserId == securityContext.Membership.UserId)
            {
                throw new BusinessLogicException("You cannot delete collaborator you are currently logged in.");
            }

            // The account name, account id, email and role name are read before the delete and
            // used in the log messages written after it.
            var accountName = collaborator.Account.Name;
            var accountId = collaborator.AccountId;
            var collaboratorEmail = collaborator.User.Email;
            var collaboratorRoleName = collaborator.Role.Name;

            accountUserService.DeleteCollaborator(collaborator);

            eventLog.Info(EventLogSource.AccountSettings, collaborator.AccountId, $"<user-details id=\"{securityContext.User!.UserId}\"></user-details> removed collaborator \"{collaboratorEmail}\" (#{userId}) with role \"{collaboratorRoleName}\"", null);
            eventLog.Info(EventLogSource.UserSettings, collaborator.UserId, $"Removed as collaborator with \"{collaboratorRoleName}\" role from account \"{accountName}\" (#{accountId}) by account admin", null);
        }

        [HttpDelete]
        [Route("account/{accountName}/collaborators/{userId}")]
        public void DeleteCollaborator(string accountName, int userId)
        {
            authorizationService.AuthorizeAccount(accountName);

            DeleteCollaborator(userId);
        }

        private AccountUser GetCollaboratorInternal(int userId)
        {
            // Only users of the membership's account match; the caller's own user id and
            // non-collaborators are excluded.
            var user = securityContext.Membership!.Account.Users.Where(u => u.UserId == userId && u.UserId != securityContext.User!.UserId && u.IsCollaborator).FirstOrDefault();
            if (user == null)
            {
                throw new ResourceNotFoundException("Collaborator with ID {0} not found or access denied.", userId);
            }

            return user;
        }

        private Role GetRole(int roleId)
        {
            // A missing role, a missing membership and a role from another account all give the
            // same not-found error. As a result, roles of other accounts cannot be told apart from
            // nonexistent ones.
            var role = roleService.GetRole(roleId);

            if (role == null || securityContext.Membership == null || role.AccountId != securityContext.Membership.AccountId)
            {
                throw new ResourceNotFoundException("Role with ID={0} not found or access denied.", roleId);
            }

            return role;
        }
    }
}
