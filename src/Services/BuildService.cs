/*
 * Queries and changes a project's builds. Most queries start from ProjectBuilds, which leaves out
 * soft-deleted builds. CreateBuild takes the project's next build number, makes the jobs, either
 * from the image list or by copying an earlier build, and saves twice so the new BuildId can
 * become the project's CurrentBuildId. Creating, cancelling and deleting a build all clear cached
 * entries whose keys were registered through AddForLastBuildInvalidation in a per-project cache
 * hash. Job and BuildJob rows share one random id, and that id also names the job's artifact
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    public class BuildService : IBuildService
    {
        /// <summary>
        /// The page size used whenever a caller passes a count of zero or less.
        /// </summary>
        private const int DefaultRecordsNumber = 20;

        private readonly LandedexDbContext db;
        private readonly IProjectService projectService;
        private readonly IBuildWorkerImageService imageService;
        private readonly ICacheService cache;
        private readonly IEventLogService eventLog;

        public BuildService(LandedexDbContext db, IProjectService projectService, IBuildWorkerImageService imageService, ICacheService cache, IEventLogService eventLog)
        {
            this.db = db;
            this.projectService = projectService;
            this.imageService = imageService;
            this.cache = cache;
            this.eventLog = eventLog;
        }

        public IEnumerable<Build> GetAllBuilds(Account account)
        {
            // Covers all of the account's projects. Deleted builds are excluded, and the whole
            // list is loaded at once.
            return db.Builds.Where(b => b.Project.AccountId == account.AccountId && !b.IsDeleted).ToList();
        }

        public Build GetBuild(int buildId)
        {
            // Unlike the overloads that take a project, this lookup by key returns deleted builds
            // and builds of any project.
            return db.Builds.Find(buildId);
        }

        public Build GetBuild(Project project, int buildId)
        {
            return ProjectBuilds(project).FirstOrDefault(b => b.BuildId == buildId);
        }

        public Build GetBuild(Project project, string version)
        {
            return ProjectBuilds(project).FirstOrDefault(b => b.Version == version);
        }

        public Build GetLastBuild(Project project, string branch, bool pullRequests)
        {
            // A null branch matches every branch. pullRequests picks either only pull-request
            // builds or only the others. The newest build is chosen by highest BuildId.
            return ProjectBuilds(project)
                .Where(b => branch == null || b.Branch == branch)
                .Where(b => (b.PullRequestId != null) == pullRequests)
                .OrderByDescending(b => b.BuildId)
                .FirstOrDefault();
        }

        /// <summary>
        /// With filter set, only builds on the branch and tag given count; pullRequests, when
        /// given, keeps only pull-request builds or only the others.
        /// </summary>
        public Build GetLastSuccessfulBuild(Project project, string branch, string tag, bool filter, bool? pullRequests)
        {
            // For example, with filter false a branch of "main" is ignored and the newest
            // successful build on any branch wins. With filter true and tag null, only the branch
            // restricts the result.
            return ProjectBuilds(project)
                .Where(b => b.Status == BuildStatus.Success)
                .Where(b => !filter || ((branch == null || b.Branch == branch) && (tag == null || b.Tag == tag)))
                .Where(b => pullRequests == null || (b.PullRequestId != null) == pullRequests)
                .OrderByDescending(b => b.BuildId)
                .FirstOrDefault();
        }

        public IEnumerable<Build> GetBuilds(Project project, string branch, int? startBuildId, int recordsNumber, bool? includeJobs)
        {
            // startBuildId is an exclusive cursor. For example, start 50 with 0 records returns
            // the 20 newest builds whose ids are below 50, newest first.
            return ProjectBuilds(project)
                .Where(b => branch == null || b.Branch == branch)
                .Where(b => startBuildId == null || b.BuildId < startBuildId)
                .OrderByDescending(b => b.BuildId)
                .Take(recordsNumber > 0 ? recordsNumber : DefaultRecordsNumber)
                .ToList();
        }

        public List<BuildModel> GetDeployableBuilds(Project project, int? startBuildId, int? recordsNumber)
        {
            // The list is loaded before Select, so ToListModel runs in memory and not as part of
            // the database query.
            return ProjectBuilds(project)
                .Where(b => b.Status == BuildStatus.Success && (startBuildId == null || b.BuildId < startBuildId))
                .OrderByDescending(b => b.BuildId)
                .Take(recordsNumber > 0 ? recordsNumber.Value : DefaultRecordsNumber)
                .ToList()
                .Select(ToListModel)
                .ToList();
        }

        public Task<List<BuildJobModel>> GetBuildJobs(int buildId)
        {
            return Task.FromResult(JobModels(buildId));
        }

        public Task<List<BuildJobModel>> GetBuildJobs(Build build)
        {
            return GetBuildJobs(build.BuildId);
        }

        private List<BuildJobModel> JobModels(int buildId)
        {
            // Jobs come in creation order, and jobs created at the same moment are sorted by name.
            var jobs = db.BuildJobs.Where(j => j.BuildId == buildId).OrderBy(j => j.Job.Created).ThenBy(j => j.Job.Name).ToList();
            return jobs.Select(j => new BuildJobModel
            {
                JobId = j.JobId,
                Name = j.Job.Name,
                Status = j.Job.Status,
                ImageName = j.ImageName,
                Created = j.Job.Created,
                Started = j.Job.Started,
                Finished = j.Job.Finished
            }).ToList();
        }

        /// <summary>
        /// A queued build with the project's next number: one job per image in the project's
        /// configuration, or, when reBuildId names a build, that build's failed and cancelled jobs
        /// queued again and its other jobs carried over as they ended.
        /// </summary>
        public async Task<Build> CreateBuild(Project project, string branch, VcsCommit commit, bool skipVcs, Dictionary<string, string> environmentVariables, int reBuildId = 0)
        {
            // A null commit becomes an empty one, so every commit field on the build starts as
            // null.
            commit ??= new VcsCommit();
            var build = new Build
            {
                Project = project,
                BuildNumber = project.NextBuildNumber,
                Version = project.VersionFormat.Replace("{build}", project.NextBuildNumber.ToString()),
                Status = BuildStatus.Queued,
                Branch = branch ?? commit.Branch ?? project.RepositoryBranch,
                Tag = commit.Tag,
                Message = commit.Message,
                CommitId = commit.CommitId,
                Committed = commit.Timestamp,
                AuthorName = commit.AuthorName,
                AuthorEmail = commit.AuthorEmail,
                AuthorUsername = commit.AuthorUsername,
                CommitterName = commit.CommitterName,
                CommitterEmail = commit.CommitterEmail,
                CommitterUsername = commit.CommitterUsername,
                PullRequestId = commit.PullRequestId,
                PullRequestName = commit.PullRequestName,
                PullRequestHeadCommitId = commit.PullRequestHeadCommitId,
                PullRequestHeadRepository = commit.PullRequestHeadRepository,
                PullRequestHeadBranch = commit.PullRequestHeadBranch,
                EnvironmentVariables = environmentVariables ?? new Dictionary<string, string>(),
                Created = DateTime.UtcNow
            };
            // Incremented only in memory. It is stored by the save below, together with the new
            // build.
            project.NextBuildNumber++;

            if (reBuildId > 0)
            {
                // Source jobs are walked in creation order, so the copies are created in the same
                // order.
                foreach (var source in GetBuild(reBuildId).Jobs.OrderBy(j => j.Job.Created))
                {
                    // For example, with source jobs that succeeded and failed, the succeeded one
                    // is copied with its status, times and artifacts, and the failed one is queued
                    // again empty.
                    var rerun = source.Job.Status == BuildStatus.Failed || source.Job.Status == BuildStatus.Cancelled;
                    var job = NewJob(build, source.Job.Name, source.ImageName);
                    if (!rerun)
                    {
                        job.Job.Status = source.Job.Status;
                        job.Job.Started = source.Job.Started;
                        job.Job.Finished = source.Job.Finished;
                        // The copy points at the source job's artifact folder, so carried-over
                        // artifacts are read from the source job's files.
                        job.ArtifactsStoragePath = source.ArtifactsStoragePath;
                        foreach (var artifact in source.Artifacts)
                            job.Artifacts.Add(new Artifact { FileName = artifact.FileName, Name = artifact.Name, Type = artifact.Type, Size = artifact.Size, IsDeleted = artifact.IsDeleted });
                    }
                }
            }
            else
            {
                // When the configuration lists no images, the account's default image is added to
                // the list the configuration returned.
                var images = projectService.GetConfiguration(project).Images;
                if (images.Count == 0)
                    images.Add(imageService.GetDefaultImage(project.Account).Name);

                foreach (var image in images)
                    NewJob(build, $"Image: {image}", image);
            }

            db.Builds.Add(build);
            // The first save assigns build.BuildId. The second save stores it as the project's
            // CurrentBuildId.
            db.SaveChanges();
            project.CurrentBuildId = build.BuildId;
            db.SaveChanges();

            // The environment variables are logged as they were passed, before the replacement
            // with an empty dictionary.
            eventLog.Info(EventLogSource.Build, build.BuildId, $"Build {build.Version} queued", environmentVariables);
            await InvalidateLastBuild(project.ProjectId);
            return build;
        }

        public Task<Build> CreateCommitBuild(Project project, string branch, string commitId, bool skipVcs, Dictionary<string, string> environmentVariables)
        {
            // The branch is passed both as the explicit branch and as the commit's branch.
            return CreateBuild(project, branch, new VcsCommit { Branch = branch, CommitId = commitId }, skipVcs, environmentVariables);
        }

        public Task<Build> CreatePullRequestBuild(Project project, string pullRequestId, bool skipVcs, Dictionary<string, string> environmentVariables, int reBuildId = 0)
        {
            // With both branches null, the build falls back to the project's repository branch.
            return CreateBuild(project, null, new VcsCommit { PullRequestId = pullRequestId }, skipVcs, environmentVariables, reBuildId);
        }

        public async Task CancelBuild(Build build, string reason, bool byUser)
        {
            // A deleted build is reported the same way as a missing one.
            if (build == null || build.IsDeleted)
                throw new ResourceNotFoundException("Build not found or access denied.");

            var now = DateTime.UtcNow;
            // Only jobs that have not completed are cancelled, and each of them gets a warning
            // with the reason. Jobs that already finished keep their status.
            foreach (var job in build.Jobs.Select(j => j.Job).Where(j => !BuildStatus.IsCompleted(j.Status)))
            {
                job.Status = BuildStatus.Cancelled;
                job.Finished = now;
                eventLog.Warning(EventLogSource.BuildJob, job.JobId, reason);
            }
            // A build that has already completed keeps its status, but the warning and the cache
            // clearing below still happen.
            if (!BuildStatus.IsCompleted(build.Status))
            {
                build.Status = BuildStatus.Cancelled;
                build.Finished = now;
            }
            db.SaveChanges();

            eventLog.Warning(EventLogSource.Build, build.BuildId, reason);
            await InvalidateLastBuild(build.ProjectId);
        }

        public async Task DeleteBuildAsync(Build build)
        {
            build.IsDeleted = true;
            var project = build.Project;
            if (project.CurrentBuildId == build.BuildId)
                project.CurrentBuildId = ProjectBuilds(project).Where(b => b.BuildId != build.BuildId).Max(b => (int?)b.BuildId);
            db.SaveChanges();

            eventLog.Info(EventLogSource.Build, build.BuildId, $"Build {build.Version} deleted");
            await InvalidateLastBuild(project.ProjectId);
        }

        public Task AddForLastBuildInvalidation(int projectId, string cacheKey)
        {
            // Only the hash key matters. The value stored with it is empty.
            return cache.HashAddAsync(LastBuildKeys(projectId), cacheKey, "");
        }

        public BuildModel ToModel(Build build)
        {
            var model = ToListModel(build);
            // Adds the build's jobs with a separate query, which the list model leaves out.
            model.Jobs = JobModels(build.BuildId);
            return model;
        }

        public BuildModel ToListModel(Build build)
        {
            return new BuildModel
            {
                BuildId = build.BuildId,
                ProjectId = build.ProjectId,
                BuildNumber = build.BuildNumber,
                Version = build.Version,
                Status = build.Status,
                Branch = build.Branch,
                Tag = build.Tag,
                Message = build.Message,
                CommitId = build.CommitId,
                PullRequestId = build.PullRequestId,
                AuthorName = build.AuthorName,
                Created = build.Created,
                Started = build.Started,
                Finished = build.Finished
            };
        }

        private IQueryable<Build> ProjectBuilds(Project project)
        {
            // Builds marked IsDeleted are left out here, so every query built on this method
            // ignores them.
            return db.Builds.Where(b => b.ProjectId == project.ProjectId && !b.IsDeleted);
        }

        private static BuildJob NewJob(Build build, string name, string imageName)
        {
            // 8 random bytes give a 16-character hex id, used for both the Job and the BuildJob
            // and for the artifact folder name.
            var jobId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            var job = new BuildJob
            {
                JobId = jobId,
                Job = new Job { JobId = jobId, Name = name, Status = BuildStatus.Queued, Created = DateTime.UtcNow },
                ImageName = imageName,
                ArtifactsStoragePath = $"artifacts/{jobId}",
                ArtifactDownloadToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()
            };
            build.Jobs.Add(job);
            return job;
        }

        // The badge entries cached for the project's last build.
        private async Task InvalidateLastBuild(int projectId)
        {
            // Removes every key registered for the project. The hash itself is not removed, so its
            // keys stay listed.
            foreach (var key in await cache.HashKeysAsync(LastBuildKeys(projectId)))
                await cache.RemoveAsync(key);
        }

        /// <summary>
        /// For example, project 5 uses the key "last-build-keys-5".
        /// </summary>
        private static string LastBuildKeys(int projectId) => $"last-build-keys-{projectId}";
    }
}
