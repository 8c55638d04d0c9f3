/*
 * Checks the home page markup, the redirect to a secure connection, signing up, and the 401
 * answered to API calls made without signing in.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Landedex.Web.Tests;

public class HomeAndSignupTests : IClassFixture<LandedexFactory>
{
    private readonly LandedexFactory factory;

    public HomeAndSignupTests(LandedexFactory factory)
    {
        this.factory = factory;
    }

    [Fact]
    public async Task HomePageHasTheManifestTagsAndVersion()
    {
        var html = await factory.CreateClient().GetStringAsync("/");

        Assert.Contains("<script src=\"/dist/app.js\"></script>", html);
        Assert.Contains("<link rel=\"stylesheet\" href=\"/dist/app.css\" />", html);
        // The program's version is written into the page as JSON.
        Assert.Contains("\"version\":\"1.0.0.0\"", html);
    }

    [Fact]
    public async Task RequireSecureConnectionRedirectsPagePathsTo443()
    {
        // WithWebHostBuilder makes a separate host with the setting on, so the shared fixture
        // keeps its own settings.
        var secure = factory.WithWebHostBuilder(b => b.UseSetting("Landedex:RequireSecureConnection", "true"));
        // Redirects are not followed, so the Location header can be read.
        var response = await secure.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).GetAsync("/project/ann/web");

        // The redirect keeps the path and moves to https on port 443.
        Assert.Equal(new Uri("https://localhost:443/project/ann/web"), response.Headers.Location);
    }

    [Fact]
    public async Task SignupSignsInAndRefusesATakenEmail()
    {
        var (client, session) = await factory.SignUp("Ann Lee", "ann@example.com");

        Assert.Equal("ann@example.com", (string)session["user"]["email"]);
        // The account name is the full name in lowercase, with a hyphen for the space.
        Assert.Equal("ann-lee", (string)session["accounts"][0]["name"]);
        Assert.Contains("UpdateAccountDetails", session["accounts"][0]["permissions"].AsArray().Select(p => (string)p));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/account/nuget")).StatusCode);

        // The email differs only in case from the one already used, and it is still refused as
        // taken.
        var again = await factory.CreateClient().PostAsJsonAsync("/api/account/signup", new { fullName = "Ann Lee", email = "ANN@example.com", password = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Contains("already exists", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ApiWithoutSignInAnswers401()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/api/account/nuget")).StatusCode);
    }
}
