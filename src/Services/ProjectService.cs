/*
 * Manages the projects of the account in the security context. It covers listing and paging,
 * creation with a unique slug and a NuGet feed, updates to settings, YAML configuration,
 * variables, retention and build numbers, and deletion with cleanup on disk. Build configuration
 * is kept as serialized YAML in Project.Configuration: GetConfiguration parses it,
 * SaveConfiguration writes it and encrypts secure variables with the account key, and
 * ToSettingsModel can decrypt them. Every write goes to the injected LandedexDbContext, and
 * several methods return an already-completed task because their work runs synchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Services.Builds;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Services
{
    public class ProjectService : IProjectService
    {
        private const string DefaultVersionFormat = "1.0.{build}";
        /// <summary>
        /// Used whenever pageSize is null or not positive.
        /// </summary>
        private const int DefaultPageSize = 10;

        private readonly LandedexDbContext db;
        private readonly INuGetServiceV2 nuGetService;
        private readonly IEncryptionService encryptionService;
        private readonly IApplicationSettings settings;

        public ProjectService(LandedexDbContext db, INuGetServiceV2 nuGetService, IEncryptionService encryptionService, IApplicationSettings settings)
        {
            this.db = db;
            this.nuGetService = nuGetService;
            this.encryptionService = encryptionService;
            this.settings = settings;
        }

        public IEnumerable<Project> GetProjects(ISecurityContext securityContext)
        {
            return AccountProjects(securityContext).ToList();
        }

        public IQueryable<Project> GetProjectsPaged(ISecurityContext securityContext, User user, string filterByName, string filterByTag, int pageIndex, int? pageSize, out int totalPages)
        {
            var query = AccountProjects(securityContext);
            if (!string.IsNullOrEmpty(filterByName))
                query = query.Where(p => EF.Functions.Like(p.Name, "%" + filterByName + "%"));
            if (!string.IsNullOrEmpty(filterByTag))
                query = query.Where(p => p.Tags.Contains(filterByTag));

            // A null pageSize makes the lifted comparison false, so the size becomes 10.
            var size = pageSize > 0 ? pageSize.Value : DefaultPageSize;
            // Ceiling division: 25 matching projects with size 10 give (25 + 9) / 10 = 3 pages,
            // and 0 projects give 0.
            totalPages = (query.Count() + size - 1) / size;
            // Sorting by name before Skip keeps pages from overlapping between calls; pageIndex 2
            // with size 10 skips 20 rows.
            return query.OrderBy(p => p.Name).Skip(pageIndex * size).Take(size);
        }

        public IList<string> GetProjectTags(ISecurityContext securityContext)
        {
            // Tags are flattened after loading the projects into memory, then de-duplicated and
            // sorted.
            return AccountProjects(securityContext).ToList().SelectMany(p => p.Tags).Distinct().OrderBy(t => t).ToList();
        }

        public IEnumerable<Project> GetEnvironmentProjects(ISecurityContext securityContext, int environmentId)
        {
            var environment = db.DeploymentEnvironments.Find(environmentId);
            // A missing environment and another account's environment raise the same exception, so
            // the caller cannot tell them apart.
            if (environment == null || securityContext.Membership == null || environment.AccountId != securityContext.Membership.AccountId)
                throw new ResourceNotFoundException("Environment not found or access denied.");
            securityContext.RequireAccessRight(environment.AccessRights, "View");

            // Filtering runs in memory; AllProjects admits every account project whatever
            // ProjectIds holds.
            return AccountProjects(securityContext).ToList().Where(p => environment.AllProjects || environment.ProjectIds.Contains(p.ProjectId));
        }

        public Project GetProject(int projectId)
        {
            // Find returns an already tracked entity without a query when it has one, and null
            // when the row is missing.
            return db.Projects.Find(projectId);
        }

        public Project GetProject(string accountName, string projectSlug)
        {
            return db.Projects.FirstOrDefault(p => p.Account.Name == accountName && p.Slug == projectSlug);
        }

        public Project GetProjectByStatusBadgeId(string statusBadgeId)
        {
            return db.Projects.FirstOrDefault(p => p.StatusBadgeId == statusBadgeId);
        }

        public Project GetPublicProjectByRepositoryName(string repositoryType, string repositoryName)
        {
            return db.Projects.FirstOrDefault(p => !p.IsPrivateRepository && p.RepositoryType == repositoryType && p.RepositoryName == repositoryName);
        }

        public Task<Project> AddProject(Account account, string repositoryProvider, string repositoryName, string projectName, string repositoryAuthentication, string repositoryUsername, string repositoryPassword)
        {
            if (string.IsNullOrWhiteSpace(repositoryProvider) || string.IsNullOrWhiteSpace(repositoryName))
                throw new BusinessLogicException("Repository provider and name are required.");

            var name = string.IsNullOrWhiteSpace(projectName) ? repositoryName : projectName;
            // Empty slugs fall back to "project"; the loop then tries "web", "web-2", "web-3" and
            // so on within this account only.
            var slug = string.IsNullOrEmpty(name.GenerateSlug()) ? "project" : name.GenerateSlug();
            var unique = slug;
            for (var i = 2; db.Projects.Any(p => p.AccountId == account.AccountId && p.Slug == unique); i++)
                unique = $"{slug}-{i}";

            var project = new Project
            {
                Account = account,
                Name = name,
                Slug = unique,
                RepositoryType = repositoryProvider,
                RepositoryName = repositoryName,
                RepositoryAuthentication = repositoryAuthentication,
                RepositoryUsername = repositoryUsername,
                RepositoryPassword = repositoryPassword == null ? null : encryptionService.Encrypt(repositoryPassword),
                IsPrivateRepository = true,
                StatusBadgeId = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(),
                RepositoryBranch = "main",
                NextBuildNumber = 1,
                VersionFormat = DefaultVersionFormat,
                Configuration = YamlConfiguration.Serialize(new BuildConfiguration()),
                Created = DateTime.UtcNow
            };
            db.Projects.Add(project);
            // Saving first assigns ProjectId, which CreateFeed needs for the feed's ProjectId.
            db.SaveChanges();

            // The feed id is "<account>-<slug>", suffixed by CreateFeed if taken. Because the
            // project is already saved, an exception here leaves the project without a feed.
            nuGetService.CreateFeed(account, project, $"{account.Name}-{project.Slug}", project.Name);
            return Task.FromResult(project);
        }

        public Task UpdateProject(Project project, UpdateProjectRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                throw new BusinessLogicException("Project name is required.");

            project.Name = request.Name;
            // Null lists become empty, and each list is replaced as a whole rather than merged.
            project.Tags = request.Tags ?? new List<string>();
            project.IsPrivateRepository = request.IsPrivateRepository;
            project.AccessRights = request.AccessRights ?? new List<RoleAccessRights>();
            // An empty VersionFormat keeps the current one.
            project.VersionFormat = string.IsNullOrEmpty(request.VersionFormat) ? project.VersionFormat : request.VersionFormat;
            // A null Configuration leaves the stored YAML untouched.
            if (request.Configuration != null)
                SaveConfiguration(project, request.Configuration.Images, request.Configuration.EnvironmentVariables);

            return db.SaveChangesAsync();
        }

        /// <summary>
        /// The YAML's secure values are already encrypted with the account key.
        /// </summary>
        public Task UpdateProjectYamlSettings(Project project, string yaml)
        {
            // Only the first YAML document is used; empty input gives a default configuration.
            var configuration = YamlConfiguration.Parse(yaml).FirstOrDefault() ?? new BuildConfiguration();
            // VersionFormat moves from the YAML into the project column and is cleared before
            // serializing, so it is stored in one place only.
            project.VersionFormat = configuration.VersionFormat ?? project.VersionFormat;
            configuration.VersionFormat = null;
            project.Configuration = YamlConfiguration.Serialize(configuration);
            return db.SaveChangesAsync();
        }

        public Task UpdateProjectEnvironmentVariables(Project project, IList<SecurableVariable> variables)
        {
            // Keeps the stored images and replaces the variables. Encrypted ones must arrive as
            // plain text, because SaveConfiguration encrypts them again.
            SaveConfiguration(project, GetConfiguration(project).Images, variables);
            return db.SaveChangesAsync();
        }

        public void UpdateProjectRetentionPolicy(Project project, UpdateProjectRetentionPolicyRequest request)
        {
            // A value of 0 or below for either field is rejected; the policy is stored as a JSON
            // string on the project.
            if (request.DaysToKeep < 1 || request.BuildsToKeep < 1)
                throw new BusinessLogicException("Days and builds to keep must be at least 1.");

            project.RetentionPolicy = JsonUtility.Serialize(new ProjectRetentionPolicyModel { DaysToKeep = request.DaysToKeep, BuildsToKeep = request.BuildsToKeep });
            db.SaveChanges();
        }

        public ProjectRetentionPolicyModel GetProjectRetentionPolicy(Project project)
        {
            return JsonUtility.Deserialize<ProjectRetentionPolicyModel>(project.RetentionPolicy);
        }

        public Task UpdateProjectBuildNumber(Project project, int nextBuildNumber)
        {
            if (nextBuildNumber < 1)
                throw new BusinessLogicException("The next build number must be at least 1.");

            project.NextBuildNumber = nextBuildNumber;
            return db.SaveChangesAsync();
        }

        public Task DeleteProjectBuildCache(Project project)
        {
            DeleteFolder(Path.Combine(settings.StoragePath, "cache", project.ProjectId.ToString()));
            return Task.CompletedTask;
        }

        public Task DeleteProject(Project project)
        {
            // Clears the project's link to one of its own builds and saves before any rows are
            // removed.
            project.CurrentBuildId = null;
            db.SaveChanges();

            // Goes through the Builds and Jobs loaded on the project; ToList takes a snapshot so
            // removals inside the loop don't change the sequence.
            foreach (var job in project.Builds.SelectMany(b => b.Jobs).ToList())
            {
                DeleteFolder(Path.Combine(settings.StoragePath, "jobs", job.JobId));
                // ArtifactsStoragePath is relative to StoragePath unless it is rooted, in which
                // case Path.Combine uses it alone; without it the path is artifacts/<jobId>.
                DeleteFolder(Path.Combine(settings.StoragePath, job.ArtifactsStoragePath ?? Path.Combine("artifacts", job.JobId)));
                // Removes the Job itself; its BuildJob shares the same key.
                db.Jobs.Remove(job.Job);
            }
            DeleteFolder(Path.Combine(settings.StoragePath, "cache", project.ProjectId.ToString()));

            // Only this project's feeds go; the account-level feed has a null ProjectId and stays.
            db.NuGetFeeds.RemoveRange(db.NuGetFeeds.Where(f => f.ProjectId == project.ProjectId));
            db.Projects.Remove(project);
            return db.SaveChangesAsync();
        }

        /// <summary>
        /// The stored configuration, secure values encrypted.
        /// </summary>
        public BuildConfiguration GetConfiguration(Project project)
        {
            return YamlConfiguration.Parse(project.Configuration).FirstOrDefault() ?? new BuildConfiguration();
        }

        public ProjectModel ToLookupModel(Project project)
        {
            // Reads project.Account, so the account must be loaded.
            return new ProjectModel { ProjectId = project.ProjectId, Name = project.Name, Slug = project.Slug, AccountName = project.Account.Name };
        }

        public ProjectModel ToListModel(Project project)
        {
            var model = ToLookupModel(project);
            model.RepositoryType = project.RepositoryType;
            model.RepositoryName = project.RepositoryName;
            model.IsPrivateRepository = project.IsPrivateRepository;
            model.StatusBadgeId = project.StatusBadgeId;
            model.Tags = project.Tags;
            model.Created = project.Created;
            return model;
        }

        public ProjectModel ToBriefModel(Project project)
        {
            return ToListModel(project);
        }

        public ProjectSettingsModel ToSettingsModel(Project project, bool decryptSecureValues)
        {
            var configuration = GetConfiguration(project);
            if (decryptSecureValues)
            {
                // Decrypts in place on the configuration just parsed, so project.Configuration
                // keeps the ciphertext.
                foreach (var variable in configuration.EnvironmentVariables.Where(v => v.IsEncrypted))
                    variable.Value = encryptionService.Decrypt(project.Account.EncryptionKey, variable.Value);
            }

            return new ProjectSettingsModel
            {
                ProjectId = project.ProjectId,
                Name = project.Name,
                Slug = project.Slug,
                RepositoryType = project.RepositoryType,
                RepositoryName = project.RepositoryName,
                IsPrivateRepository = project.IsPrivateRepository,
                Tags = project.Tags,
                AccessRights = project.AccessRights,
                NextBuildNumber = project.NextBuildNumber,
                VersionFormat = project.VersionFormat,
                Configuration = configuration
            };
        }

        private IQueryable<Project> AccountProjects(ISecurityContext securityContext)
        {
            // The null-conditional keeps a context without an account from throwing here.
            var accountId = securityContext.Account?.AccountId;
            return db.Projects.Where(p => p.AccountId == accountId);
        }

        // Plain values come from the caller; secure ones are kept encrypted with the account key.
        private void SaveConfiguration(Project project, List<string> images, IList<SecurableVariable> variables)
        {
            // The stored configuration is rebuilt from the images and variables alone. Variables
            // are copied into new objects, so the caller's list is never changed, and a null
            // secure value is encrypted as "".
            var configuration = new BuildConfiguration
            {
                Images = images ?? new List<string>(),
                EnvironmentVariables = (variables ?? new List<SecurableVariable>()).Select(v => new SecurableVariable
                {
                    Name = v.Name,
                    IsEncrypted = v.IsEncrypted,
                    Value = v.IsEncrypted ? encryptionService.Encrypt(project.Account.EncryptionKey, v.Value ?? "") : v.Value
                }).ToList()
            };
            project.Configuration = YamlConfiguration.Serialize(configuration);
        }

        private static void DeleteFolder(string path)
        {
            // Deletes recursively; a missing folder is skipped, so repeated cleanup does nothing.
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
    }
}
