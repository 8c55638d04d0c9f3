/*
 * Reads a job's result files from the storage folder and serves build artifacts. JobService and
 * BuildJobService share ReadJson and ResultPath, which build paths of the form
 * {StoragePath}/jobs/{sanitized job id}/{file}. A missing JSON file gives an empty model, and a
 * missing log file gives null text. An artifact is looked up in the job's records, its storage
 * comes from ArtifactStorageConfigurationService, and it is opened at the job's artifact path
 * inside that storage. LocalArtifactStorageService resolves every path against StoragePath.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Utilities;

namespace Landedex.Services
{
    /// <summary>
    /// A build worker writes each job's results into the storage folder, under jobs/{jobId}:
    /// console.txt, log.txt, and messages.json, tests.json and compilation-messages.json in the
    /// shapes of their models.
    /// </summary>
    public class JobService : IJobService
    {
        private readonly IApplicationSettings settings;

        public JobService(IApplicationSettings settings)
        {
            this.settings = settings;
        }

        public JobMessagesModel GetMessages(Job job)
        {
            return ReadJson<JobMessagesModel>(settings, job.JobId, "messages.json");
        }

        public async Task<string> GetConsoleContents(Job job)
        {
            // Unlike GetLogContents, a missing console file gives an empty string instead of null.
            return await GetLogContents(job, "console.txt") ?? "";
        }

        public Task<string> GetLogContents(Job job)
        {
            return GetLogContents(job, "log.txt");
        }

        private Task<string> GetLogContents(Job job, string fileName)
        {
            var path = ResultPath(settings, job.JobId, fileName);
            // Returns null when the file is missing, without throwing.
            return File.Exists(path) ? File.ReadAllTextAsync(path) : Task.FromResult<string>(null);
        }

        internal static T ReadJson<T>(IApplicationSettings settings, string jobId, string fileName) where T : new()
        {
            var path = ResultPath(settings, jobId, fileName);
            // A missing file gives a fresh T, so callers can read its properties without checking
            // for null.
            return File.Exists(path) ? JsonUtility.Deserialize<T>(File.ReadAllText(path)) : new T();
        }

        private static string ResultPath(IApplicationSettings settings, string jobId, string fileName)
        {
            // For job id "ab12" and "tests.json" this gives {StoragePath}/jobs/ab12/tests.json.
            // The id is sanitized before it becomes a folder name.
            return Path.Combine(settings.StoragePath, "jobs", FileSystemUtility.SanitizePath(jobId), fileName);
        }
    }

    public class BuildJobService : IBuildJobService
    {
        private readonly LandedexDbContext db;
        private readonly IApplicationSettings settings;
        private readonly IArtifactStorageConfigurationService storageConfiguration;

        public BuildJobService(LandedexDbContext db, IApplicationSettings settings, IArtifactStorageConfigurationService storageConfiguration)
        {
            this.db = db;
            this.settings = settings;
            this.storageConfiguration = storageConfiguration;
        }

        public BuildJob GetJob(string jobId)
        {
            return db.BuildJobs.Find(jobId);
        }

        public BuildJob GetJobWithProject(string jobId)
        {
            // Returns the same as GetJob. The context uses lazy-loading proxies, so related
            // entities load when they are first accessed.
            return GetJob(jobId);
        }

        public BuildJobCompilationMessagesModel GetCompilationMessages(BuildJob job)
        {
            return JobService.ReadJson<BuildJobCompilationMessagesModel>(settings, job.JobId, "compilation-messages.json");
        }

        public Task<BuildJobTestsModel> GetTests(BuildJob job)
        {
            var tests = JobService.ReadJson<BuildJobTestsModel>(settings, job.JobId, "tests.json");
            // Only the exact outcomes "Passed" and "Failed" are counted. Any other outcome is in
            // neither count.
            tests.PassedCount = tests.List.Count(t => t.Outcome == "Passed");
            tests.FailedCount = tests.List.Count(t => t.Outcome == "Failed");
            return Task.FromResult(tests);
        }

        public ArtifactModel ToModel(Artifact artifact)
        {
            return new ArtifactModel { FileName = artifact.FileName, Name = artifact.Name, Type = artifact.Type, Size = artifact.Size };
        }

        public async Task<ArtifactContentsModel> GetArtifactContents(BuildJob job, string fileName, bool stream)
        {
            // Only an artifact that is not deleted and has a Size counts, as set for example by
            // UpdateArtifact. Otherwise the result is null, the same as for an unknown file name.
            var artifact = job.Artifacts.FirstOrDefault(a => a.FileName == fileName && a.Size != null && !a.IsDeleted);
            if (artifact == null)
                return null;

            var storage = storageConfiguration.GetStorageService(job.ArtifactStorageId);
            // For example, ArtifactsStoragePath "artifacts/ab12" and file "app.zip" give
            // artifacts/ab12/app.zip, which OpenFile then resolves under StoragePath.
            var contents = await storage.OpenFile(storage.Combine(job.ArtifactsStoragePath, artifact.FileName));
            return contents == null ? null : new ArtifactContentsModel { Stream = contents };
        }

        public Task<ArtifactContentsModel> GetArtifactContents(BuildJob job, string fileName, string token, bool stream)
        {
            // A token that does not equal the job's download token gives null, the same result as
            // a missing artifact.
            return token == job.ArtifactDownloadToken ? GetArtifactContents(job, fileName, stream) : Task.FromResult<ArtifactContentsModel>(null);
        }

        public Task UpdateArtifact(string jobId, string fileName, long size)
        {
            // Single throws unless exactly one artifact of the job has this file name.
            GetJob(jobId).Artifacts.Single(a => a.FileName == fileName).Size = size;
            return db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Artifacts are kept in the storage folder; it is the one storage this code has.
    /// </summary>
    public class ArtifactStorageConfigurationService : IArtifactStorageConfigurationService
    {
        private readonly IArtifactStorageService localStorage;

        public ArtifactStorageConfigurationService(IArtifactStorageService localStorage)
        {
            this.localStorage = localStorage;
        }

        public IArtifactStorageService GetStorageService(int? artifactStorageId)
        {
            // The id is ignored, so every job's artifacts use the local storage.
            return localStorage;
        }
    }

    public class LocalArtifactStorageService : IArtifactStorageService
    {
        private readonly IApplicationSettings settings;

        public LocalArtifactStorageService(IApplicationSettings settings)
        {
            this.settings = settings;
        }

        public string Combine(string path1, string path2)
        {
            // Both parts are sanitized before they are joined.
            return Path.Combine(FileSystemUtility.SanitizePath(path1), FileSystemUtility.SanitizePath(path2));
        }

        public Task<Stream> CreateFile(string fileName)
        {
            var path = Path.Combine(settings.StoragePath, fileName);
            // Creates any missing folders first. File.Create overwrites an existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return Task.FromResult<Stream>(File.Create(path));
        }

        public Task<Stream> OpenFile(string fileName)
        {
            var path = Path.Combine(settings.StoragePath, fileName);
            // Null when the file is missing. Otherwise the caller owns the open stream and must
            // dispose it.
            return Task.FromResult<Stream>(File.Exists(path) ? File.OpenRead(path) : null);
        }
    }
}
