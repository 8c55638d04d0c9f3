/*
 * Serves build job details to API clients: messages, console and log text, compilation messages,
 * tests, the artifact list, artifact downloads and event log records. Most actions resolve the job
 * through GetJob, which throws ResourceNotFoundException for an unknown id, authorizes the owning
 * account when the repository is private, and then runs the project view check. All three artifact
 * download actions end in DownloadArtifactInternal, which turns the service result into either a
 * file response or a redirect. The account-scoped event route authorizes the named account and
 * then delegates to the unscoped action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Services;
using Landedex.Utilities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace Landedex.Web.Controllers.Api
{
    [Route("api")]
    [ApiController]
    [Authorize("Cookie or Token")]
    public class BuildJobsController : Controller
    {
        /// <summary>
        /// All services arrive through the constructor. Because they are readonly, they are never
        /// reassigned afterwards.
        /// </summary>
        private readonly IAuthorizationService authorizationService;
        private readonly ISecurityContext securityContext;
        private readonly IProjectService projectService;
        private readonly IBuildService buildService;
        private readonly IBuildJobService buildJobService;
        private readonly IJobService jobService;
        private readonly IEventLogService eventLog;

        public BuildJobsController(IAuthorizationService authorizationService, ISecurityContext securityContext, IProjectService projectService, IBuildService buildService, IBuildJobService buildJobService, IJobService jobService, IEventLogService eventLog)
        {
            this.authorizationService = authorizationService;
            this.securityContext = securityContext;
            this.projectService = projectService;
            this.buildService = buildService;
            this.buildJobService = buildJobService;
            this.jobService = jobService;
            this.eventLog = eventLog;
        }

        [HttpGet]
        [MyAllowAnonymous]
        [Route("buildjobs/{jobId}/messages")]
        public JobMessagesModel GetMessages(string jobId)
        {
            var job = GetJob(jobId);
            return jobService.GetMessages(job.Job);
        }

        [HttpGet]
        [MyAllowAnonymous]
        [Route("buildjobs/{jobId}/console")]
        public async Task<IActionResult> GetConsoleContents(string jobId)
        {
            var job = GetJob(jobId);
            var consoleText = await jobService.GetConsoleContents(job.Job);
            return Content(consoleText, "text/plain");
        }

        [HttpGet]
        [MyAllowAnonymous]
        [Route("buildjobs/{jobId}/log")]
        public async Task<IActionResult> DownloadLog(string jobId)
        {
            var job = GetJob(jobId);

            // A null log is replaced by an empty string because Encoding.UTF8.GetBytes throws on
            // null, so a job without a log downloads as an empty file.
            var logText = await jobService.GetLogContents(job.Job) ?? "";
            // The header asks for the body to be shown inline and names it log.txt, while the
            // content type stays application/octet-stream.
            Response.Headers["Content-Disposition"] = new StringValues("inline; filename=log.txt");
            return File(Encoding.UTF8.GetBytes(logText), "application/octet-stream");
        }

        [HttpGet]
        [MyAllowAnonymous]
        [Route("buildjobs/{jobId}/compilationmessages")]
        public BuildJobCompilationMessagesModel GetCompilationMessages(string jobId)
        {
            var job = GetJob(jobId);
            return buildJobService.GetCompilationMessages(job);
        }

        [HttpGet]
        [MyAllowAnonymous]
        [Route("buildjobs/{jobId}/tests")]
        public Task<BuildJobTestsModel> GetTests(string jobId)
        {
            var job = GetJob(jobId);
            return buildJobService.GetTests(job);
        }

        [HttpGet]
        [MyAllowAnonymous]
        [Route("buildjobs/{jobId}/artifacts")]
        public IList<ArtifactModel> GetArtifacts(string jobId)
        {
            var buildJob = GetJob(jobId);

            // Artifacts with no recorded Size, or marked deleted, are left out of the list. The
            // result is materialized with ToList before it is returned.
            var artifacts = buildJob.Artifacts
                .Where(a => a.Size != null && !a.IsDeleted)
                .Select(artifact => buildJobService.ToModel(artifact))
                .ToList();

            return artifacts;
        }

        [HttpGet]
        [MyAllowAnonymous]
        [Route("projects/{accountName}/{projectSlug}/artifacts/{*fileName}")]
        public async Task<IActionResult> DownloadLastSuccessfulArtifact(string accountName, string projectSlug, string fileName, string? branch = null, string? tag = null, string? job = null, bool all = false, bool? pr = null, bool stream = false)
        {
            var project = projectService.GetProject(accountName, projectSlug);
            if (project == null)
            {
                throw new ResourceNotFoundException("Project not found or access denied.");
            }

            // Account authorization is needed only for private repositories; the view-rights check
            // below runs for every project.
            if (project.IsPrivateRepository)
            {
                authorizationService.AuthorizeAccount(accountName);
            }

            this.CheckProjectViewAccessRights(securityContext, project);

            // When no build matches the branch, tag and pull-request filters, the request ends as
            // not found.
            var build = buildService.GetLastSuccessfulBuild(project, branch, tag, !all, pr);
            if (build == null)
            {
                throw new ResourceNotFoundException("Build not found or access denied.");
            }

            BuildJob? buildJob = null;

            // With exactly one job, that job is used whatever the job parameter says. With several
            // jobs a name is required, otherwise ArgumentNullException is thrown. With zero jobs
            // the else branch finds nothing and reports not found. For jobs named "Windows" and
            // "Linux", job=linux selects "Linux" because the comparison ignores case.
            if (build.Jobs.Count == 1)
            {
                buildJob = build.Jobs.FirstOrDefault();
            }
            else
            {
                if (build.Jobs.Count > 1 && string.IsNullOrEmpty(job))
                {
                    throw new ArgumentNullException("job", "\"job\" parameter must be specified if build contains multiple jobs.");
                }

                // SingleOrDefault throws InvalidOperationException if two jobs have names that
                // differ only in case.
                buildJob = build.Jobs.SingleOrDefault(j => j.Job.Name.Equals(job, StringComparison.OrdinalIgnoreCase));

                if (buildJob == null)
                {
                    throw new ResourceNotFoundException("Build job with specified name not found or access denied.");
                }
            }

            var artifactContents = await buildJobService.GetArtifactContents(buildJob, fileName, stream);
            return DownloadArtifactInternal(fileName, artifactContents);
        }

        [HttpGet]
        [MyAllowAnonymous]
        [Route("buildjobs/{jobId}/artifacts/{*fileName}")]
        public async Task<IActionResult> DownloadArtifact(string jobId, string fileName, bool stream = false)
        {
            var job = GetJob(jobId);

            var artifactContents = await buildJobService.GetArtifactContents(job, fileName, stream);

            return DownloadArtifactInternal(fileName, artifactContents);
        }

        [HttpGet]
        [MyAllowAnonymous]
        [Route("buildjobs/{jobId}/artifacts/token/{token}/{*fileName}")]
        public async Task<IActionResult> DownloadArtifact(string jobId, string token, string fileName, bool stream = false)
        {
            // Unlike the other job actions, this one calls buildJobService.GetJob directly instead
            // of the GetJob helper, so no account authorization or view check runs here. The token
            // goes to the service together with the file name.
            var job = buildJobService.GetJob(jobId);
            if (job == null)
                throw new ResourceNotFoundException("Job not found.");

            var artifactContents = await buildJobService.GetArtifactContents(job, fileName, token, stream);

            return DownloadArtifactInternal(fileName, artifactContents);
        }

        [HttpGet]
        [Route("buildjobs/{jobId}/events")]
        public Task<IList<EventLogRecord>> GetJobEvents(string jobId, int recordsCount, string? startRowKey = null)
        {
            var job = GetJob(jobId);

            // ManageProjects is demanded only when the manage-rights check returns true; the view
            // check has already run inside GetJob.
            if (this.CheckProjectManageAccessRights(securityContext, job.Build.Project))
            {
                securityContext.RequirePermission("ManageProjects");
            }

            // startRowKey and recordsCount are passed through unchanged, with the job id as the
            // record key.
            return eventLog.GetRecords(EventLogSource.BuildJob, jobId, startRowKey, recordsCount);
        }

        [HttpGet]
        [Route("account/{accountName}/buildjobs/{jobId}/events")]
        public Task<IList<EventLogRecord>> GetJobEvents(string accountName, string jobId, int recordsCount, string? startRowKey = null)
        {
            // Authorizes the named account first, then applies the same checks as the unscoped
            // route.
            authorizationService.AuthorizeAccount(accountName);

            return GetJobEvents(jobId, recordsCount, startRowKey);
        }

        private IActionResult DownloadArtifactInternal(string fileName, ArtifactContentsModel? artifactContents)
        {
            // A null result from any of the three download actions becomes a not-found error here.
            if (artifactContents == null)
                throw new ResourceNotFoundException("Artifact not found or access denied.");

            if (artifactContents.Stream != null)
            {
                // Path.GetFileName keeps only the last segment of the sanitized path, so a nested
                // artifact is offered under its bare file name in the attachment header.
                var filename = Path.GetFileName(FileSystemUtility.SanitizePath(fileName));
                Response.Headers["Content-Disposition"] = new StringValues($"attachment; filename=\"{filename}\"");
                return File(artifactContents.Stream, "application/octet-stream");
            }

            return Redirect(artifactContents.DownloadUrl!); // Response is either stream or redirect URL
        }

        /// <summary>
        /// Checks run in a fixed order: existence, then account authorization for private
        /// repositories, then project view rights.
        /// </summary>
        private BuildJob GetJob(string jobId)
        {
            var job = buildJobService.GetJobWithProject(jobId);
            if (job == null)
            {
                throw new ResourceNotFoundException("Job not found.");
            }

            if (job.Build.Project.IsPrivateRepository)
            {
                authorizationService.AuthorizeAccount(job.Build.Project.Account.Name);
            }

            this.CheckProjectViewAccessRights(securityContext, job.Build.Project);
            return job;
        }
    }
}
