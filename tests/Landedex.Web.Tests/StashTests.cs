/*
 * Drives the Stash authorization round trip through StandInFactory. A client with a session starts
 * at /stash. ThroughStandIn follows the redirect and returns the callback URL, and Results reads
 * the JSON outcome that the callback page carries. A started flow can succeed only after
 * AddSettings registers StashAuthorizationSettings for the session's first account.
 */
using System.Net;
using System.Text.Json.Nodes;
using Landedex.Entities;

namespace Landedex.Web.Tests;

public class StashTests : IClassFixture<StandInFactory>
{
    /// <summary>
    /// xUnit creates one fixture for the class and passes the same instance to every test.
    /// </summary>
    private readonly StandInFactory factory;

    public StashTests(StandInFactory factory)
    {
        this.factory = factory;
    }

    [Fact]
    public async Task FlowStoresTheTokenAndAChangedConsumerKeyShowsTheRefusal()
    {
        var (client, session) = await factory.Client("Sam Stash");
        var account = (string)session["accounts"][0]["name"];
        AddSettings(session);

        var back = await StandInFactory.ThroughStandIn(await client.GetAsync($"/stash?accountName={account}"));
        Assert.Null((await StandInFactory.Results(await client.GetAsync(back)))["error"]);
        Assert.True((bool)(await client.GetAsync("/api/account/authorization/stash").Json())["isAuthorized"]);

        // Settings are found by account id, so this edits the row that AddSettings made. The very
        // next /stash request then reports the oauth_problem directly, without any callback leg.
        factory.Db(db => db.StashAuthorizationSettings.Find((int)session["accounts"][0]["accountId"]).ConsumerKey = "changed");
        var refused = await StandInFactory.Results(await client.GetAsync($"/stash?accountName={account}"));
        Assert.Equal("oauth_problem=consumer_key_unknown", (string)refused["error"]);
    }

    [Fact]
    public async Task CallbackWithoutTheCookieHasExpired()
    {
        var (client, session) = await factory.Client("Eve Expired");
        var account = (string)session["accounts"][0]["name"];
        // With no settings stored for the account yet, starting the flow is a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/stash?accountName={account}")).StatusCode);
        AddSettings(session);

        // Requesting the callback directly skips the first leg, so no cookie from a started flow
        // accompanies it.
        var results = await StandInFactory.Results(await client.GetAsync($"/stash?accountName={account}&oauth_token=t&oauth_verifier=v"));
        Assert.Equal("Stash authorization session has expired. Please try again.", (string)results["error"]);
        Assert.False((bool)(await client.GetAsync("/api/account/authorization/stash").Json())["isAuthorized"]);
    }

    private void AddSettings(JsonNode session)
    {
        factory.Db(db => db.StashAuthorizationSettings.Add(new StashAuthorizationSettings
        {
            AccountId = (int)session["accounts"][0]["accountId"],
            Url = factory.StubUrl,
            ConsumerKey = "landedex",
            SigningKey = factory.ConsumerKey.ToXmlString(true)
        }));
    }
}
