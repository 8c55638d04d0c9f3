/*
 * Checks that an account administrator can list, read, re-role and remove a collaborator. The
 * collaborator joins by signing up with an invitation token whose row is written straight into the
 * database with the account's "User" role. The test then promotes that collaborator to
 * "Administrator", shows that a role from a different account is rejected, and deletes the
 * collaborator.
 */
using System.Net;
using System.Net.Http.Json;
using Landedex.Entities;

namespace Landedex.Web.Tests;

public class CollaboratorsTests : IClassFixture<LandedexFactory>
{
    private readonly LandedexFactory factory;

    public CollaboratorsTests(LandedexFactory factory)
    {
        this.factory = factory;
    }

    [Fact]
    public async Task AdminListsReadsChangesAndRemovesACollaborator()
    {
        var (admin, session) = await factory.SignUp("Ada Admin", "ada@example.com");
        var accountId = (int)session["accounts"][0]["accountId"];
        // Single requires the new account to have exactly one role named "User". The invitation
        // token passed to the next SignUp makes Carl join this account.
        factory.Db(db => db.Invitations.Add(new Invitation { Token = "join-ada", AccountId = accountId, RoleId = db.Roles.Single(r => r.AccountId == accountId && r.Name == "User").RoleId }));
        var userId = (int)(await factory.SignUp("Carl Lee", "carl@example.com", "join-ada")).Session["user"]["userId"];

        var collaborators = await admin.GetAsync("/api/collaborators").Json();
        Assert.Equal("carl@example.com", (string)Assert.Single(collaborators.AsArray())["email"]);

        var details = await admin.GetAsync($"/api/collaborators/{userId}").Json();
        Assert.Equal("User", (string)details["user"]["roleName"]);
        // Reads the id of the account's "Administrator" role from the role list in the
        // collaborator details.
        var administrator = (int)details["roles"].AsArray().Single(r => (string)r["name"] == "Administrator")["roleId"];
        (await admin.PutAsJsonAsync("/api/collaborators", new { userId, roleId = administrator })).EnsureSuccessStatusCode();
        Assert.Equal("Administrator", (string)(await admin.GetAsync($"/api/collaborators/{userId}").Json())["user"]["roleName"]);

        var other = (await factory.SignUp("Olga Other", "olga@example.com")).Session;
        // The role belongs to Olga's account, so assigning it to a collaborator of this account
        // answers 404.
        var foreignRole = await admin.PutAsJsonAsync("/api/collaborators", new { userId, roleId = (int)other["accounts"][0]["roleId"] });
        Assert.Equal(HttpStatusCode.NotFound, foreignRole.StatusCode);

        (await admin.DeleteAsync($"/api/collaborators/{userId}")).EnsureSuccessStatusCode();
        Assert.Empty((await admin.GetAsync("/api/collaborators").Json()).AsArray());
    }
}
