/*
 * Stores an account's mappings from GitHub teams to its roles and lists the teams visible to the
 * account's GitHub token. GetAllTeams calls the GitHub API and merges each team returned with any
 * stored mapping found by team ID. UpdateAccountTeams replaces all of the account's mappings at
 * once after checking that each role belongs to the account.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Newtonsoft.Json.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// The account's mappings of GitHub teams to its roles.
    /// </summary>
    public class GitHubTeamService : IGitHubTeamService
    {
        private readonly LandedexDbContext db;
        private readonly IApplicationSettings settings;

        public GitHubTeamService(LandedexDbContext db, IApplicationSettings settings)
        {
            this.db = db;
            this.settings = settings;
        }

        public IEnumerable<GitHubTeam> GetAccountTeams(Account account)
        {
            // Teams are returned in order of their stored ID.
            return db.GitHubTeams.Where(t => t.AccountId == account.AccountId).OrderBy(t => t.GitHubTeamId).ToList();
        }

        /// <summary>
        /// Every team the account's GitHub token can see, each with its mapping if it has one.
        /// </summary>
        public async Task<List<GitHubTeamModel>> GetAllTeams(Account account)
        {
            // Without a stored GitHub authorization no request is made and a
            // BusinessLogicException is thrown.
            var authorization = db.FindAuthorization(account, "gitHub");
            if (authorization == null)
                throw new BusinessLogicException("The account has no GitHub authorization.");

            using (var http = new HttpClient())
            {
                // GitHub refuses requests without a User-Agent.
                http.DefaultRequestHeaders.UserAgent.ParseAdd("LandeDex");
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", authorization.AccessToken);
                // Only one page is requested, which holds up to 100 teams.
                var response = await http.GetAsync(settings.GitHubApiUrl.TrimEnd('/') + "/user/teams?per_page=100");
                // A status that is not a success throws HttpRequestException before any team is
                // read.
                response.EnsureSuccessStatusCode();

                var mapped = GetAccountTeams(account).ToList();
                return JArray.Parse(await response.Content.ReadAsStringAsync()).Select(t =>
                {
                    var teamId = t.Value<long>("id");
                    // A team with no stored mapping gets GitHubTeamId 0 and RoleId 0.
                    var team = mapped.FirstOrDefault(m => m.TeamId == teamId);
                    return new GitHubTeamModel
                    {
                        GitHubTeamId = team?.GitHubTeamId ?? 0,
                        TeamId = teamId,
                        Name = t.Value<string>("name"),
                        Organization = (string)t["organization"]?["login"],
                        RoleId = team?.RoleId ?? 0
                    };
                }).ToList();
            }
        }

        public Task UpdateAccountTeams(Account account, IList<GitHubTeamModel> teams)
        {
            // A team may only be given one of the account's own roles.
            var roleIds = db.Roles.Where(r => r.AccountId == account.AccountId).Select(r => r.RoleId).ToList();
            // A list that contains a role not owned by the account is rejected as a whole before
            // anything is deleted.
            var foreign = teams.FirstOrDefault(t => !roleIds.Contains(t.RoleId));
            if (foreign != null)
                throw new ResourceNotFoundException("Role with ID={0} not found or access denied.", foreign.RoleId);

            // All existing rows are removed and the given list is added. Both changes go to a
            // single SaveChanges, and an empty list clears every mapping.
            db.GitHubTeams.RemoveRange(db.GitHubTeams.Where(t => t.AccountId == account.AccountId));
            db.GitHubTeams.AddRange(teams.Select(t => new GitHubTeam
            {
                AccountId = account.AccountId,
                TeamId = t.TeamId,
                Name = t.Name,
                Organization = t.Organization,
                RoleId = t.RoleId
            }));
            db.SaveChanges();
            return Task.CompletedTask;
        }

        public GitHubTeam GetTeam(int gitHubTeamId)
        {
            // Find returns null when no row has this ID.
            return db.GitHubTeams.Find(gitHubTeamId);
        }

        public void DeleteAccountTeam(GitHubTeam team, bool saveChanges)
        {
            db.GitHubTeams.Remove(team);
            // Passing false leaves the removal pending so the caller can save it together with
            // other changes.
            if (saveChanges)
                db.SaveChanges();
        }

        public GitHubTeamModel ToModel(GitHubTeam team)
        {
            return new GitHubTeamModel { GitHubTeamId = team.GitHubTeamId, TeamId = team.TeamId, Name = team.Name, Organization = team.Organization, RoleId = team.RoleId };
        }
    }
}
