/*
 * Accepts a multipart upload of one artifact for a running build job, spools it to a temporary
 * file, copies it into the job's artifact storage, and then records its size on the job. The work
 * runs in three separate lifetime scopes. The first checks the job and artifact and builds the
 * remote path, the second streams the temporary file to storage, and the third updates the
 * artifact record. The temporary file is removed in the finally block whether the upload succeeds
 * or fails.
 */
using Landedex.Models;
using Landedex.Services;
using Autofac;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Landedex.Web.Controllers.Api
{
    [Route("api")]
    [ApiController]
    [Authorize("Cookie or Token")]
    public class ArtifactsController : Controller
    {
        private ILifetimeScope parentScope;
        private readonly ILogger<ArtifactsController> _logger;

        public ArtifactsController(ILifetimeScope parentScope, ILogger<ArtifactsController> logger)
        {
            this.parentScope = parentScope;
            this._logger = logger;
        }

        /// <summary>
        /// The catch-all {*fileName} lets the name contain slashes, so
        /// "api/artifacts/42/bin/app.zip" gives jobId "42" and fileName "bin/app.zip".
        /// </summary>
        [HttpPost, Route("artifacts/{jobId}/{*fileName}"), MyAllowAnonymous]
        [DisableFormValueModelBinding]
        [DisableRequestSizeLimit]
        public async Task<IActionResult> UploadArtifact(string jobId, string fileName)
        {
            if (!MultipartRequestHelper.IsMultipartContentType(Request.ContentType))
            {
                return BadRequest($"Expected a multipart request, but got {Request.ContentType}");
            }

            // GetTempFileName already creates an empty file on disk, so the finally block must
            // clean it up even when validation below throws.
            string targetFilePath = Path.GetTempFileName();

            try
            {
                bool isPullRequestBuild = false;
                bool disableNuGetPublishOnPullRequests = false;

                string remoteFileName;
                int? artifactStorageId;

                using (var scope = parentScope.BeginLifetimeScope())
                {
                    var buildJobService = scope.Resolve<IBuildJobService>();
                    var jobService = scope.Resolve<IJobService>();

                    var job = buildJobService.GetJob(jobId);

                    // A completed job is rejected with the same message as a missing one, so the
                    // caller cannot tell the two cases apart.
                    if (job == null || BuildStatus.IsCompleted(job.Job.Status))
                        throw new ResourceNotFoundException("Job not found or access denied.");

                    artifactStorageId = job.ArtifactStorageId;

                    var storageService = scope.Resolve<IArtifactStorageConfigurationService>().GetStorageService(artifactStorageId);

                    isPullRequestBuild = !string.IsNullOrEmpty(job.Build.PullRequestId);
                    disableNuGetPublishOnPullRequests = job.Build.DisableNuGetPublishOnPullRequests;

                    // The name must match the route value exactly, and SingleOrDefault throws if
                    // two artifacts of the job share that name.
                    var artifact = job.Artifacts.SingleOrDefault(a => a.FileName == fileName);

                    if (artifact == null)
                        throw new ResourceNotFoundException("Artifact not found or access denied.");

                    remoteFileName = storageService.Combine(job.ArtifactsStoragePath, artifact.FileName);
                }


                // The body is spooled to disk outside any lifetime scope, so no resolved services
                // are held while it transfers.
                await this.UploadLargeFile(targetFilePath);

                long totalBytes = 0;

                using (var scope = parentScope.BeginLifetimeScope())
                {
                    // The first scope is already disposed, so the storage service is resolved
                    // again from the saved artifactStorageId.
                    var storageService = scope.Resolve<IArtifactStorageConfigurationService>().GetStorageService(artifactStorageId);

                    using (var blobStream = await storageService.CreateFile(remoteFileName))
                    using (var fileStream = System.IO.File.OpenRead(targetFilePath))   
                    {
                        totalBytes = fileStream.Length;
                        await fileStream.CopyToAsync(blobStream);
                    }
                }

                using (var scope = parentScope.BeginLifetimeScope())
                {
                    var buildJobService = scope.Resolve<IBuildJobService>();
                    // This runs only after the copy finishes, so the recorded size is always the
                    // full spooled length.
                    await buildJobService.UpdateArtifact(jobId, fileName, totalBytes);
                }

                return Ok();
            }
            finally
            {
                if (System.IO.File.Exists(targetFilePath))
                    System.IO.File.Delete(targetFilePath);
            }
        }
    }
}
