/*
 * Drives the build endpoints of the hosted program over HTTP and checks build versions, branch and
 * history pages, cancelling and deleting builds, re-runs of incomplete jobs and status badges.
 * Every test in the class shares one LandedexFactory, and with it one database, so each test signs
 * up its own user with a distinct email and works in its own account. Some build and job states
 * have no route in these tests, so SetStatus writes them straight into the database through
 * factory.Db before the next request reads them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Landedex.Web.Tests;

public class BuildsTests : IClassFixture<LandedexFactory>
{
    /// <summary>
    /// Shared by every test in the class through IClassFixture, so rows left by one test are still
    /// there for the next.
    /// </summary>
    private readonly LandedexFactory factory;

    public BuildsTests(LandedexFactory factory)
    {
        this.factory = factory;
    }

    /// <summary>
    /// Signs up a user and adds a project named "App" whose repository name is the email plus
    /// "/app", so the project slug is always "app". The account slug comes from the full name, as
    /// in "Bra Nch" giving "bra-nch". With isPublic it then marks the repository public, which the
    /// anonymous badge requests depend on.
    /// </summary>
    private async Task<HttpClient> SignUpWithProject(string name, string email, bool isPublic = false)
    {
        var (client, _) = await factory.SignUp(name, email);
        var project = await client.AddProject("App", $"{email}/app");
        if (isPublic)
            (await client.PutAsJsonAsync("/api/projects", new { projectId = (int)project["projectId"], name = "App", isPrivateRepository = false })).EnsureSuccessStatusCode();

        return client;
    }

    /// <summary>
    /// Sets the build's Status and the Status of each job linked to it, using jobStatus for the
    /// jobs when given and otherwise the build status. For example, SetStatus(id, "failed",
    /// "success") gives a failed build whose jobs all succeeded. Db saves the changes after this
    /// action returns.
    /// </summary>
    private void SetStatus(int buildId, string status, string jobStatus = null)
    {
        factory.Db(db =>
        {
            var build = db.Builds.Find(buildId);
            build.Status = status;
            foreach (var job in build.Jobs)
                job.Job.Status = jobStatus ?? status;
        });
    }

    [Fact]
    public async Task BuildsOnTwoBranchesShowInThePages()
    {
        var client = await SignUpWithProject("Bra Nch", "branch@example.com");
        // The first build of a new project gets version 1.0.1 and the second gets 1.0.2, which the
        // build/1.0.2 lookup below relies on.
        var main = await client.PostAsJsonAsync("/api/builds", new { accountName = "bra-nch", projectSlug = "app", branch = "main", environmentVariables = new { A = "1" } }).Json();
        var dev = await client.StartBuild("bra-nch", "app", "dev");

        Assert.Equal("1.0.1", (string)main["version"]);
        Assert.Equal("queued", (string)main["jobs"][0]["status"]);
        // Without YAML settings a build has one job, named after the default image.
        Assert.Equal("Image: Ubuntu2404", (string)main["jobs"][0]["name"]);
        // The project page shows the newest build on any branch, here the dev build, while the
        // branch page shows the newest build on that branch.
        Assert.Equal((int)dev["buildId"], (int)(await client.GetAsync("/api/projects/bra-nch/app").Json())["build"]["buildId"]);
        Assert.Equal("main", (string)(await client.GetAsync("/api/projects/bra-nch/app/branch/main").Json())["build"]["branch"]);
        Assert.Equal("dev", (string)(await client.GetAsync("/api/projects/bra-nch/app/build/1.0.2").Json())["build"]["branch"]);
        Assert.Single((await client.GetAsync($"/api/projects/bra-nch/app/builds/{main["buildId"]}").Json())["build"]["jobs"].AsArray());

        // Starting from the dev build's id, history returns only builds older than it, so main's
        // build is the single entry.
        var history = await client.GetAsync($"/api/projects/bra-nch/app/history?recordsNumber=5&startBuildId={dev["buildId"]}&includeJobs=true").Json();
        Assert.Equal((int)main["buildId"], (int)history["builds"].AsArray().Single()["buildId"]);
        Assert.NotNull(history["builds"][0]["jobs"]);
        // An anonymous client gets 404 for the private project, not 401 or 403.
        Assert.Equal(HttpStatusCode.NotFound, (await factory.CreateClient().GetAsync("/api/projects/bra-nch/app")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/builds", new { accountName = "bra-nch", projectSlug = "nope" })).StatusCode);
    }

    [Fact]
    public async Task BuildsAreCancelledDeletedAndLogged()
    {
        var client = await SignUpWithProject("Can Cel", "cancel@example.com");
        var first = await client.StartBuild("can-cel", "app", "main");
        var second = await client.StartBuild("can-cel", "app", "main");

        (await client.DeleteAsync("/api/builds/can-cel/app/1.0.1")).EnsureSuccessStatusCode();
        // Setting a build's status to "running" through this route answers 404, while the same
        // route with "cancelled" succeeds on the next line.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"/api/account/can-cel/builds/{second["buildId"]}", new { status = "running" })).StatusCode);
        (await client.PutAsJsonAsync($"/api/account/can-cel/builds/{second["buildId"]}", new { status = "cancelled" })).EnsureSuccessStatusCode();
        // The DELETE by version 1.0.1 cancelled the first build but kept it, and its job was
        // cancelled as well.
        var cancelled = await client.GetAsync($"/api/projects/can-cel/app/builds/{first["buildId"]}").Json();
        Assert.Equal("cancelled", (string)cancelled["build"]["status"]);
        Assert.Equal("cancelled", (string)cancelled["build"]["jobs"][0]["status"]);

        // Events come newest first: the cancellation message, then the message from when the build
        // was queued.
        var events = await client.GetAsync($"/api/builds/{first["buildId"]}/events?recordsCount=5").Json();
        Assert.Equal("Build has been cancelled by user.", (string)events[0]["message"]);
        Assert.Contains("queued", (string)events[1]["message"]);

        (await client.DeleteAsync($"/api/builds/{second["buildId"]}")).EnsureSuccessStatusCode();
        // DELETE by build id removes the build itself, so the project page falls back to the first
        // build.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/projects/can-cel/app/builds/{second["buildId"]}")).StatusCode);
        Assert.Equal((int)first["buildId"], (int)(await client.GetAsync("/api/projects/can-cel/app").Json())["build"]["buildId"]);
    }

    [Fact]
    public async Task ReRunIncompleteQueuesOnlyTheFailedJobs()
    {
        var client = await SignUpWithProject("Re Run", "rerun@example.com");
        (await client.PutAsync("/api/projects/re-run/app/settings/yaml", new StringContent("image: [Ubuntu2404, Visual Studio 2022]"))).EnsureSuccessStatusCode();
        // The YAML saved above lists two images, so this build has two jobs.
        var build = await client.StartBuild("re-run", "app", "main");
        int buildId = (int)build["buildId"];
        // The build is marked failed while both jobs succeed, and the next line fails only the
        // second job.
        SetStatus(buildId, "failed", "success");
        factory.Db(db => db.Jobs.Find((string)build["jobs"][1]["jobId"]).Status = "failed");

        // The re-run creates a new build on the same branch. It keeps the first job's success and
        // queues only the failed second job.
        var rebuilt = await client.PutAsJsonAsync("/api/builds", new { buildId, reRunIncomplete = true }).Json();

        Assert.Equal(new[] { "success", "queued" }, rebuilt["jobs"].AsArray().Select(j => (string)j["status"]));
        Assert.Equal("main", (string)rebuilt["branch"]);
        Assert.NotEqual(buildId, (int)rebuilt["buildId"]);
        // The re-run build has no failed or cancelled job, so a second re-run is refused with 400
        // and the message below.
        var refused = await client.PutAsJsonAsync("/api/builds", new { buildId = (int)rebuilt["buildId"], reRunIncomplete = true });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal($"No failed or cancelled jobs in build with ID {rebuilt["buildId"]}", (string)JsonNode.Parse(await refused.Content.ReadAsStringAsync())["message"]);
    }

    [Fact]
    public async Task BadgesShowTheLastBuildOfAPublicProject()
    {
        var client = await SignUpWithProject("Bad Ge", "badge@example.com", isPublic: true);
        // The details carry the project's statusBadgeId, which the anonymous badge routes below
        // take in place of the account and project slugs.
        var details = await client.GetAsync("/api/projects/bad-ge/app/details").Json();
        var anonymous = factory.CreateClient();
        var badge = $"/api/projects/status/{details["statusBadgeId"]}";
        SetStatus((int)(await client.StartBuild("bad-ge", "app", "main"))["buildId"], "success");

        // A passing badge is 106 wide with the green fill "#4c1".
        var passing = await anonymous.GetStringAsync(badge + "?svg=true");
        Assert.Contains("width=\"106\"", passing);
        Assert.Contains(">passing<", passing);
        Assert.Contains("#4c1", passing);
        // This route finds the badge by provider and repository name. passingText "a%26b" decodes
        // to "a&b", is escaped in the SVG, and gives a narrower badge 56 wide.
        var custom = await anonymous.GetStringAsync("/api/projects/status/gitHub/badge@example.com/app?svg=true&passingText=a%26b");
        Assert.Contains(">a&amp;b<", custom);
        Assert.Contains("width=\"56\"", custom);
        // With retina=true the branch badge is answered as a PNG image.
        var png = await anonymous.GetAsync(badge + "/branch/main?retina=true");
        Assert.Equal("image/png", png.Content.Headers.ContentType.MediaType);

        // A newer failed build turns the badge to failing, so the badge follows the latest build.
        SetStatus((int)(await client.StartBuild("bad-ge", "app", "main"))["buildId"], "failed");
        Assert.Contains(">failing<", await anonymous.GetStringAsync(badge + "?svg=true"));
        // A badge id that matches no project gives the "unknown" badge rather than an error.
        Assert.Contains(">unknown<", await anonymous.GetStringAsync("/api/projects/status/none?svg=true"));
    }
}
