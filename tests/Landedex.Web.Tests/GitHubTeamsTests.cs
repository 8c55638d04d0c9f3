/*
 * Runs on StandInFactory, whose GitHub API setting points at a local server that knows one token
 * with two teams in the "acme" organization. Until the account has an AccountAuthorization row
 * holding that token, the teams endpoint only reports that authorization is required.
 * AuthorizeGitHub writes that row directly. The tests then save, list and delete a team-to-role
 * mapping, and check who may read and revoke an authorization and for which provider.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Landedex.Entities;

namespace Landedex.Web.Tests;

public class GitHubTeamsTests : IClassFixture<StandInFactory>
{
    private readonly StandInFactory factory;

    public GitHubTeamsTests(StandInFactory factory)
    {
        this.factory = factory;
    }

    [Fact]
    public async Task TeamsComeFromGitHubAndMappingsAreSavedListedAndDeleted()
    {
        var (client, session) = await factory.SignUp("Gil Hub", "gil@example.com");
        // The account has no GitHub authorization yet, so the answer only sets
        // authorizationRequired.
        Assert.True((bool)(await client.GetAsync("/api/gitHubTeams").Json())["authorizationRequired"]);

        AuthorizeGitHub(session);
        var all = await client.GetAsync("/api/gitHubTeams").Json();
        // Both teams from the server's data are listed, Developers before Release.
        Assert.Equal(new[] { "acme/Developers", "acme/Release" }, all["teams"].AsArray().Select(t => $"{t["organization"]}/{t["name"]}"));
        var roleId = (int)all["roles"][0]["roleId"];

        // Maps team 101 to the first role from the same answer.
        var teams = new[] { new { teamId = 101, name = "Developers", organization = "acme", roleId } };
        (await client.PutAsJsonAsync("/api/account/gitHubTeams", new { teams })).EnsureSuccessStatusCode();
        var mapping = Assert.Single((await client.GetAsync("/api/account/gitHubTeams").Json()).AsArray());
        Assert.Equal(roleId, (int)mapping["roleId"]);

        (await client.DeleteAsync($"/api/account/gitHubTeams/{mapping["gitHubTeamId"]}")).EnsureSuccessStatusCode();
        Assert.Empty((await client.GetAsync("/api/account/gitHubTeams").Json()).AsArray());
    }

    [Fact]
    public async Task AuthorizationDetailsAndRevokeByProvider()
    {
        var (client, session) = await factory.SignUp("Rae Vogt", "rae@example.com");
        AuthorizeGitHub(session);
        var accountId = (int)session["accounts"][0]["accountId"];
        factory.Db(db => db.Invitations.Add(new Invitation { Token = "join-rae", AccountId = accountId, RoleId = db.Roles.Single(r => r.AccountId == accountId && r.Name == "User").RoleId }));
        var (user, _) = await factory.SignUp("Uli Vogt", "uli@example.com", "join-rae");
        // Uli joined with the "User" role, which may not revoke the account's GitHub
        // authorization.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.DeleteAsync("/api/account/rae-vogt/authorization/gitHub")).StatusCode);
        // "gitLab" is not accepted here, and it is refused with 400 for reading as well as
        // revoking.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync("/api/account/authorization/gitLab")).StatusCode);

        var details = await client.GetAsync("/api/account/authorization/gitHub").Json();
        Assert.True((bool)details["isAuthorized"]);
        Assert.NotNull(details["authorized"]);

        (await client.DeleteAsync("/api/account/authorization/gitHub")).EnsureSuccessStatusCode();
        // After the revoke, the account reports that it is no longer authorized.
        Assert.False((bool)(await client.GetAsync("/api/account/authorization/gitHub").Json())["isAuthorized"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/account/authorization/gitLab")).StatusCode);
    }

    /// <summary>
    /// Adds an authorization row for the session's first account, holding the token the local
    /// server accepts.
    /// </summary>
    private void AuthorizeGitHub(JsonNode session)
    {
        var accountId = (int)session["accounts"][0]["accountId"];
        factory.Db(db => db.AccountAuthorizations.Add(new AccountAuthorization { AccountId = accountId, Provider = "gitHub", AccessToken = StandInFactory.GitHubToken, Created = DateTime.UtcNow }));
    }
}
