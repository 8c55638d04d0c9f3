/*
 * Drives the account settings API over HTTP through LandedexFactory, checking status codes, JSON
 * fields and account events. Each test signs up users with its own names and emails, since the
 * fixture, and with it the database, is shared by all tests of the class.
 */
using System.Net;
using System.Net.Http.Json;
using Landedex.Entities;

namespace Landedex.Web.Tests;

public class AccountSettingsTests : IClassFixture<LandedexFactory>
{
    private readonly LandedexFactory factory;

    public AccountSettingsTests(LandedexFactory factory)
    {
        this.factory = factory;
    }

    [Fact]
    public async Task DetailsAreUpdatedAndATakenNameIsRefused()
    {
        var (client, _) = await factory.SignUp("Bob Details", "bob@example.com");
        // This second sign-up only takes the name whose slug, "taken-name", Bob's account asks for
        // below.
        await factory.SignUp("Taken Name", "taken@example.com");

        var account = await client.PutAsJsonAsync("/api/account/bob-details/details", new { name = "bobs", timeZoneId = "Europe/Oslo" }).Json();
        Assert.Equal("Europe/Oslo", (string)account["timeZoneId"]);

        // Renaming to another account's slug through the route without an account name must give
        // 400.
        var taken = await client.PutAsJsonAsync("/api/account", new { name = "taken-name", timeZoneId = "UTC" });
        Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
        // Bob is not a member of that account, and its account-scoped URL answers 404 for him, not
        // 403.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/account/taken-name/nuget")).StatusCode);
    }

    [Fact]
    public async Task NuGetFeedIsRenamedAndGetsANewKey()
    {
        var (client, _) = await factory.SignUp("Nu Get", "nuget@example.com");
        var feed = await client.GetAsync("/api/account/nuget").Json();
        Assert.Equal("http://127.0.0.1:5000/nuget/nu-get", (string)feed["feedUrl"]);

        (await client.PutAsJsonAsync("/api/account/nuget", new { renamedFeedId = "renamed" })).EnsureSuccessStatusCode();
        // The key renewal after the rename must keep the new feed id and give a key that differs
        // from the one read first.
        var renewed = await client.PutAsync("/api/account/nuget-apikey", null).Json();

        Assert.Equal("renamed", (string)renewed["id"]);
        Assert.NotEqual((string)feed["apiKey"], (string)renewed["apiKey"]);
        // With recordsCount=2 the two newest events come back, newest first.
        var events = await client.GetAsync("/api/account/events?recordsCount=2").Json();
        Assert.Contains("re-generated", (string)events[0]["message"]);
        Assert.Contains("New API key", (string)events[1]["message"]);
        // Paging with the rowKey of the last event shown starts after that event, so the next page
        // opens with the older rename.
        var next = await client.GetAsync($"/api/account/events?recordsCount=5&startRowKey={events[1]["rowKey"]}").Json();
        Assert.Contains("renamed", (string)next[0]["message"]);
    }

    [Fact]
    public async Task RetentionPolicyAndSecuritySettingsAreStored()
    {
        var (client, _) = await factory.SignUp("Ret Ention", "retention@example.com");

        (await client.PutAsJsonAsync("/api/account/retention-policy", new { daysToKeep = 30, buildsToKeep = 5 })).EnsureSuccessStatusCode();
        Assert.Equal(30, (int)(await client.GetAsync("/api/account/retention-policy").Json())["daysToKeep"]);
        (await client.DeleteAsync("/api/account/retention-policy")).EnsureSuccessStatusCode();
        // After the delete, the policy reads as 204 No Content instead of a JSON body.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/account/retention-policy")).StatusCode);

        (await client.PutAsJsonAsync("/api/account/ret-ention/security", new { requireTwoFactorAuthentication = true })).EnsureSuccessStatusCode();
        Assert.True((bool)(await client.GetAsync("/api/account/ret-ention/security").Json())["requireTwoFactorAuthentication"]);
    }

    [Fact]
    public async Task EncryptAndWebhookAnswerPerPermission()
    {
        var (owner, session) = await factory.SignUp("Enc Rypt", "encrypt@example.com");
        var response = await owner.PostAsJsonAsync("/api/account/encrypt", new { plainValue = "s3cret" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var encrypted = await response.Content.ReadAsStringAsync();
        Assert.NotEqual("s3cret", encrypted);
        await owner.AddProject("Vault", "enc/vault");
        (await owner.PutAsync("/api/projects/enc-rypt/vault/settings/yaml", new StringContent($"environment:\n  TOKEN:\n    secure: {encrypted}\n"))).EnsureSuccessStatusCode();
        // The secure value from the encrypt endpoint is placed in the project's YAML (the PUT just
        // above). It reads back decrypted as the environment variable's value.
        Assert.Equal("s3cret", (string)(await owner.GetAsync("/api/projects/enc-rypt/vault/settings/environment-variables").Json())[0]["value"]);
        Assert.StartsWith("http://127.0.0.1:5000/api/webhooks/", await owner.GetStringAsync("/api/account/webhook"));

        var accountId = (int)session["accounts"][0]["accountId"];
        // The invitation goes straight into the database with the account's "User" role, so the
        // next sign-up with token "inv-1" joins the owner's account.
        factory.Db(db => db.Invitations.Add(new Invitation { Token = "inv-1", AccountId = accountId, RoleId = db.Roles.Single(r => r.AccountId == accountId && r.Name == "User").RoleId }));
        var (collaborator, _) = await factory.SignUp("Col Laborator", "collaborator@example.com", "inv-1");

        // With the User role, the webhook reads as 204 No Content and renaming the account gives
        // 403.
        Assert.Equal(HttpStatusCode.NoContent, (await collaborator.GetAsync("/api/account/webhook")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await collaborator.PutAsJsonAsync("/api/account", new { name = "x" })).StatusCode);
    }
}
