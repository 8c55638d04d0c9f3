/*
 * Tests build job results, events and artifacts over HTTP. Each test signs up a user, adds a
 * project and starts a build. It then plays the build worker by writing result files to storage or
 * by setting rows through factory.Db, and checks what the API gives back.
 */
using System.Net;
using System.Net.Http.Json;
using Landedex.Entities;

namespace Landedex.Web.Tests;

public class BuildJobsTests : IClassFixture<LandedexFactory>
{
    private readonly LandedexFactory factory;

    public BuildJobsTests(LandedexFactory factory)
    {
        this.factory = factory;
    }

    /// <summary>
    /// The account slug is made by lower-casing the name and turning spaces into hyphens, so "Re
    /// Sults" gives "re-sults". Only the first job's id is returned.
    /// </summary>
    private async Task<(HttpClient Client, string JobId, int BuildId)> StartBuild(string name, string email)
    {
        var (client, _) = await factory.SignUp(name, email);
        await client.AddProject("App", $"{email}/app");
        var build = await client.StartBuild(name.Replace(' ', '-').ToLowerInvariant(), "app", "main");
        return (client, (string)build["jobs"][0]["jobId"], (int)build["buildId"]);
    }

    [Fact]
    public async Task JobResultsAreReadFromStorage()
    {
        var (client, jobId, _) = await StartBuild("Re Sults", "results@example.com");
        // Results are read from files under storage/jobs/{jobId} in the factory's folder, so
        // writing them here is all a job needs for the calls below.
        var folder = Directory.CreateDirectory(Path.Combine(factory.Folder, "storage", "jobs", jobId)).FullName;
        File.WriteAllText(Path.Combine(folder, "console.txt"), "Build started");
        File.WriteAllText(Path.Combine(folder, "messages.json"), "{\"list\":[{\"message\":\"Restoring\"}]}");
        File.WriteAllText(Path.Combine(folder, "compilation-messages.json"), "{\"list\":[{\"message\":\"CS0168\",\"line\":3}]}");
        File.WriteAllText(Path.Combine(folder, "tests.json"), "{\"list\":[{\"name\":\"A\",\"outcome\":\"Passed\"},{\"name\":\"B\",\"outcome\":\"Failed\"},{\"name\":\"C\",\"outcome\":\"Passed\"}]}");

        Assert.Equal("Build started", await client.GetStringAsync($"/api/buildjobs/{jobId}/console"));
        // No log file was written, and the log reads as an empty string, not 404.
        Assert.Equal("", await client.GetStringAsync($"/api/buildjobs/{jobId}/log"));
        Assert.Equal("Restoring", (string)(await client.GetAsync($"/api/buildjobs/{jobId}/messages").Json())["list"][0]["message"]);
        Assert.Equal(3, (int)(await client.GetAsync($"/api/buildjobs/{jobId}/compilationmessages").Json())["list"][0]["line"]);
        var tests = await client.GetAsync($"/api/buildjobs/{jobId}/tests").Json();
        // A and C passed and B failed, giving 2 passed and 1 failed.
        Assert.Equal(2, (int)tests["passedCount"]);
        Assert.Equal(1, (int)tests["failedCount"]);
        // An anonymous client gets 404, not 401, for an existing job. A signed-in user also gets
        // 404 for an unknown job id.
        Assert.Equal(HttpStatusCode.NotFound, (await factory.CreateClient().GetAsync($"/api/buildjobs/{jobId}/console")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/buildjobs/missing/tests")).StatusCode);
    }

    [Fact]
    public async Task JobEventsListTheCancellation()
    {
        var (client, jobId, buildId) = await StartBuild("Ev Ents", "job-events@example.com");
        (await client.PutAsJsonAsync($"/api/account/ev-ents/builds/{buildId}", new { status = "cancelled" })).EnsureSuccessStatusCode();

        // After the build is set to cancelled through the account builds route, the job has
        // exactly one event: the cancellation.
        var events = await client.GetAsync($"/api/buildjobs/{jobId}/events?recordsCount=5").Json();
        Assert.Equal("Build has been cancelled by a user.", (string)events.AsArray().Single()["message"]);
    }

    [Fact]
    public async Task ArtifactIsUploadedListedAndDownloaded()
    {
        var (client, jobId, buildId) = await StartBuild("Art Ifact", "artifact@example.com");
        factory.Db(db => db.Artifacts.Add(new Artifact { JobId = jobId, FileName = "bin/app.zip", Name = "app", Type = "Zip" }));
        // Makes 3000 bytes counting 0 to 255 over and over, as the byte cast wraps, so a shifted
        // or cut download would not match.
        var bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        var upload = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "app.zip" } };

        // A raw body without a multipart form is refused with 400. The artifact row added above is
        // not listed until its file arrives.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/artifacts/{jobId}/bin/app.zip", new ByteArrayContent(bytes))).StatusCode);
        Assert.Empty((await client.GetAsync($"/api/buildjobs/{jobId}/artifacts").Json()).AsArray());
        (await client.PostAsync($"/api/artifacts/{jobId}/bin/app.zip", upload)).EnsureSuccessStatusCode();

        var artifact = (await client.GetAsync($"/api/buildjobs/{jobId}/artifacts").Json()).AsArray().Single();
        // The listed size is the uploaded byte count, 3000.
        Assert.Equal(3000, (int)artifact["size"]);
        var download = await client.GetAsync($"/api/buildjobs/{jobId}/artifacts/bin/app.zip");
        Assert.Equal(bytes, await download.Content.ReadAsByteArrayAsync());
        // The download is named after the last path segment, app.zip, with any quotes around it
        // trimmed.
        Assert.Equal("app.zip", download.Content.Headers.ContentDisposition.FileName.Trim('"'));

        string token = null;
        factory.Db(db => token = db.BuildJobs.Find(jobId).ArtifactDownloadToken);
        // With the job's download token in the path, an anonymous client gets the same bytes,
        // while a wrong token gives 404.
        Assert.Equal(bytes, await factory.CreateClient().GetByteArrayAsync($"/api/buildjobs/{jobId}/artifacts/token/{token}/bin/app.zip"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/buildjobs/{jobId}/artifacts/token/wrong/bin/app.zip")).StatusCode);

        factory.Db(db => db.Builds.Find(buildId).Status = "success");
        // Once the build is marked successful, the artifact is reachable by project and branch.
        Assert.Equal(bytes, await client.GetByteArrayAsync("/api/projects/art-ifact/app/artifacts/bin/app.zip?branch=main"));
        factory.Db(db => db.Jobs.Find(jobId).Status = "success");
        // After the job is marked successful, a further upload to it gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/api/artifacts/{jobId}/bin/app.zip", upload)).StatusCode);
    }
}
