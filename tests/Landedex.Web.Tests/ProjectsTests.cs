/*
 * Exercises the project endpoints through a signed-up client in each test. The tests cover adding,
 * listing and paging projects, settings and access rights, YAML validation and storage with
 * encrypted values, renaming the NuGet feed, project events, and deleting the build cache and the
 * project. Each test uses its own account, because the fixture's database is shared across the
 * class.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;

namespace Landedex.Web.Tests;

public class ProjectsTests : IClassFixture<LandedexFactory>
{
    private readonly LandedexFactory factory;

    public ProjectsTests(LandedexFactory factory)
    {
        this.factory = factory;
    }

    [Fact]
    public async Task ProjectsAreAddedListedAndPaged()
    {
        var (client, _) = await factory.SignUp("List Er", "list@example.com");
        var web = await client.AddProject("Web App", "list/web");
        // The same name again gets the slug "web-app-2", which the list check below relies on.
        await client.AddProject("Web App", "list/web2");
        await client.AddProject("Tools", "list/tools");
        Assert.Equal("web-app", (string)web["slug"]);

        var list = await client.GetAsync("/api/projects").Json();
        // The list is ordered by name.
        Assert.Equal(new[] { "Tools", "Web App", "Web App" }, list.AsArray().Select(p => (string)p["name"]));
        Assert.Contains("web-app-2", list.AsArray().Select(p => (string)p["slug"]));

        (await client.PutAsJsonAsync("/api/projects", new { projectId = (int)web["projectId"], name = "Web App", tags = new[] { "front" }, isPrivateRepository = true })).EnsureSuccessStatusCode();
        // Only "list/web" carries the tag "front", and the answer also lists the tags in use.
        var byTag = await client.GetAsync("/api/projects/paged?pageIndex=0&pageSize=5&filterByTag=front").Json();
        Assert.Equal("list/web", (string)byTag["list"][0]["repositoryName"]);
        Assert.Equal("front", (string)byTag["tags"][0]);
        // Two projects match "web". With pageSize 1 that makes two pages, and pageIndex 1 counts
        // from zero, so it is the last page: there is a previous page but no next one.
        var byName = await client.GetAsync("/api/projects/paged?pageIndex=1&pageSize=1&filterByName=web").Json();
        Assert.Equal(2, (int)byName["totalPages"]);
        Assert.True((bool)byName["hasPreviousPage"]);
        Assert.False((bool)byName["hasNextPage"]);
    }

    [Fact]
    public async Task SettingsAnswerAndAccessRightsAndAccountsAreChecked()
    {
        var (client, session) = await factory.SignUp("Set Tings", "settings@example.com");
        var (other, _) = await factory.SignUp("Oth Er", "other-settings@example.com");
        var project = await client.AddProject("Api", "set/api");

        var settings = await client.GetAsync("/api/projects/set-tings/api/settings").Json();
        // The default image is Ubuntu2404, and two images are offered.
        Assert.Equal("Ubuntu2404", (string)settings["defaultImageName"]);
        Assert.Equal(2, settings["images"].AsArray().Count);
        // A new project starts at build number 1.
        Assert.Equal(1, (int)settings["settings"]["nextBuildNumber"]);
        // A user of another account gets 404, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync("/api/projects/set-tings/api/details")).StatusCode);

        (await client.PutAsync("/api/projects/set-tings/api/settings/build-number", JsonContent.Create(new { nextBuildNumber = 7 }))).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync("/api/projects/set-tings/api/settings/retention-policy", new { daysToKeep = 3 })).EnsureSuccessStatusCode();
        settings = await client.GetAsync("/api/projects/set-tings/api/settings").Json();
        Assert.Equal(7, (int)settings["settings"]["nextBuildNumber"]);
        Assert.Equal(3, (int)settings["retentionPolicy"]["daysToKeep"]);

        var roleId = (int)session["accounts"][0]["roleId"];
        // Narrows the user's own role to "View" on this project.
        var rights = new[] { new { roleId, rights = new[] { "View" } } };
        (await client.PutAsJsonAsync("/api/projects", new { projectId = (int)project["projectId"], name = "Api", isPrivateRepository = true, accessRights = rights })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/projects/set-tings/api/details")).StatusCode);
        // "View" still allows the details but not the settings.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/projects/set-tings/api/settings")).StatusCode);
    }

    [Fact]
    public async Task YamlIsValidatedStoredAndKeepsSecureValuesEncrypted()
    {
        var (client, _) = await factory.SignUp("Yam L", "yaml@example.com");
        await client.AddProject("Site", "yaml/site");

        // The indented second line is invalid YAML. The position is 1-based, and column 8 falls on
        // the colon after "image".
        var invalid = await client.PostAsync("/api/projects/validate-yaml", new StringContent("version: 1\n  image: x\n")).Json();
        Assert.False((bool)invalid["isValid"]);
        Assert.Equal(2, (int)invalid["line"]);
        Assert.Equal(8, (int)invalid["column"]);

        // The body of the encrypt answer is used as is for the secure value.
        var secret = await (await client.PostAsJsonAsync("/api/account/encrypt", new { plainValue = "hunter2" })).Content.ReadAsStringAsync();
        // The doubled braces in the interpolated string leave a literal "{build}" in the YAML.
        var yaml = $"version: 2.1.{{build}}\nimage: [Ubuntu2404, Visual Studio 2022]\nenvironment:\n  MODE: release\n  TOKEN:\n    secure: {secret}\n";
        Assert.True((bool)(await client.PostAsync("/api/projects/validate-yaml", new StringContent(yaml)).Json())["isValid"]);
        (await client.PutAsync("/api/projects/yam-l/site/settings/yaml", new StringContent(yaml))).EnsureSuccessStatusCode();

        var variables = await client.GetAsync("/api/projects/yam-l/site/settings/environment-variables").Json();
        // Index 1 is TOKEN, after MODE, and its value comes back decrypted.
        Assert.Equal("hunter2", (string)variables[1]["value"]);
        var exported = await client.GetStringAsync("/api/projects/yam-l/site/settings/yaml");
        // The exported YAML keeps the encrypted value, and writes the image list as a block
        // sequence.
        Assert.Contains($"secure: {secret}", exported);
        Assert.Contains("version: 2.1.{build}", exported);
        Assert.Contains("- Visual Studio 2022", exported);

        // A variable stored with isEncrypted comes back in plain text from the variables endpoint
        // but never in the exported YAML.
        var put = new[] { new { name = "PW", value = "p@ss", isEncrypted = true } };
        (await client.PutAsJsonAsync("/api/projects/yam-l/site/settings/environment-variables", put)).EnsureSuccessStatusCode();
        Assert.Equal("p@ss", (string)(await client.GetAsync("/api/projects/yam-l/site/settings/environment-variables").Json())[0]["value"]);
        Assert.DoesNotContain("p@ss", await client.GetStringAsync("/api/projects/yam-l/site/settings/yaml"));
    }

    [Fact]
    public async Task FeedIsRenamedAndEventsAreListed()
    {
        var (client, _) = await factory.SignUp("Fe Ed", "feed@example.com");
        await client.AddProject("Lib", "feed/lib");

        (await client.PutAsJsonAsync("/api/projects/fe-ed/lib/settings/nuget", new { renamedFeedId = "lib-feed" })).EnsureSuccessStatusCode();
        // The PUT has no body and answers the feed, which carries the renamed id.
        var feed = await client.PutAsync("/api/projects/fe-ed/lib/settings/nuget/api-key", null).Json();
        Assert.Equal("lib-feed", (string)feed["id"]);

        var events = await client.GetAsync("/api/projects/fe-ed/lib/events?recordsCount=10").Json();
        // Events come newest first: the key was regenerated, the feed renamed, and before that the
        // project added.
        Assert.Equal(3, events.AsArray().Count);
        Assert.Contains("re-generated", (string)events[0]["message"]);
        Assert.Contains("renamed to \"lib-feed\"", (string)events[1]["message"]);
        Assert.Contains("added", (string)events[2]["message"]);
    }

    [Fact]
    public async Task BuildCacheAndProjectAreDeleted()
    {
        var (client, _) = await factory.SignUp("De Lete", "delete@example.com");
        var project = await client.AddProject("Old", "delete/old");
        // The project's build cache lives under storage/cache/<projectId> in the factory's folder.
        var cache = Path.Combine(factory.Folder, "storage", "cache", project["projectId"].ToString());
        Directory.CreateDirectory(cache);

        (await client.DeleteAsync("/api/projects/de-lete/old/buildcache")).EnsureSuccessStatusCode();
        Assert.False(Directory.Exists(cache));

        (await client.DeleteAsync("/api/projects/de-lete/old")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/projects/de-lete/old/details")).StatusCode);
        // Account events come newest first: the project deletion, then the cache deletion, then
        // the project being added.
        var events = await client.GetAsync("/api/account/events?recordsCount=3").Json();
        Assert.Contains("deleted by", (string)events[0]["message"]);
        Assert.Contains("Build cache deleted", (string)events[1]["message"]);
        Assert.Contains("added by", (string)events[2]["message"]);
    }
}
