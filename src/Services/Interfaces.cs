/*
 * Declares the service contracts the rest of the program is written against, from the per-request
 * security context and settings through accounts, projects, builds, artifacts, feeds and
 * source-control providers. NuGetService implements INuGetServiceV2. ProjectService implements
 * IProjectService and itself depends on INuGetServiceV2, IEncryptionService and
 * IApplicationSettings. Project queries take an ISecurityContext on each call rather than holding
 * one, and they limit their results to that context's account. Entities come from
 * Landedex.Entities, and view and request shapes come from Landedex.Models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    /// <summary>
    /// The signed-in user, his current account and his membership there, for one request.
    /// </summary>
    public interface ISecurityContext
    {
        User User { get; }
        /// <summary>
        /// ProjectService limits every project list to Account.AccountId and reads it with a
        /// null-conditional, so a context without an account gives a filter on a null id instead of
        /// an exception.
        /// </summary>
        Account Account { get; }
        /// <summary>
        /// ProjectService.GetEnvironmentProjects reports an environment as not found when
        /// Membership is null or when its AccountId differs from the environment's AccountId.
        /// </summary>
        AccountUser Membership { get; }

        void SetMembership(AccountUser membership);
        bool HasPermission(string permission);
        void RequirePermission(params string[] permissions);
        /// <summary>
        /// Takes a list of per-role rights, such as the AccessRights JSON column of a project or
        /// deployment environment, plus the name of one right; ProjectService passes "View" before
        /// it lists an environment's projects.
        /// </summary>
        bool RequireAccessRight(IList<RoleAccessRights> accessRights, string right);
    }

    public interface ISystemSettingsService
    {
        SystemSettingsModel GetSystemSettingsModel();
        GeneralSettings GetGeneralSettings();
        RegistrationSettings GetRegistrationSettings();
        VsoSettings RequireVsoSettings();
    }

    public interface IApplicationSettings
    {
        /// <summary>
        /// ProjectService deletes folders under this root for project caches
        /// (cache/&lt;projectId&gt;), job folders (jobs/&lt;jobId&gt;) and artifacts, building
        /// every path with Path.Combine on this value.
        /// </summary>
        string StoragePath { get; }
        string SystemEncryptionKey { get; }
        string GitHubApiUrl { get; }
    }

    public interface IEncryptionService
    {
        /// <summary>
        /// ProjectService encrypts repository passwords with this keyless overload, so reading them
        /// back goes through the keyless Decrypt.
        /// </summary>
        string Encrypt(string plainValue);
        string Decrypt(string encryptedValue);
        /// <summary>
        /// ProjectService calls the keyed pair with Account.EncryptionKey for secure environment
        /// variables; it encrypts on every save and decrypts only when a settings model asks for
        /// plain values.
        /// </summary>
        string Encrypt(string key, string plainValue);
        string Decrypt(string key, string encryptedValue);
        string GenerateKey();
    }

    public interface IEventLogService
    {
        void Info(EventLogSource source, object sourceId, string message, object details = null, AddSource[] addSources = null);
        void Warning(EventLogSource source, object sourceId, string message, object details = null, AddSource[] addSources = null);
        void Error(EventLogSource source, object sourceId, string message, object details = null, AddSource[] addSources = null);
        /// <summary>
        /// The EventLogRecord index on Source, SourceId and RowKey in LandedexDbContext covers the
        /// same three values this lookup takes.
        /// </summary>
        Task<IList<EventLogRecord>> GetRecords(EventLogSource source, object sourceId, string startRowKey, int recordsCount);
    }

    public interface IAccountService
    {
        Task<AccountUser> RegisterAccount(string planId, string accountName = null, string fullName = null, string email = null, string password = null,
            string gitHubUsername = null, string bitBucketUsername = null, string vsoUsername = null, string gitLabUsername = null,
            bool subscribeCompanyUpdates = false, bool subscribeTechnicalUpdates = false, string requestIP = null, string recaptchaResponse = null);

        Task<AccountUser> JoinAccount(string invitation, string fullName = null, string email = null, string password = null,
            string gitHubUsername = null, string bitBucketUsername = null, string vsoUsername = null, string gitLabUsername = null,
            bool subscribeCompanyUpdates = false, bool subscribeTechnicalUpdates = false, string requestIP = null, string recaptchaResponse = null,
            string planId = null);

        Account UpdateAccountDetails(Account account, string name, string timeZoneId);
        string GetWebhookUrl(Account account);
        AccountRetentionPolicyModel GetAccountRetentionPolicy(Account account);
        void UpdateAccountRetentionPolicy(Account account, UpdateAccountRetentionPolicyRequest request);
        void DeleteAccountRetentionPolicy(Account account);
        AccountSecuritySettingsModel GetAccountSecuritySettings(Account account);
        void UpdateAccountSecuritySettings(Account account, AccountSecuritySettingsModel request);
        string GetEncryptionKey(Account account);
    }

    public interface IUserService
    {
        SessionUserModel ToSessionModel(User user);
        User GetUserByEmail(string email);
        User GetUserByVsoUsername(string vsoUsername);
        User UpdateUser(User user);
    }

    public interface IRoleService
    {
        IList<string> GetRolePermissions(Role role);
        IEnumerable<Role> GetRoles(Account account);
        Role GetRole(int roleId);
        RoleModel ConvertRoleToModel(Role role, bool includePermissions);
    }

    public interface IAccountUserService
    {
        AccountUser UpdateCollaborator(AccountUser collaborator, Role role);
        void DeleteCollaborator(AccountUser collaborator);
    }

    public interface INuGetServiceV2
    {
        /// <summary>
        /// In NuGetService a null project creates the account-level feed, which is the one
        /// GetAccountFeed finds. A feedId that is already taken gets -2, -3 and so on appended
        /// instead of being rejected.
        /// </summary>
        NuGetFeed CreateFeed(Account account, Project project, string feedId, string name);
        /// <summary>
        /// NuGetService throws ResourceNotFoundException instead of returning null when the feed is
        /// missing; GetProjectFeed does the same.
        /// </summary>
        NuGetFeed GetAccountFeed(Account account);
        NuGetFeed GetProjectFeed(Project project);
        /// <summary>
        /// Unlike CreateFeed, NuGetService rejects a blank or taken id here with
        /// BusinessLogicException instead of adding a suffix.
        /// </summary>
        void RenameFeed(NuGetFeed feed, string renamedFeedId);
        /// <summary>
        /// Finds the account-level feed and overwrites its key with a new one, saving at once.
        /// </summary>
        Task<NuGetFeed> GenerateApiKey(Account account);
        Task<NuGetFeed> GenerateApiKey(NuGetFeed feed);
        NuGetFeedModel ToModel(NuGetFeed feed);
    }

    public interface ICacheService
    {
        Task<string> GetStringAsync(string key);
        Task AddAsync(string key, string value, TimeSpan expiresIn);
        Task RemoveAsync(string key);
        Task HashAddAsync(string hashKey, string key, string value);
        Task<IList<string>> HashKeysAsync(string hashKey);
    }

    public interface IProjectService
    {
        IEnumerable<Project> GetProjects(ISecurityContext securityContext);
        /// <summary>
        /// In ProjectService totalPages is counted when the method runs, while the returned page is
        /// a deferred query that runs only when it is enumerated. pageIndex counts from zero, and a
        /// null or non-positive pageSize falls back to 10.
        /// </summary>
        IQueryable<Project> GetProjectsPaged(ISecurityContext securityContext, User user, string filterByName, string filterByTag, int pageIndex, int? pageSize, out int totalPages);
        IList<string> GetProjectTags(ISecurityContext securityContext);
        IEnumerable<Project> GetEnvironmentProjects(ISecurityContext securityContext, int environmentId);
        /// <summary>
        /// Both GetProject overloads, GetProjectByStatusBadgeId and
        /// GetPublicProjectByRepositoryName return null on a miss in ProjectService rather than
        /// throwing.
        /// </summary>
        Project GetProject(int projectId);
        Project GetProject(string accountName, string projectSlug);
        Project GetProjectByStatusBadgeId(string statusBadgeId);
        Project GetPublicProjectByRepositoryName(string repositoryType, string repositoryName);
        /// <summary>
        /// ProjectService saves the project first and then creates its NuGet feed through
        /// INuGetServiceV2.
        /// </summary>
        Task<Project> AddProject(Account account, string repositoryProvider, string repositoryName, string projectName, string repositoryAuthentication, string repositoryUsername, string repositoryPassword);
        Task UpdateProject(Project project, UpdateProjectRequest request);
        Task UpdateProjectYamlSettings(Project project, string yaml);
        /// <summary>
        /// Encrypted variables arrive with plain values; ProjectService encrypts them with the
        /// account key before storing them.
        /// </summary>
        Task UpdateProjectEnvironmentVariables(Project project, IList<SecurableVariable> variables);
        void UpdateProjectRetentionPolicy(Project project, UpdateProjectRetentionPolicyRequest request);
        ProjectRetentionPolicyModel GetProjectRetentionPolicy(Project project);
        Task UpdateProjectBuildNumber(Project project, int nextBuildNumber);
        Task DeleteProjectBuildCache(Project project);
        Task DeleteProject(Project project);
        BuildConfiguration GetConfiguration(Project project);
        ProjectModel ToLookupModel(Project project);
        ProjectModel ToListModel(Project project);
        ProjectModel ToBriefModel(Project project);
        /// <summary>
        /// With decryptSecureValues false, encrypted variables come back as the stored ciphertext.
        /// </summary>
        ProjectSettingsModel ToSettingsModel(Project project, bool decryptSecureValues);
    }

    public interface IBuildService
    {
        IEnumerable<Build> GetAllBuilds(Account account);
        Build GetBuild(int buildId);
        Build GetBuild(Project project, int buildId);
        Build GetBuild(Project project, string version);
        Build GetLastBuild(Project project, string branch, bool pullRequests);
        Build GetLastSuccessfulBuild(Project project, string branch, string tag, bool filter, bool? pullRequests);
        IEnumerable<Build> GetBuilds(Project project, string branch, int? startBuildId, int recordsNumber, bool? includeJobs);
        List<BuildModel> GetDeployableBuilds(Project project, int? startBuildId, int? recordsNumber);
        Task<List<BuildJobModel>> GetBuildJobs(int buildId);
        Task<List<BuildJobModel>> GetBuildJobs(Build build);
        Task<Build> CreateBuild(Project project, string branch, VcsCommit commit, bool skipVcs, Dictionary<string, string> environmentVariables, int reBuildId = 0);
        Task<Build> CreateCommitBuild(Project project, string branch, string commitId, bool skipVcs, Dictionary<string, string> environmentVariables);
        Task<Build> CreatePullRequestBuild(Project project, string pullRequestId, bool skipVcs, Dictionary<string, string> environmentVariables, int reBuildId = 0);
        Task CancelBuild(Build build, string reason, bool byUser);
        Task DeleteBuildAsync(Build build);
        Task AddForLastBuildInvalidation(int projectId, string cacheKey);
        BuildModel ToModel(Build build);
        BuildModel ToListModel(Build build);
    }

    public interface IBuildJobService
    {
        BuildJob GetJob(string jobId);
        BuildJob GetJobWithProject(string jobId);
        BuildJobCompilationMessagesModel GetCompilationMessages(BuildJob job);
        Task<BuildJobTestsModel> GetTests(BuildJob job);
        ArtifactModel ToModel(Artifact artifact);
        Task<ArtifactContentsModel> GetArtifactContents(BuildJob job, string fileName, bool stream);
        Task<ArtifactContentsModel> GetArtifactContents(BuildJob job, string fileName, string token, bool stream);
        Task UpdateArtifact(string jobId, string fileName, long size);
    }

    public interface IJobService
    {
        JobMessagesModel GetMessages(Job job);
        Task<string> GetConsoleContents(Job job);
        Task<string> GetLogContents(Job job);
    }

    public interface IArtifactStorageConfigurationService
    {
        IArtifactStorageService GetStorageService(int? artifactStorageId);
    }

    public interface IArtifactStorageService
    {
        string Combine(string path1, string path2);
        Task<Stream> CreateFile(string fileName);
        Task<Stream> OpenFile(string fileName);
    }

    public interface IBuildWorkerImageService
    {
        IEnumerable<BuildWorkerImage> GetAvailableImages(Account account);
        BuildWorkerImage GetDefaultImage(Account account);
        BuildWorkerImageModel ToModel(BuildWorkerImage image);
    }

    public interface IBuildCloudConfigurationService
    {
        IList<string> GetCloudNames(Account account);
    }

    public interface IDeploymentService
    {
        List<DeploymentModel> GetProjectDeployments(Project project, int? startDeploymentId, int recordsNumber);
    }

    public interface IDeploymentEnvironmentService
    {
        IEnumerable<DeploymentEnvironment> GetProjectEnvironments(ISecurityContext securityContext, int projectId);
    }

    public interface IGitHubTeamService
    {
        IEnumerable<GitHubTeam> GetAccountTeams(Account account);
        Task<List<GitHubTeamModel>> GetAllTeams(Account account);
        Task UpdateAccountTeams(Account account, IList<GitHubTeamModel> teams);
        GitHubTeam GetTeam(int gitHubTeamId);
        void DeleteAccountTeam(GitHubTeam team, bool saveChanges);
        GitHubTeamModel ToModel(GitHubTeam team);
    }

    /// <summary>
    /// A source-control provider whose authorization an account keeps, resolved by its key.
    /// </summary>
    public interface ISourceControlProvider
    {
        Task<VcsAuthorization> GetAuthorizationDetails(Account account);
        Task RevokeAuthorization(Account account);
    }

    public interface IStashService
    {
        StashAuthorizationSettings GetAuthorizationSettings(Account account);
        void UpdateAuthorization(Account account, string accessToken);
    }

    public interface IVsoService
    {
        void UpdateAuthorization(Account account, string accessToken, string tokenType, int expiresIn, string refreshToken);
    }
}
