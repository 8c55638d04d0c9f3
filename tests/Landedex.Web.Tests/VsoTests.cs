/*
 * Exercises the Azure DevOps flow at /vso in its Signup, Login, Link and Authorize modes. Each
 * mode is a redirect that ThroughStandIn follows to return the callback URL, and the same client
 * must then request that URL so it carries the cookie set when the flow started. Results reads the
 * callback's JSON, where a null error means success, and the authorization endpoint then reports
 * isAuthorized.
 */
using System.Net;
using System.Net.Http.Json;

namespace Landedex.Web.Tests;

public class VsoTests : IClassFixture<StandInFactory>
{
    private readonly StandInFactory factory;

    public VsoTests(StandInFactory factory)
    {
        this.factory = factory;
    }

    [Fact]
    public async Task SignupMakesAnAccountAndLoginSignsTheSameUserIn()
    {
        var (signup, _) = await factory.Client();
        var withoutCaptcha = await signup.PostAsJsonAsync("/api/account/signup", new { fullName = "No Captcha", email = "nc@example.com", password = "secret1" });
        // Posting the signup form without a captcha value is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, withoutCaptcha.StatusCode);
        var back = await StandInFactory.ThroughStandIn(await signup.GetAsync("/vso?mode=Signup"));
        Assert.Null((await StandInFactory.Results(await signup.GetAsync(back)))["error"]);
        Assert.True((bool)(await signup.GetAsync("/api/account/acme-devops/authorization/vso").Json())["isAuthorized"]);

        // A fresh client carries no cookies, so being authorized after this login shows it reached
        // the user that Signup created.
        var (login, _) = await factory.Client();
        back = await StandInFactory.ThroughStandIn(await login.GetAsync("/vso?mode=Login"));
        Assert.Null((await StandInFactory.Results(await login.GetAsync(back)))["error"]);
        Assert.True((bool)(await login.GetAsync("/api/account/acme-devops/authorization/vso").Json())["isAuthorized"]);
    }

    [Fact]
    public async Task LinkSetsTheUsernameAndAuthorizeStoresTheTokens()
    {
        var (client, session) = await factory.Client("Bob");
        var (stranger, _) = await factory.Client();
        // Passing bob-dev yields an identity with Bob's email, so a Login from an unrelated
        // session is refused because that email already exists.
        var back = await StandInFactory.ThroughStandIn(await stranger.GetAsync("/vso?mode=Login"), "bob-dev");
        Assert.StartsWith("User with email \"bob@example.com\" already exists.", (string)(await StandInFactory.Results(await stranger.GetAsync(back)))["error"]);

        back = await StandInFactory.ThroughStandIn(await client.GetAsync("/vso?mode=Link"), "bob-dev");
        // Link on Bob's own session attaches the identity, stored as the name and the email joined
        // by a semicolon.
        Assert.Equal("bob-dev;bob@example.com", (string)(await StandInFactory.Results(await client.GetAsync(back)))["user"]["vsoUsername"]);

        var account = (string)session["accounts"][0]["name"];
        back = await StandInFactory.ThroughStandIn(await client.GetAsync($"/vso?mode=Authorize&accountName={account}"));
        Assert.Null((await StandInFactory.Results(await client.GetAsync(back)))["error"]);
        Assert.True((bool)(await client.GetAsync("/api/account/authorization/vso").Json())["isAuthorized"]);
    }

    [Fact]
    public async Task TamperedStateIsRefusedBeforeTheTokenExchange()
    {
        var (client, _) = await factory.Client();
        var back = await StandInFactory.ThroughStandIn(await client.GetAsync("/vso?mode=Login"));
        // The state ends with the nonce that the cookie holds.
        var results = await StandInFactory.Results(await client.GetAsync(back[..^64] + new string('0', 64)));
        Assert.Equal("Azure DevOps authorization request could not be verified. Please try again.", (string)results["error"]);
    }
}
