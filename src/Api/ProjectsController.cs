/*
 * Serves the project endpoints under the api route: project listings, build and history views,
 * settings reads and writes, deployment lookups, status badge images, and adding, updating and
 * deleting projects. Most actions follow one order: authorize the account name from the route,
 * load the project through the project service, run a project access check, then call the build,
 * deployment, environment or NuGet service and map entities to models. Each account-scoped
 * overload authorizes the account name and then delegates to its unscoped twin. Actions that
 * change a project write an event log entry after the service call returns. Badge actions keep a
 * build status string in the cache service for thirty minutes and render it from embedded PNG or
 * SVG resources, with SVG templates held in a static dictionary shared by all requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Services;
using Landedex.Services.Builds;
using Landedex.Utilities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;

namespace Landedex.Web.Controllers.Api
{
    /// <summary>
    /// The "Cookie or Token" policy is applied to the whole class. Actions that also carry
    /// MyAllowAnonymous, and GetProjectDetails, call AuthorizeAccount only when the loaded project
    /// is a private repository.
    /// </summary>
    [Route("api")]
    [ApiController]
    [Authorize("Cookie or Token")]
    public class ProjectsController : Controller
    {
        /// <summary>
        /// Context of the current caller: it is handed to the services to scope queries, and it
        /// supplies User, Account and Membership for permission checks and log entries.
        /// </summary>
        private ISecurityContext securityContext;
        private IAuthorizationService authorizationService;
        private IProjectService projectService;
        private IBuildWorkerImageService imageService;
        private IBuildCloudConfigurationService buildCloudConfigurationService;
        private IDeploymentService deploymentService;
        private IDeploymentEnvironmentService environmentService;
        private IBuildService buildService;
        /// <summary>
        /// Read and written only by the two status badge actions, for cached status strings and for
        /// the private badge referrer hash.
        /// </summary>
        private ICacheService cache;
        private INuGetServiceV2 nugetService;
        /// <summary>
        /// Receives one info entry after each change made here; GetProjectEvents reads project
        /// entries back from it.
        /// </summary>
        private IEventLogService eventLog;

        /// <summary>
        /// All eleven dependencies are stored as given and none is checked, so a null only surfaces
        /// when an action uses that field.
        /// </summary>
        public ProjectsController(
            ISecurityContext securityContext,
            IAuthorizationService authorizationService,
            IProjectService projectService,
            IBuildWorkerImageService imageService,
            IBuildCloudConfigurationService buildCloudConfigurationService,
            IDeploymentService deploymentService,
            IDeploymentEnvironmentService environmentService,
            IBuildService buildService,
            ICacheService cache,
            INuGetServiceV2 nugetService,
            IEventLogService eventLog)
        {
            this.securityContext = securityContext;
            this.authorizationService = authorizationService;
            this.projectService = projectService;
            this.imageService = imageService;
            this.deploymentService = deploymentService;
            this.buildService = buildService;
            this.buildCloudConfigurationService = buildCloudConfigurationService;
            this.environmentService = environmentService;
            this.cache = cache;
            this.nugetService = nugetService;
            this.eventLog = eventLog;
        }

        /// <summary>
        /// This is an iterator method (yield return), so neither query runs until the caller starts
        /// enumerating, and each new enumeration runs both queries again.
        /// </summary>
        [HttpGet, Route("projects")]
        public IEnumerable<ProjectModel> GetProjects()
        {
            // OrderBy on HasValue sorts false before true, so projects with no current build come
            // first and are ordered by name alone, since their ids are all null; the rest follow
            // with the highest current build id first. Example: A (none), B (build 7), C (build
            // 12) lists as A, C, B.
            var projects = projectService
                .GetProjects(securityContext)
                .OrderBy(p => p.CurrentBuildId.HasValue)
                .ThenByDescending(p => p.CurrentBuildId)
                .ThenBy(p => p.Name)
                .ToList();

            // Builds are loaded once for the whole account and kept only if they are their
            // project's current build or queued, running or cancelling; the loop then picks each
            // project's share in memory.
            var allBuilds = buildService
                .GetAllBuilds(securityContext.Account)
                .Where(b => b.BuildId == b.Project.CurrentBuildId || b.Status == "queued" || b.Status == "running" || b.Status == "cancelling")
                .ToList();

            foreach (var project in projects)
            {
                var result = projectService.ToBriefModel(project);
                // Newest build id first; a project with no matching build gets an empty list, not
                // null.
                result.Builds = allBuilds
                    .Where(b => b.ProjectId == project.ProjectId)
                    .OrderByDescending(b => b.BuildId)
                    .Select(b => buildService.ToListModel(b))
                    .ToList();

                yield return result;
            }
        }

        [HttpGet, Route("account/{accountName}/projects")]
        public IEnumerable<ProjectModel> GetProjects(string accountName)
        {
            // This overload is not an iterator, so the account check runs at call time, before the
            // lazy sequence from GetProjects() is returned.
            authorizationService.AuthorizeAccount(accountName);

            return GetProjects();
        }

        [HttpGet, Route("projects/paged")]
        public ProjectsPagedResults GetProjectsPaged(int pageIndex, int? pageSize = 0, string filterByName = null, string filterByTag = null)
        {
            // Filled by the out parameter of GetProjectsPaged below.
            int totalPages = 0;
            var result = new ProjectsPagedResults
            {
                List = new List<ProjectModel>(),
                Tags = projectService.GetProjectTags(securityContext),
            };

            var projectsQuery = projectService.GetProjectsPaged(securityContext, securityContext.User, filterByName, filterByTag, pageIndex, pageSize, out totalPages);
            result.TotalPages = totalPages;
            // pageIndex is zero-based: page 0 has no previous page. With totalPages 3, pageIndex 1
            // gives HasNextPage true (2 < 3) and pageIndex 2 gives false (3 < 3 fails).
            result.HasPreviousPage = pageIndex > 0;
            result.HasNextPage = pageIndex + 1 < totalPages;

            // Same filter as in GetProjects; it covers every build in the account, not only those
            // of the projects on this page.
            var allBuilds = buildService
                .GetAllBuilds(securityContext.Account)
                .Where(b => b.BuildId == b.Project.CurrentBuildId || b.Status == "queued" || b.Status == "running" || b.Status == "cancelling")
                .ToList();

            // The page is materialized here, so the per-project matching below runs over two
            // in-memory lists.
            var projects = projectsQuery.ToList();
            foreach (var project in projects)
            {
                var projectModel = projectService.ToBriefModel(project);
                projectModel.Builds = allBuilds
                    .Where(b => b.ProjectId == project.ProjectId)
                    .OrderByDescending(b => b.BuildId)
                    .Select(b => buildService.ToListModel(b))
                    .ToList();

                result.List.Add(projectModel);
            }

            return result;
        }

        [HttpGet, Route("account/{accountName}/projects/paged")]
        public ProjectsPagedResults GetProjectsPaged(string accountName, int pageIndex, int? pageSize = 0, string filterByName = null, string filterByTag = null)
        {
            authorizationService.AuthorizeAccount(accountName);

            return GetProjectsPaged(pageIndex, pageSize, filterByName, filterByTag);
        }

        [Route("projects/environment/{environmentId}"), HttpGet]
        public IEnumerable<DeploymentProjectLookupModel> GetEnvironmentProjects(int environmentId)
        {
            // Sorting and ToList happen on the entities before mapping, so ToLookupModel runs on
            // loaded objects; the final projection copies four fields and is evaluated lazily by
            // the caller.
            return projectService
                .GetEnvironmentProjects(securityContext, environmentId)
                .OrderBy(p => p.Name)
                .ToList()
                .Select(p => projectService.ToLookupModel(p))
                .Select(model => new DeploymentProjectLookupModel
                {
                    ProjectId = model.ProjectId,
                    Name = model.Name,
                    Slug = model.Slug,
                    AccountName = model.AccountName,
                });
        }

        [Route("account/{accountName}/projects/environment/{environmentId}"), HttpGet]
        public IEnumerable<DeploymentProjectLookupModel> GetEnvironmentProjects(string accountName, int environmentId)
        {
            authorizationService.AuthorizeAccount(accountName);

            return GetEnvironmentProjects(environmentId);
        }

        [Route("projects/{accountName}/{projectSlug}/deployments"), HttpGet]
        public ProjectDeploymentsResults GetProjectDeployments(string accountName, string projectSlug, int? recordsNumber = null, int? startDeploymentId = null)
        {
            authorizationService.AuthorizeAccount(accountName);

            // Only 1 through 20 pass through: recordsNumber 5 gives 5, while null, 0, -3 or 50 all
            // give 20.
            int deploymentsPerPage = (recordsNumber.HasValue && recordsNumber.Value > 0 && recordsNumber.Value <= 20) ? recordsNumber.Value : 20;

            var project = projectService.GetProject(accountName, projectSlug);

            // The deployment endpoints use CheckProjectAuthorizedViewAccessRights, whereas the
            // public build views use CheckProjectViewAccessRights.
            this.CheckProjectAuthorizedViewAccessRights(this.securityContext, project);

            var result = new ProjectDeploymentsResults
            {
                Project = projectService.ToListModel(project),
                Deployments = deploymentService.GetProjectDeployments(project, startDeploymentId, deploymentsPerPage),
            };

            return result;
        }

        [Route("projects/{accountName}/{projectSlug}"), HttpGet, MyAllowAnonymous]
        public Task<ProjectBuildResults> GetProjectCurrentBuild(string accountName, string projectSlug)
        {
            var project = projectService.GetProject(accountName, projectSlug);
            // The account is authorized only for private repositories; a public project goes
            // straight to the view check, and so does a null project.
            if (project != null && project.IsPrivateRepository)
            {
                authorizationService.AuthorizeAccount(accountName);
            }

            this.CheckProjectViewAccessRights(this.securityContext, project);

            // CurrentBuild can be null; GetProjectBuildResults then returns the project with a
            // null Build and does not fetch jobs.
            var build = project.CurrentBuild;

            return this.GetProjectBuildResults(project, build);
        }

        [Route("projects/{accountName}/{projectSlug}/builds/{buildId}"), HttpGet, MyAllowAnonymous]
        public Task<ProjectBuildResults> GetProjectBuildById(string accountName, string projectSlug, int buildId)
        {
            var project = projectService.GetProject(accountName, projectSlug);
            if (project != null && project.IsPrivateRepository)
            {
                authorizationService.AuthorizeAccount(accountName);
            }

            this.CheckProjectViewAccessRights(this.securityContext, project);

            // The lookup is by project and build id; a null result ends the request with
            // ResourceNotFoundException.
            var build = buildService.GetBuild(project, buildId);
            if (build == null)
            {
                throw new ResourceNotFoundException("Build not found or access denied.");
            }

            return this.GetProjectBuildResults(project, build);
        }

        /// <summary>
        /// The catch-all {*buildVersion} segment takes the rest of the path, so a version
        /// containing slashes still binds in full.
        /// </summary>
        [Route("projects/{accountName}/{projectSlug}/build/{*buildVersion}"), HttpGet, MyAllowAnonymous]
        public Task<ProjectBuildResults> GetProjectVersionBuild(string accountName, string projectSlug, string buildVersion)
        {
            var project = projectService.GetProject(accountName, projectSlug);
            if (project != null && project.IsPrivateRepository)
            {
                authorizationService.AuthorizeAccount(accountName);
            }

            this.CheckProjectViewAccessRights(this.securityContext, project);

            var build = buildService.GetBuild(project, buildVersion);
            if (build == null)
            {
                throw new ResourceNotFoundException("Build not found or access denied.");
            }

            return this.GetProjectBuildResults(project, build);
        }
        
        /// <summary>
        /// The catch-all {*buildBranch} lets a branch name with slashes, such as "feature/login",
        /// bind as one value.
        /// </summary>
        [Route("projects/{accountName}/{projectSlug}/branch/{*buildBranch}"), HttpGet, MyAllowAnonymous]
        public Task<ProjectBuildResults> GetProjectBranchBuild(string accountName, string projectSlug, string buildBranch)
        {
            var project = projectService.GetProject(accountName, projectSlug);
            if (project != null && project.IsPrivateRepository)
            {
                authorizationService.AuthorizeAccount(accountName);
            }

            this.CheckProjectViewAccessRights(this.securityContext, project);

            // The third argument is fixed to false here; the badge actions pass false for it when
            // no pr flag is given.
            var build = buildService.GetLastBuild(project, buildBranch, false);
            if (build == null)
            {
                throw new ResourceNotFoundException("Build not found or access denied.");
            }

            return this.GetProjectBuildResults(project, build);
        }

        /// <summary>
        /// Shared by the four build views: it maps the project to its brief model and the build to
        /// its full model, then attaches jobs.
        /// </summary>
        private async Task<ProjectBuildResults> GetProjectBuildResults(Entities.Project project, Entities.Build build)
        {
            var result = new ProjectBuildResults
            {
                Project = projectService.ToBriefModel(project),
                Build = build != null ? buildService.ToModel(build) : null,
            };

            if (result.Build != null)
            {
                // Jobs are fetched by the build id of the mapped model, only after mapping
                // succeeded.
                result.Build.Jobs = await this.buildService.GetBuildJobs(result.Build.BuildId);
            }

            return result;
        }
            
        [Route("projects/{accountName}/{projectSlug}/history"), HttpGet, MyAllowAnonymous]
        public async Task<ProjectHistoryResults> GetProjectHistory(string accountName, string projectSlug, int recordsNumber, string branch = null, int? startBuildId = null, bool? includeJobs = false)
        {
            var project = projectService.GetProject(accountName, projectSlug);
            if (project != null && project.IsPrivateRepository)
            {
                authorizationService.AuthorizeAccount(accountName);
            }

            this.CheckProjectViewAccessRights(this.securityContext, project);

            var results = new ProjectHistoryResults
            {
                Project = projectService.ToListModel(project),
                Builds = new List<BuildModel>(),
            };

            // includeJobs is passed both to GetBuilds and to the loop below; recordsNumber and
            // startBuildId go to the service unclamped.
            var builds = this.buildService.GetBuilds(project, branch, startBuildId, recordsNumber, includeJobs);
            foreach (var build in builds)
            {
                var buildModel = this.buildService.ToListModel(build);

                // Null or false skips job loading; when true, one awaited GetBuildJobs call is
                // made per build, one after another, in the order GetBuilds returned them.
                if (includeJobs != null && includeJobs.Value == true)
                {
                    buildModel.Jobs = await this.buildService.GetBuildJobs(build);
                }

                results.Builds.Add(buildModel);
            }

            return results;
        }

        [Route("projects/{accountName}/{projectSlug}/settings"), HttpGet]
        public ProjectSettingsResults GetProjectSettings(string accountName, string projectSlug)
        {
            authorizationService.AuthorizeAccount(accountName);

            var project = projectService.GetProject(accountName, projectSlug);

            // Only when the manage check returns true is RequirePermission also called with the
            // two named permissions. The same pattern guards every settings action below.
            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }

            var result = new ProjectSettingsResults
            {
                Project = projectService.ToListModel(project),
                Settings = projectService.ToSettingsModel(project, true),
                Images = this.imageService.GetAvailableImages(project.Account).Select(image => this.imageService.ToModel(image)).ToList(),
                BuildClouds = this.buildCloudConfigurationService.GetCloudNames(project.Account),
                DefaultImageName = imageService.ToModel(imageService.GetDefaultImage(project.Account)).Name,
                RetentionPolicy = projectService.GetProjectRetentionPolicy(project),
            };
            
            return result;
        }

        [Route("projects/{accountName}/{projectSlug}/details"), HttpGet]
        public ProjectModel GetProjectDetails(string accountName, string projectSlug)
        {
            var project = projectService.GetProject(accountName, projectSlug);
            if (project != null && project.IsPrivateRepository)
            {
                authorizationService.AuthorizeAccount(accountName);
            }

            this.CheckProjectViewAccessRights(this.securityContext, project);

            return projectService.ToListModel(project);
        }

        [Route("projects/{accountName}/{projectSlug}/settings/yaml"), HttpGet]
        public IActionResult GetProjectSettingsYml(string accountName, string projectSlug, bool? download = false)
        {
            authorizationService.AuthorizeAccount(accountName);

            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }

            // Passes false as the second argument, where GetProjectSettings and the environment
            // variables action pass true.
            var model = projectService.ToSettingsModel(project, false);
            // VersionFormat sits on the settings model, not on Configuration, so it is copied
            // across before serializing; otherwise it would not reach the YAML.
            model.Configuration.VersionFormat = model.VersionFormat;

            var ymlConfiguration = YamlConfiguration.Serialize(model.Configuration);

            // download=true returns the YAML as UTF-8 bytes with a Content-Disposition filename;
            // anything else returns it as text/plain.
            if (download.HasValue && download.Value)
            {
                this.Response.Headers["Content-Disposition"] = "inline; filename=landedex.yml";
                return File(Encoding.UTF8.GetBytes(ymlConfiguration), "application/octet-stream");
            }

            return Content(ymlConfiguration, "text/plain", Encoding.UTF8);
        }

        [Route("projects/{accountName}/{projectSlug}/settings/environment-variables"), HttpGet]
        public IList<SecurableVariable> GetProjectSettingsEnvironmentVariables(string accountName, string projectSlug)
        {
            authorizationService.AuthorizeAccount(accountName);

            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }

            // Only the environment variables list from the configuration is returned.
            var model = projectService.ToSettingsModel(project, true);
            return model.Configuration.EnvironmentVariables;
        }

        [Route("projects/{accountName}/{projectSlug}/deployable-builds"), HttpGet]
        public ProjectDeploymentBuildsResults GetProjectDeploymentBuilds(string accountName, string projectSlug, int? recordsNumber = null, int? startBuildId = null)
        {
            authorizationService.AuthorizeAccount(accountName);

            var project = projectService.GetProject(accountName, projectSlug);

            this.CheckProjectAuthorizedViewAccessRights(this.securityContext, project);

            // Unlike GetProjectDeployments, startBuildId and recordsNumber are passed to the build
            // service unclamped, nulls included.
            var builds = this.buildService.GetDeployableBuilds(project, startBuildId, recordsNumber);

            var result = new ProjectDeploymentBuildsResults
            {
                Project = projectService.ToListModel(project),
                Builds = builds,
            };
            
            return result;
        }
        
        [Route("projects/{accountName}/{projectSlug}/deployable-environments"), HttpGet]
        public IEnumerable<DeploymentEnvironmentLookupModel> GetProjectDeploymentEnvironments(string accountName, string projectSlug)
        {
            authorizationService.AuthorizeAccount(accountName);

            var project = projectService.GetProject(accountName, projectSlug);

            this.CheckProjectAuthorizedViewAccessRights(this.securityContext, project);

            // Environments are looked up by project id under the caller's context; the projection
            // to the lookup model is lazy.
            return environmentService
                .GetProjectEnvironments(this.securityContext, project.ProjectId)
                .Select(model => new DeploymentEnvironmentLookupModel
                {
                    DeploymentEnvironmentId = model.DeploymentEnvironmentId,
                    Name = model.Name,
                    Provider = model.Provider,
                });
        }

        /// <summary>
        /// Static, so it is shared by all controller instances and requests; it maps an embedded
        /// resource name to the template text, and entries are never removed.
        /// </summary>
        private static ConcurrentDictionary<string, string> _svgTemplates = new ConcurrentDictionary<string, string>();

        [HttpGet, Route("projects/status/{repositoryType}/{*repositoryName}"), MyAllowAnonymous]
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.Any)]
        public async Task<IActionResult> GetProjectStatusImageByRepositoryName(string repositoryType, string repositoryName, string branch = null, bool? retina = null, bool? svg = null, string passingText = null, string failingText = null, string pendingText = null, bool? pr = null)
        {
            // A null branch leaves an empty segment in the key, so it differs from any named
            // branch.
            var cacheKey = $"badge_by_repo_name_{repositoryType}_{repositoryName}_{branch}_{pr}";
            // A non-null value is a cache hit, and the project and build lookups below are then
            // skipped entirely.
            var buildStatus = await this.cache.GetStringAsync(cacheKey);
            if (buildStatus == null)
            {
                // Only projects returned by GetPublicProjectByRepositoryName can produce a status
                // here.
                var project = this.projectService.GetPublicProjectByRepositoryName(repositoryType, repositoryName);
                if (project == null)
                {
                    // An "unknown" result is not cached, so each such request repeats the lookup.
                    // The custom texts are not passed, so the standard template is used.
                    return this.GetProjectStatusImageInternal("unknown", retina, svg);
                }

                // A missing pr flag is treated as false.
                var build = this.buildService.GetLastBuild(project, branch, pr.HasValue ? pr.Value : false);
                if (build == null)
                {
                    return this.GetProjectStatusImageInternal("unknown", retina, svg);
                }

                buildStatus = build.Status;
                // The status is cached for thirty minutes under this key.
                await this.cache.AddAsync(cacheKey, buildStatus, TimeSpan.FromMinutes(30));
                // The key is then handed to the build service together with the project id.
                await this.buildService.AddForLastBuildInvalidation(project.ProjectId, cacheKey);
            }

            return this.GetProjectStatusImageInternal(buildStatus, retina, svg, passingText, failingText, pendingText);
        }

        [HttpGet, Route("projects/status/{id}/branch/{*branch}"), MyAllowAnonymous]
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.Any)]
        public Task<IActionResult> GetProjectStatusImageByBranch(string id, string branch, bool? retina = null, bool? svg = null, string passingText = null, string failingText = null, string pendingText = null, bool? pr = null)
        {
            return this.GetProjectStatusImage(id, branch, retina, svg, passingText, failingText, pendingText, pr);
        }

        [HttpGet, Route("projects/status/{id}"), MyAllowAnonymous]
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.Any)]
        public async Task<IActionResult> GetProjectStatusImage(string id, string branch = null, bool? retina = null, bool? svg = null, string passingText = null, string failingText = null, string pendingText = null, bool? pr = null)
        {
            // Same key scheme as above. For example, id "abc" with no branch and no pr gives
            // "badge_by_id_branch_abc__".
            var cacheKey = $"badge_by_id_branch_{id}_{branch}_{pr}";
            var buildStatus = await this.cache.GetStringAsync(cacheKey);
            if (buildStatus == null)
            {
                var project = this.projectService.GetProjectByStatusBadgeId(id);
                if (project == null)
                {
                    return this.GetProjectStatusImageInternal("unknown", retina, svg);
                }

                var build = this.buildService.GetLastBuild(project, branch, pr.HasValue ? pr.Value : false);
                if (build == null)
                {
                    return this.GetProjectStatusImageInternal("unknown", retina, svg);
                }

                // This branch runs only on a cache miss, for private repositories whose type is
                // neither "gitHub" nor "bitBucket".
                if (project.IsPrivateRepository && project.RepositoryType != "gitHub" && project.RepositoryType != "bitBucket")
                {
                    // A request without a Referer header yields an empty string here.
                    string referrer = this.Request.Headers["Referer"].Count > 0 ? this.Request.Headers["Referer"].ToString() : "";
                    if (!referrer.Contains(".landedex.com"))
                    {
                        // The referrer is stored in the "private-status-badges" hash under the
                        // badge id, but only when it lacks the domain checked above.
                        await this.cache.HashAddAsync("private-status-badges", id, referrer);
                    }
                }

                buildStatus = build.Status;
                await this.cache.AddAsync(cacheKey, buildStatus, TimeSpan.FromMinutes(30));
                await this.buildService.AddForLastBuildInvalidation(project.ProjectId, cacheKey);
            }

            return this.GetProjectStatusImageInternal(buildStatus, retina, svg, passingText, failingText, pendingText);
        }

        /// <summary>
        /// Called with a status string from the cache, from a build, or the literal "unknown". The
        /// svg flag picks between an SVG text template and a fixed PNG resource; retina affects
        /// only the PNG path.
        /// </summary>
        private IActionResult GetProjectStatusImageInternal(string buildStatus, bool? retina = null, bool? svg = null, string passingText = null, string failingText = null, string pendingText = null)
        {
            if (svg.HasValue && svg.Value)
            {
                // These pending values apply to any status that is not success, failure or
                // "unknown", such as queued or running.
                var buildColor = "#9f9f9f";
                var text = pendingText ?? "pending";
                var textWidth = 108;
                if (BuildStatus.IsSuccess(buildStatus))
                {
                    buildColor = "#4c1";
                    text = passingText ?? "passing";
                    textWidth = 106;
                }
                else if (BuildStatus.IsFailed(buildStatus))
                {
                    buildColor = "#e05d44";
                    text = failingText ?? "failing";
                    textWidth = 97;
                }
                else if (buildStatus == "unknown")
                {
                    buildColor = "#9f9f9f";
                    text = "unknown";
                    textWidth = 114;
                }

                var resourceName = "Landedex.Web.Resources.Images.build-status.svg";
                // If any custom text is given, the custom template is used and the width is
                // derived from the chosen text. Example: "passing" has 7 characters, giving 7 * 10
                // + 26 = 96.
                if (pendingText != null || passingText != null || failingText != null)
                {
                    resourceName = "Landedex.Web.Resources.Images.build-status-custom.svg";
                    textWidth = text.Length * 10 + 26;
                }

                string fileContent = null;
                // On the first request for a template, it is read from the assembly's manifest
                // resources; later requests reuse the stored text.
                if (!_svgTemplates.TryGetValue(resourceName, out fileContent))
                {
                    using (var reader = new System.IO.StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)))
                    {
                        fileContent = reader.ReadToEnd();
                    }

                    // If two requests load the same template at once, TryAdd keeps the first; both
                    // read the same resource, so either copy is the same.
                    _svgTemplates.TryAdd(resourceName, fileContent);
                }

                // "&" is escaped first so the "&" in the "&lt;" and "&gt;" produced next is not
                // escaped again; the text is inserted into SVG markup.
                text = text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

                // The template's placeholders take {0} width, {1} colour, {2} text and {3} width
                // minus 22. For the 96 example above, {3} is 74.
                return Content(String.Format(fileContent, textWidth, buildColor, text, textWidth - 22), "image/svg+xml", Encoding.UTF8);
            }
            else
            {
                // Without svg, any status that is neither success nor failure, "unknown" included,
                // shows the progress image.
                var name = "build-progress-status";
                if (BuildStatus.IsSuccess(buildStatus))
                {
                    name = "build-success-status";
                }
                else if (BuildStatus.IsFailed(buildStatus))
                {
                    name = "build-failed-status";
                }

                if (retina.HasValue && retina.Value)
                {
                    // With retina, the resource name gets a "retina-" prefix.
                    name = "retina-" + name;
                }

                // For example, a retina success badge loads
                // "Landedex.Web.Resources.Images.retina-build-success-status.png".
                var resourceName = String.Format("Landedex.Web.Resources.Images.{0}.png", name);
                // The resource stream is handed to File, which writes it to the response.
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                return File(stream, "image/png");
            }
        }

        [Route("projects"), HttpPost]
        public async Task<ProjectModel> AddProject(AddProjectRequest request)
        {
            // Adding a project requires the ManageProjects permission, with no project-level
            // check, since the project does not exist yet.
            this.securityContext.RequirePermission("ManageProjects");

            // The project is created under the account of the caller's Membership.
            var project = await projectService.AddProject(securityContext.Membership.Account, request.RepositoryProvider, request.RepositoryName, request.ProjectName, request.RepositoryAuthentication, request.RepositoryUsername, request.RepositoryPassword);

            var model = this.projectService.ToListModel(project);

            // The entry is logged under the new project and also under the caller's account
            // through addSources.
            this.eventLog.Info(EventLogSource.Project, model.ProjectId, $"Project <a href=\"/project/{model.AccountName}/{model.Slug}\">{model.Name}</a> added by <user-details id=\"{this.securityContext.User.UserId}\"></user-details>",
                addSources: new AddSource[] { new AddSource { Source = EventLogSource.Account, SourceId = securityContext.Account.AccountId } });

            return model;
        }

        [Route("account/{accountName}/projects"), HttpPost]
        public Task<ProjectModel> AddProject(string accountName, AddProjectRequest request)
        {
            authorizationService.AuthorizeAccount(accountName);

            return this.AddProject(request);
        }

        [Route("projects/validate-yaml"), HttpPost]
        public async Task<YamlValidationResults> ValidateYamlConfiguration()
        {
            // The body is read as raw text rather than model-bound.
            var ymlSettings = await this.Request.GetRawBodyStringAsync();
            try
            {
                // Parse is called only to see whether it throws; its result is discarded.
                YamlConfiguration.Parse(ymlSettings);
                return new YamlValidationResults { IsValid = true };
            }
            catch (YamlParseException exc)
            {
                // Only YamlParseException becomes an invalid result with its message, line and
                // column; any other exception propagates.
                return new YamlValidationResults { IsValid = false, ErrorMessage = exc.Message, Line = exc.Line, Column = exc.Column };
            }
        }
        
        [Route("account/{accountName}/projects/validate-yaml"), HttpPost]
        public Task<YamlValidationResults> ValidateYamlConfiguration(string accountName)
        {
            authorizationService.AuthorizeAccount(accountName);

            return this.ValidateYamlConfiguration();
        }

        [Route("projects"), HttpPut]
        public async Task UpdateProject(UpdateProjectRequest request)
        {
            // The project is looked up by request.ProjectId, not by account name and slug.
            var project = projectService.GetProject(request.ProjectId);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }

            // The project service applies the request; the log entry is written only after this
            // await completes.
            await projectService.UpdateProject(project, request);
            
            this.eventLog.Info(EventLogSource.Project, request.ProjectId, $"Project settings updated by <user-details id=\"{this.securityContext.User.UserId}\"></user-details>");
        }

        [Route("account/{accountName}/projects"), HttpPut]
        public Task UpdateProject(string accountName, UpdateProjectRequest request)
        {
            authorizationService.AuthorizeAccount(accountName);
            return this.UpdateProject(request);
        }

        [Route("projects/{accountName}/{projectSlug}/settings/yaml"), HttpPut]
        public async Task UpdateProjectSettingsYaml(string accountName, string projectSlug)
        {
            authorizationService.AuthorizeAccount(accountName);
            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }

            var ymlSettings = await this.Request.GetRawBodyStringAsync();
            // The raw YAML body is handed to the project service as is.
            await projectService.UpdateProjectYamlSettings(project, ymlSettings);

            this.eventLog.Info(EventLogSource.Project, project.ProjectId, $"Project YAML settings updated by <user-details id=\"{this.securityContext.User.UserId}\"></user-details>");
        }

        [Route("projects/{accountName}/{projectSlug}/settings/environment-variables"), HttpPut]
        public async Task UpdateProjectSettingsEnvironmentVariables(string accountName, string projectSlug, IList<SecurableVariable> variables)
        {
            authorizationService.AuthorizeAccount(accountName);
            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }


            // The variables list is passed through as bound from the request.
            await projectService.UpdateProjectEnvironmentVariables(project, variables);

            this.eventLog.Info(EventLogSource.Project, project.ProjectId, $"Project environment variables updated by <user-details id=\"{this.securityContext.User.UserId}\"></user-details>");
        }

        [Route("projects/{accountName}/{projectSlug}/settings/retention-policy"), HttpPut]
        public void UpdateProjectRetentionPolicy(string accountName, string projectSlug, UpdateProjectRetentionPolicyRequest request)
        {
            authorizationService.AuthorizeAccount(accountName);
            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }

            // The only synchronous update here: the service call is not awaited, and the log entry
            // follows it directly.
            projectService.UpdateProjectRetentionPolicy(project, request);

            this.eventLog.Info(EventLogSource.Project, project.ProjectId, $"Project retention policy updated by <user-details id=\"{this.securityContext.User.UserId}\"></user-details>");
        }

        [Route("projects/{accountName}/{projectSlug}/settings/build-number"), HttpPut]
        public async Task UpdateProjectBuildNumber(string accountName, string projectSlug, UpdateProjectBuildNumberRequest request)
        {
            authorizationService.AuthorizeAccount(accountName);
            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }

            // The log message below repeats the requested NextBuildNumber.
            await projectService.UpdateProjectBuildNumber(project, request.NextBuildNumber);

            this.eventLog.Info(EventLogSource.Project, project.ProjectId, $"Project build number updated to {request.NextBuildNumber} by <user-details id=\"{this.securityContext.User.UserId}\"></user-details>");
        }

        [Route("projects/{accountName}/{projectSlug}/settings/nuget"), HttpPut]
        public void RenameProjectNuGetFeed(string accountName, string projectSlug, UpdateProjectNuGetFeedRequest request)
        {
            authorizationService.AuthorizeAccount(accountName);
            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }

            // The project's feed is fetched first, and the rename is applied to it.
            var feed = this.nugetService.GetProjectFeed(project);
            this.nugetService.RenameFeed(feed, request.RenamedFeedId);

            this.eventLog.Info(EventLogSource.Project, project.ProjectId, $"Project NuGet feed renamed to \"{request.RenamedFeedId}\" by <user-details id=\"{this.securityContext.User.UserId}\"></user-details>");
        }
        
        [Route("projects/{accountName}/{projectSlug}/settings/nuget/api-key"), HttpPut]
        public async Task<NuGetFeedModel> GenerateProjectNuGetFeedApiKey(string accountName, string projectSlug)
        {
            authorizationService.AuthorizeAccount(accountName);
            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }

            var feed = this.nugetService.GetProjectFeed(project);
            // The new API key is generated asynchronously, and the returned feed is mapped to the
            // model sent back to the caller.
            var model = this.nugetService.ToModel(await this.nugetService.GenerateApiKey(feed));

            this.eventLog.Info(EventLogSource.Project, project.ProjectId, $"Project NuGet feed API key re-generated by <user-details id=\"{this.securityContext.User.UserId}\"></user-details>");

            return model;
        }

        [Route("projects/{accountName}/{projectSlug}/events"), HttpGet]
        public Task<IList<EventLogRecord>> GetProjectEvents(string accountName, string projectSlug, int recordsCount, string startRowKey = null)
        {
            authorizationService.AuthorizeAccount(accountName);
            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects", "UpdateProjectSettings");
            }

            // Events are paged by startRowKey: null starts the listing, and recordsCount limits
            // the count.
            return this.eventLog.GetRecords(EventLogSource.Project, project.ProjectId, startRowKey, recordsCount);
        }

        [Route("projects/{accountName}/{projectSlug}/buildcache"), HttpDelete]
        public async Task DeleteProjectBuildCache(string accountName, string projectSlug)
        {
            authorizationService.AuthorizeAccount(accountName);
            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectManageAccessRights(this.securityContext, project))
            {
                // Only ManageProjects is required here, not the UpdateProjectSettings pair used by
                // the settings actions.
                this.securityContext.RequirePermission("ManageProjects");
            }

            await this.projectService.DeleteProjectBuildCache(project);

            // Logged under the account source rather than the project; the link is built from the
            // route values.
            this.eventLog.Info(EventLogSource.Account, securityContext.Account.AccountId, $"Build cache deleted for project <a href=\"/project/{accountName}/{projectSlug}\">{project.Name}</a> by <user-details id=\"{this.securityContext.User.UserId}\" />");
        }

        [Route("projects/{accountName}/{projectSlug}"), HttpDelete]
        public async Task DeleteProject(string accountName, string projectSlug)
        {
            authorizationService.AuthorizeAccount(accountName);
            var project = projectService.GetProject(accountName, projectSlug);

            // Deletion uses its own access check, CheckProjectDeleteAccessRights, followed by
            // ManageProjects when it returns true.
            if (this.CheckProjectDeleteAccessRights(this.securityContext, project))
            {
                this.securityContext.RequirePermission("ManageProjects");
            }

            await this.projectService.DeleteProject(project);

            // project.Name comes from the entity loaded before the delete call, and the entry goes
            // to the account log.
            this.eventLog.Info(EventLogSource.Account, securityContext.Account.AccountId, $"Project <a href=\"/project/{accountName}/{projectSlug}\">{project.Name}</a> deleted by <user-details id=\"{this.securityContext.User.UserId}\"></user-details>");
        }
    }
}
