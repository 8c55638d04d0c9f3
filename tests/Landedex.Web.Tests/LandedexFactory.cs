/*
 * Hosts the program in memory for the tests, with each factory instance on its own temporary
 * folder. Settings lets derived factories add configuration, but it only takes effect if it is
 * filled before the host is first built. Db runs an action on a database context from a fresh
 * service scope and saves afterwards. SignUp and HttpExtensions wrap the requests the tests
 * repeat, and Json turns any failed status into a failed assertion that shows the status code and
 * the body.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Landedex.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Landedex.Web.Tests;

/// <summary>
/// The real program on a fresh SQLite file and storage folder of its own.
/// </summary>
public class LandedexFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Created once per factory instance, so every test in a class sharing a fixture uses the same
    /// database file.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("landedex-tests-").FullName;

    /// <summary>
    /// Read in ConfigureWebHost, which runs when the host is first built, so entries added after
    /// the first CreateClient or Services call have no effect.
    /// </summary>
    public Dictionary<string, string> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={Path.Combine(Folder, "landedex.db")}");
        builder.UseSetting("Landedex:StoragePath", Path.Combine(Folder, "storage"));
        // Applied after the two fixed settings, so an entry with the same key replaces them.
        foreach (var setting in Settings)
            builder.UseSetting(setting.Key, setting.Value);
    }

    public void Db(Action<LandedexDbContext> action)
    {
        // The scope owns the context and disposes of it when the method returns.
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LandedexDbContext>();
        action(db);
        // Saved after the action, so the action only needs to change or add tracked entities.
        db.SaveChanges();
    }

    /// <summary>
    /// A client signed up as a new user; the session model is in Session.
    /// </summary>
    public async Task<(HttpClient Client, JsonNode Session)> SignUp(string fullName, string email, string invitation = null)
    {
        var client = CreateClient();
        // With invitation null the user gets a new account of their own. The password and
        // recaptcha answer are fixed for all users.
        var response = await client.PostAsJsonAsync("/api/account/signup", new { fullName, email, password = "secret1", invitation, recaptchaResponse = "answer" });
        response.EnsureSuccessStatusCode();
        return (client, JsonNode.Parse(await response.Content.ReadAsStringAsync()));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled SQLite connections can keep the database file open, which would make the folder
        // delete fail. An IOException there is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public static class HttpExtensions
{
    public static Task<JsonNode> AddProject(this HttpClient client, string name, string repositoryName)
    {
        return client.PostAsJsonAsync("/api/projects", new { repositoryProvider = "gitHub", repositoryName, projectName = name }).Json();
    }

    public static Task<JsonNode> StartBuild(this HttpClient client, string accountName, string projectSlug, string branch)
    {
        return client.PostAsJsonAsync("/api/builds", new { accountName, projectSlug, branch }).Json();
    }

    public static async Task<JsonNode> Json(this Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        // A failed status fails the test with the status code and the body as the message.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return JsonNode.Parse(body);
    }
}
