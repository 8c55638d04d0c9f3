/*
 * Creates, re-runs, cancels and deletes builds, and returns build event records. Project-level
 * rights follow one pattern: when a CheckProject...AccessRights call returns true, the matching
 * permission is required through securityContext. Each account-scoped route authorizes the named
 * account and then delegates to the unscoped action with the same name. StartBuild and ReBuild
 * each pick between a pull request build, a commit build and a plain build. Both always pass
 * skipVcs: true and mark the build with LANDEDEX_ environment variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Landedex.Web.Controllers.Api
{
    [Route("api")]
    [ApiController]
    [Authorize("Cookie or Token")]
    public class BuildsController : Controller
    {
        private readonly IAuthorizationService authorizationService;
        private readonly ISecurityContext securityContext;
        private readonly IBuildService buildService;
        private readonly IProjectService projectService;
        private readonly IEventLogService eventLog;

        public BuildsController(IAuthorizationService authorizationService, ISecurityContext securityContext, IBuildService buildService, IProjectService projectService, IEventLogService eventLog)
        {
            this.authorizationService = authorizationService;
            this.securityContext = securityContext;
            this.buildService = buildService;
            this.projectService = projectService;
            this.eventLog = eventLog;
        }

        [HttpPost]
        [Route("builds")]
        public async Task<BuildModel> StartBuild(StartBuildRequest request)
        {
            // Resolves the project and applies the run-rights permission check before any build is
            // created.
            var project = GetProjectInternal(request.AccountName, request.ProjectSlug);

            // The request's own dictionary is modified when one is supplied. LANDEDEX_FORCED_BUILD
            // overwrites any value the client sent.
            var variables = request.EnvironmentVariables ?? new Dictionary<string, string>();
            variables["LANDEDEX_FORCED_BUILD"] = "True";

            Entities.Build build;
            // A pull request id takes priority over a commit id, so a request carrying both starts
            // a pull request build. A commit id alone starts a commit build on request.Branch.
            // With neither, the branch is passed with a null commit.
            if (!string.IsNullOrEmpty(request.PullRequestId))
            {
                build = await buildService.CreatePullRequestBuild(project, request.PullRequestId!, skipVcs: true, variables);
            }
            else if (!string.IsNullOrEmpty(request.CommitId))
            {
                build = await buildService.CreateCommitBuild(project, request.Branch!, request.CommitId, skipVcs: true, variables);
            }
            else
            {
                build = await buildService.CreateBuild(project, request.Branch, null, skipVcs: true, variables);
            }

            return buildService.ToModel(build);
        }

        [HttpPost]
        [Route("account/{accountName}/builds")]
        public Task<BuildModel> StartBuild(string accountName, StartBuildRequest request)
        {
            authorizationService.AuthorizeAccount(accountName);

            return StartBuild(request);
        }

        [HttpPut]
        [Route("builds")]
        public async Task<BuildModel> ReBuild(ReBuildRequest request)
        {
            var build = buildService.GetBuild(request.BuildId);
            // A missing build and a deleted build both fall through to the not-found exception at
            // the end of the method.
            if (build != null && !build.IsDeleted)
            {
                // For a partial re-run, at least one job must have status "failed" or "cancelled",
                // so a build whose jobs all succeeded is rejected. This check runs before the
                // run-rights check.
                if (request.ReRunIncomplete && !build!.Jobs.Any(j => j.Job.Status == "failed" || j.Job.Status == "cancelled"))
                {
                    throw new BusinessLogicException($"No failed or cancelled jobs in build with ID {request.BuildId}");
                }

                // RunProjectBuild is required only when the run-rights check returns true.
                if (this.CheckProjectRunAccessRights(securityContext, build.Project))
                {
                    securityContext.RequirePermission("RunProjectBuild");
                }

                Entities.Build newBuild;
                // LANDEDEX_RE_BUILD is always set. LANDEDEX_RE_RUN_INCOMPLETE is added only for
                // partial re-runs.
                var environmentVariables = new Dictionary<string, string> { { "LANDEDEX_RE_BUILD", "True" } };

                // reBuildId stays 0 for a full re-run and carries the original build id only for a
                // partial one; for example, BuildId 42 with ReRunIncomplete gives reBuildId 42.
                var reBuildId = 0;
                if (request.ReRunIncomplete)
                {
                    environmentVariables.Add("LANDEDEX_RE_RUN_INCOMPLETE", "True");
                    reBuildId = request.BuildId;
                }

                // A pull request build is recreated from its pull request id alone. Any other
                // build is recreated from a commit rebuilt out of the stored build's fields.
                if (!string.IsNullOrEmpty(build.PullRequestId))
                {
                    newBuild = await buildService.CreatePullRequestBuild(build.Project, build.PullRequestId!, skipVcs: true, environmentVariables: environmentVariables, reBuildId: reBuildId);
                }
                else
                {
                    // Commit, author, committer and pull request fields are copied from the stored
                    // build so the new build targets the same commit. The branch argument below is
                    // null because Branch travels inside this commit.
                    var commit = new VcsCommit
                    {
                        Branch = build.Branch,
                        Tag = build.Tag,
                        Message = build.Message,
                        CommitId = build.CommitId,
                        Timestamp = build.Committed,
                        AuthorName = build.AuthorName,
                        AuthorEmail = build.AuthorEmail,
                        AuthorUsername = build.AuthorUsername,
                        CommitterName = build.CommitterName,
                        CommitterEmail = build.CommitterEmail,
                        CommitterUsername = build.CommitterUsername,
                        PullRequestId = build.PullRequestId,
                        PullRequestName = build.PullRequestName,
                        PullRequestHeadCommitId = build.PullRequestHeadCommitId,
                        PullRequestHeadRepository = build.PullRequestHeadRepository,
                        PullRequestHeadBranch = build.PullRequestHeadBranch
                    };

                    newBuild = await buildService.CreateBuild(build.Project, null, commit, skipVcs: true, environmentVariables: environmentVariables, reBuildId: reBuildId);
                }

                return buildService.ToModel(newBuild!);
            }

            throw new ResourceNotFoundException("Build not found or access denied.");
        }

        [HttpPut]
        [Route("account/{accountName}/builds")]
        public Task<BuildModel> ReBuild(string accountName, ReBuildRequest request)
        {
            authorizationService.AuthorizeAccount(accountName);

            return ReBuild(request);
        }

        [HttpDelete]
        [Route("builds/{accountName}/{projectSlug}/{*buildVersion}")]
        public Task CancelBuild(string accountName, string projectSlug, string buildVersion)
        {
            // Account authorization comes first, then GetProjectInternal applies the run-rights
            // check, and then the build is looked up by version. The catch-all route lets the
            // version contain slashes.
            authorizationService.AuthorizeAccount(accountName);

            var project = GetProjectInternal(accountName, projectSlug);
            var build = buildService.GetBuild(project, buildVersion!);
            return buildService.CancelBuild(build, "Build has been cancelled by user.", true);
        }

        [HttpPut]
        [Route("account/{accountName}/builds/{buildId}")]
        public async Task CancelBuildById(string accountName, int buildId, CancelBuildRequest request)
        {
            // The build is cancelled only when it exists and request.Status counts as cancelled
            // under BuildStatus.IsCancelled. Any other status yields not found, just as a missing
            // build does.
            authorizationService.AuthorizeAccount(accountName);
            var build = buildService.GetBuild(buildId);

            if (build != null && BuildStatus.IsCancelled(request.Status))
            {
                if (this.CheckProjectRunAccessRights(securityContext, build.Project))
                {
                    // Both permission names are passed to RequirePermission when the run-rights
                    // check returns true.
                    securityContext.RequirePermission("RunProjectBuild", "ManageProjects");
                }

                await buildService.CancelBuild(build, "Build has been cancelled by a user.", true);
                // Returning here skips the not-found exception that closes the method.
                return;
            }

            throw new ResourceNotFoundException("Build not found or access denied.");
        }

        [HttpDelete]
        [Route("builds/{buildId}")]
        public async Task DeleteBuild(int buildId)
        {
            var build = buildService.GetBuild(buildId);

            // Deleting an unknown or already deleted build does nothing, and no error reaches the
            // caller.
            if (build != null && !build.IsDeleted)
            {
                if (this.CheckProjectManageAccessRights(securityContext, build.Project))
                {
                    securityContext.RequirePermission("ManageProjects");
                }

                await buildService.DeleteBuildAsync(build);
            }
        }

        [HttpDelete]
        [Route("account/{accountName}/builds/{buildId}")]
        public Task DeleteBuild(string accountName, int buildId)
        {
            authorizationService.AuthorizeAccount(accountName);

            return DeleteBuild(buildId);
        }

        [HttpGet]
        [Route("builds/{buildId}/events")]
        public Task<IList<EventLogRecord>> GetBuildEvents(int buildId, int recordsCount, string? startRowKey = null)
        {
            var build = buildService.GetBuild(buildId);
            if (build == null)
            {
                throw new ResourceNotFoundException("Build not found or access denied.");
            }

            // ManageProjects is demanded only when the manage-rights check returns true.
            if (this.CheckProjectManageAccessRights(securityContext, build.Project))
            {
                securityContext.RequirePermission("ManageProjects");
            }

            // Records are read from the Build source, keyed by the numeric build id, with
            // startRowKey and recordsCount passed through.
            return eventLog.GetRecords(EventLogSource.Build, buildId, startRowKey, recordsCount);
        }

        [HttpGet]
        [Route("account/{accountName}/builds/{buildId}/events")]
        public Task<IList<EventLogRecord>> GetBuildEvents(string accountName, int buildId, int recordsCount, string? startRowKey = null)
        {
            authorizationService.AuthorizeAccount(accountName);

            return GetBuildEvents(buildId, recordsCount, startRowKey);
        }

        /// <summary>
        /// StartBuild and CancelBuild both resolve projects here, so they share the same run-rights
        /// rule.
        /// </summary>
        private Entities.Project GetProjectInternal(string accountName, string projectSlug)
        {
            var project = projectService.GetProject(accountName, projectSlug);

            if (this.CheckProjectRunAccessRights(securityContext, project))
            {
                securityContext.RequirePermission("RunProjectBuild");
            }

            return project;
        }

        /// <summary>
        /// Authorizes the system account first and then requires ConfigureSystemSettings.
        /// </summary>
        private void EnsureSysAdminPermissions()
        {
            authorizationService.AuthorizeSystemAccount();
            securityContext.RequirePermission("ConfigureSystemSettings");
        }
    }
}
