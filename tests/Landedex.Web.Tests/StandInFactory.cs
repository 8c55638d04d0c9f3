using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Landedex.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Landedex.Web.Tests;

/// <summary>
/// The program with the settings pointing at the stand-in (stubs/), which runs on a free
/// loopback port on a data file of one GitHub user, one Bitbucket consumer and two Azure DevOps users.
/// </summary>
public class StandInFactory : LandedexFactory
{
    public const string GitHubToken = "gh-token";
    private readonly WebApplication stub;

    public RSA ConsumerKey { get; } = RSA.Create(2048);
    public string StubUrl { get; }

    public StandInFactory()
    {
        var data = new
        {
            gitHubUsers = new[] { new { token = GitHubToken, teams = new[] { new { id = 101, name = "Developers", organization = "acme" }, new { id = 102, name = "Release", organization = "acme" } } } },
            bitbucketConsumers = new[] { new { key = "landedex", publicKey = ConsumerKey.ToXmlString(false) } },
            azureAppSecret = "app-secret",
            azureUsers = new[]
            {
                new { id = "u-1", alias = "ann-dev", email = "ann.dev@example.com", name = "Ann Dev", accounts = new[] { "acme-devops" } },
                new { id = "u-2", alias = "bob-dev", email = "bob@example.com", name = "Bob Dev", accounts = new string[0] }
            },
            recaptchaSecret = "captcha-secret"
        };
        var path = Path.Combine(Folder, "stubs.json");
        File.WriteAllText(path, JsonSerializer.Serialize(data));
        stub = StubServer.Start("--urls", "http://127.0.0.1:0", "--data", path);
        StubUrl = stub.Urls.First();

        Settings["Landedex:GitHubApiUrl"] = StubUrl;
        Settings["Landedex:VsoUrl"] = StubUrl;
        Settings["Landedex:VsoAppId"] = "app-id";
        Settings["Landedex:VsoAppSecret"] = "app-secret";
        Settings["Landedex:RecaptchaSecretKey"] = "captcha-secret";
        Settings["Landedex:RecaptchaVerifyUrl"] = StubUrl + "/recaptcha/api/siteverify";
    }

    /// <summary>
    /// A client that leaves redirects to the test, signed in when a name is given.
    /// </summary>
    public async Task<(HttpClient Client, JsonNode Session)> Client(string fullName = null)
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        if (fullName == null)
            return (client, null);

        var email = fullName.Replace(' ', '.').ToLowerInvariant() + "@example.com";
        var session = await client.PostAsJsonAsync("/api/account/signup", new { fullName, email, password = "secret1", recaptchaResponse = "answer" }).Json();
        return (client, session);
    }

    /// <summary>
    /// Follows the program's redirect to the stand-in's sign-in step, and gives the path and
    /// query it sends the user back to.
    /// </summary>
    public static async Task<string> ThroughStandIn(HttpResponseMessage response, string login = null)
    {
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var back = await http.GetAsync(response.Headers.Location + (login == null ? "" : "&login=" + login));
        Assert.Equal(HttpStatusCode.Redirect, back.StatusCode);
        return back.Headers.Location.PathAndQuery;
    }

    /// <summary>
    /// The results an OAuth callback page hands to the app.
    /// </summary>
    public static async Task<JsonNode> Results(HttpResponseMessage page)
    {
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var html = await page.Content.ReadAsStringAsync();
        return JsonNode.Parse(Regex.Match(html, @"oauthCallbackResults = (.*);").Groups[1].Value);
    }

    protected override void Dispose(bool disposing)
    {
        ((IDisposable)stub).Dispose();
        base.Dispose(disposing);
    }
}
