/*
 * Puts deployment environments and deployments straight into the database, then checks that the
 * deployment, deployable-build and environment endpoints read them back in the expected order and
 * with access checks. Three builds get versions 1.0.1 to 1.0.3, and only the first and third are
 * marked successful. Staging covers all projects and Production only the App project. Hidden
 * covers all projects but gives the user's role just the "Deploy" right.
 */
using System.Net;
using System.Text.Json.Nodes;
using Landedex.Entities;

namespace Landedex.Web.Tests;

public class DeploymentsTests : IClassFixture<LandedexFactory>
{
    private readonly LandedexFactory factory;

    public DeploymentsTests(LandedexFactory factory)
    {
        this.factory = factory;
    }

    [Fact]
    public async Task DeploymentViewsAnswerTheRowsPutInTheDatabase()
    {
        var (client, session) = await factory.SignUp("Dep Loy", "deploy@example.com");
        var (other, _) = await factory.SignUp("Oth Er", "other-deploy@example.com");
        var project = await client.AddProject("App", "deploy/app");
        await client.AddProject("Api", "deploy/api");
        // roleId is the signed-up user's own role in the account.
        int projectId = (int)project["projectId"], accountId = (int)session["accounts"][0]["accountId"], roleId = (int)session["accounts"][0]["roleId"];
        var builds = new List<int>();
        for (var i = 0; i < 3; i++)
            builds.Add((int)(await client.StartBuild("dep-loy", "app", "main"))["buildId"]);

        // Declared outside the Db action so that the id generated on save can be read at the end
        // of the test. Its role rights hold "Deploy" but not "View".
        var hidden = new DeploymentEnvironment { AccountId = accountId, Name = "Hidden", Provider = "FTP", AllProjects = true, AccessRights = { new RoleAccessRights { RoleId = roleId, Rights = { "Deploy" } } } };
        factory.Db(db =>
        {
            db.Builds.Find(builds[0]).Status = "success";
            db.Builds.Find(builds[2]).Status = "success";
            var staging = new DeploymentEnvironment { AccountId = accountId, Name = "Staging", Provider = "FTP", AllProjects = true };
            var production = new DeploymentEnvironment { AccountId = accountId, Name = "Production", Provider = "Azure", ProjectIds = { projectId } };
            db.DeploymentEnvironments.AddRange(staging, production, hidden);
            // Adds three deployments: 1.0.1 to Staging, 1.0.1 to Production and 1.0.3 to Staging.
            foreach (var (build, environment) in new[] { (0, staging), (0, production), (2, staging) })
                db.Deployments.Add(new Deployment { ProjectId = projectId, BuildId = builds[build], Environment = environment, Status = "success", Created = DateTime.UtcNow });
        });

        // Newest first with two records: 1.0.3 on Staging, then 1.0.1 on Production.
        var deployments = await client.GetAsync("/api/projects/dep-loy/app/deployments?recordsNumber=2").Json();
        Assert.Equal(new[] { "1.0.3", "1.0.1" }, deployments["deployments"].AsArray().Select(d => (string)d["buildVersion"]));
        Assert.Equal("Production", (string)deployments["deployments"][1]["environment"]["name"]);
        // Paging from the Production deployment returns only the older ones, here the single
        // Staging deployment of 1.0.1.
        var older = await client.GetAsync($"/api/projects/dep-loy/app/deployments?startDeploymentId={deployments["deployments"][1]["deploymentId"]}").Json();
        Assert.Equal("Staging", (string)older["deployments"].AsArray().Single()["environment"]["name"]);

        // Only successful builds can be deployed, newest first, so the still-queued second build
        // is left out.
        var deployable = await client.GetAsync("/api/projects/dep-loy/app/deployable-builds").Json();
        Assert.Equal(new[] { builds[2], builds[0] }, deployable["builds"].AsArray().Select(b => (int)b["buildId"]));
        Assert.Single((await client.GetAsync($"/api/projects/dep-loy/app/deployable-builds?startBuildId={builds[2]}").Json())["builds"].AsArray());

        var environments = await client.GetAsync("/api/projects/dep-loy/app/deployable-environments").Json();
        // Hidden is not listed even though it covers all projects. The names are sorted before the
        // comparison, so the answer's order is not checked.
        Assert.Equal(new[] { "Production", "Staging" }, environments.AsArray().Select(e => (string)e["name"]).Order());

        var environmentId = (int)environments.AsArray().First(e => (string)e["name"] == "Staging")["deploymentEnvironmentId"];
        var projects = await client.GetAsync($"/api/projects/environment/{environmentId}").Json();
        // Staging covers all projects, so both of the account's projects are listed, Api before
        // App.
        Assert.Equal(new[] { "Api", "App" }, projects.AsArray().Select(p => (string)p["name"]));
        // Another account's user gets 404 for this environment.
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/api/projects/environment/{environmentId}")).StatusCode);
        var refused = await client.GetAsync($"/api/projects/environment/{hidden.DeploymentEnvironmentId}");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        // The user's own role lacks "View" on Hidden, so the answer is 403 with this message.
        Assert.Equal("Access denied: the \"View\" right is required.", (string)JsonNode.Parse(await refused.Content.ReadAsStringAsync())["message"]);
    }
}
