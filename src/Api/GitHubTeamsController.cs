/*
 * Web API endpoints for reading, replacing and deleting an account's GitHub team mappings. The
 * controller requires the "Cookie or Token" authorization policy. Every route exists twice. The
 * form with an account name calls AuthorizeAccount on that name first and then delegates to the
 * nameless form, which works on securityContext.Account and checks role permissions before calling
 * the team service. Team lookups for deletion go through GetTeam, which applies the same
 * account-ownership test as the project and environment extensions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Services;
using Microsoft.AspNetCore.Mvc;

namespace Landedex.Web.Controllers.Api
{
    [Route("api")]
    [ApiController]
    [Microsoft.AspNetCore.Authorization.Authorize("Cookie or Token")]
    public class GitHubTeamsController : Controller
    {
        private IAuthorizationService authorizationService;
        private ISecurityContext securityContext;
        private IGitHubTeamService teamService;
        private IRoleService roleService;


        public GitHubTeamsController(IAuthorizationService authorizationService, ISecurityContext securityContext, IGitHubTeamService teamService, IRoleService roleService) {
            this.authorizationService = authorizationService;
            this.securityContext = securityContext;
            this.teamService = teamService;
            this.roleService = roleService;
        }

        [HttpGet]
        [Route("account/gitHubTeams")]
        public IList<GitHubTeamModel> GetAccountTeams() {
            securityContext.RequirePermission("AddRole", "UpdateRoleDetails");

            // Each stored team is converted by the service's ToModel before the list is returned.
            return teamService.GetAccountTeams(securityContext.Account).Select(t => teamService.ToModel(t)).ToList();
        }

        [HttpGet]
        [Route("account/{accountName}/gitHubTeams")]
        public IList<GitHubTeamModel> GetAccountTeams(string accountName) {
            authorizationService.AuthorizeAccount(accountName);
            return GetAccountTeams();
        }

        [HttpGet]
        [Route("gitHubTeams")]
        public async Task<UpdateGitHubTeamsModel> GetAllTeams() {
            // The bare catch handles any exception, whether from the permission check or from
            // loading teams or roles. Each one becomes a model with AuthorizationRequired set
            // instead of an error response.
            try {
                securityContext.RequirePermission("AddRole", "UpdateRoleDetails");
                return new UpdateGitHubTeamsModel {
                    Teams = await teamService.GetAllTeams(securityContext.Account),
                    Roles = roleService.GetRoles(securityContext.Account).Select(r => roleService.ConvertRoleToModel(r, false)).ToList()
                };
            }
            catch {
                return new UpdateGitHubTeamsModel { AuthorizationRequired = true };
            }
        }

        [HttpGet]
        [Route("account/{accountName}/gitHubTeams/All")]
        public Task<UpdateGitHubTeamsModel> GetAllTeams(string accountName) {
            authorizationService.AuthorizeAccount(accountName);
            // AuthorizeAccount runs synchronously before the task is created, so its failure
            // surfaces as a thrown exception rather than a faulted task.
            return GetAllTeams();
        }

        [HttpPut]
        [Route("account/gitHubTeams")]
        public Task UpdateAccountTeams(UpdateGitHubTeamsRequest request) {
            // Replacing the teams asks only for "UpdateRoleDetails", whereas the reads also name
            // "AddRole".
            securityContext.RequirePermission("UpdateRoleDetails");

            return teamService.UpdateAccountTeams(securityContext.Account, request.Teams);
        }

        [HttpPut]
        [Route("account/{accountName}/gitHubTeams")]
        public Task UpdateAccountTeams(string accountName, UpdateGitHubTeamsRequest request) {
            authorizationService.AuthorizeAccount(accountName);
            return UpdateAccountTeams(request);
        }

        [HttpDelete]
        [Route("account/gitHubTeams/{id}")]
        public void DeleteAccountTeam(int id) {
            securityContext.RequirePermission("DeleteRole");

            // GetTeam throws for a team that is missing or belongs to another account, so the
            // delete is never reached in those cases.
            var team = GetTeam(id);

            teamService.DeleteAccountTeam(team, true);
        }

        [HttpDelete]
        [Route("account/{accountName}/gitHubTeams/{id}")]
        public void DeleteAccountTeam(string accountName, int id) {
            authorizationService.AuthorizeAccount(accountName);
            DeleteAccountTeam(id);
        }


        private GitHubTeam GetTeam(int gitHubTeamId) {
            var team = teamService.GetTeam(gitHubTeamId);

            // The team is rejected when its AccountId differs from the caller's membership account
            // or there is no membership, with the same exception used for a missing ID.
            if (team == null || securityContext.Membership == null || team.AccountId != securityContext.Membership.AccountId)
                throw new ResourceNotFoundException("GitHub team with ID={0} not found or access denied.", gitHubTeamId);

            return team;
        }
    }
}
