/*
 * Defines the project API's data shapes: project summaries and paged lists, add and update
 * requests, the typed build configuration with securable variables, settings pages with images and
 * retention, YAML validation results, and deployment lookups and listings. ProjectModel is reused
 * inside most of the result types. RoleAccessRights is taken straight from the entities rather
 * than copied into a model of its own.
 */
using System;
using System.Collections.Generic;
using Landedex.Entities;

namespace Landedex.Models
{
    public class ProjectModel
    {
        public int ProjectId { get; set; }
        /// <summary>
        /// This model carries the account name rather than AccountId; together with Slug it names
        /// the project the way StartBuildRequest does.
        /// </summary>
        public string AccountName { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public string RepositoryType { get; set; }
        public string RepositoryName { get; set; }
        public bool IsPrivateRepository { get; set; }
        public string StatusBadgeId { get; set; }
        public IList<string> Tags { get; set; }
        public DateTime Created { get; set; }
        public List<BuildModel> Builds { get; set; }
    }

    public class ProjectsPagedResults
    {
        public List<ProjectModel> List { get; set; }
        public IList<string> Tags { get; set; }
        /// <summary>
        /// Paging is described by a page count and two flags, not by a current page number.
        /// </summary>
        public int TotalPages { get; set; }
        public bool HasPreviousPage { get; set; }
        public bool HasNextPage { get; set; }
    }

    public class AddProjectRequest
    {
        public string RepositoryProvider { get; set; }
        public string RepositoryName { get; set; }
        public string ProjectName { get; set; }
        public string RepositoryAuthentication { get; set; }
        public string RepositoryUsername { get; set; }
        public string RepositoryPassword { get; set; }
    }

    public class UpdateProjectRequest
    {
        public int ProjectId { get; set; }
        public string Name { get; set; }
        public List<string> Tags { get; set; }
        public bool IsPrivateRepository { get; set; }
        /// <summary>
        /// Uses the entity type directly, so the client sends role ids and rights strings in the
        /// same shape in which they are stored.
        /// </summary>
        public List<RoleAccessRights> AccessRights { get; set; }
        public string VersionFormat { get; set; }
        public BuildConfiguration Configuration { get; set; }
    }

    /// <summary>
    /// A project's build configuration: what its YAML holds.
    /// </summary>
    public class BuildConfiguration
    {
        public string VersionFormat { get; set; }
        public List<string> Images { get; set; } = new List<string>();
        /// <summary>
        /// Starts empty, and each variable carries its own IsEncrypted flag.
        /// </summary>
        public List<SecurableVariable> EnvironmentVariables { get; set; } = new List<SecurableVariable>();
    }

    public class SecurableVariable
    {
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// IsEncrypted tells whether Value holds plain text or an encrypted form.
        /// </summary>
        public bool IsEncrypted { get; set; }
    }

    public class ProjectSettingsModel
    {
        public int ProjectId { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public string RepositoryType { get; set; }
        public string RepositoryName { get; set; }
        public bool IsPrivateRepository { get; set; }
        public IList<string> Tags { get; set; }
        /// <summary>
        /// Uses the same entity type as UpdateProjectRequest, so reading and writing rights use one
        /// shape.
        /// </summary>
        public IList<RoleAccessRights> AccessRights { get; set; }
        /// <summary>
        /// Shows the project's build counter, which UpdateProjectBuildNumberRequest can change.
        /// </summary>
        public int NextBuildNumber { get; set; }
        public string VersionFormat { get; set; }
        public BuildConfiguration Configuration { get; set; }
    }

    public class ProjectSettingsResults
    {
        public ProjectModel Project { get; set; }
        public ProjectSettingsModel Settings { get; set; }
        /// <summary>
        /// Images lists full image entries, while DefaultImageName names one of them only by
        /// string.
        /// </summary>
        public List<BuildWorkerImageModel> Images { get; set; }
        /// <summary>
        /// Build clouds are sent as plain names, with no ids.
        /// </summary>
        public IList<string> BuildClouds { get; set; }
        public string DefaultImageName { get; set; }
        public ProjectRetentionPolicyModel RetentionPolicy { get; set; }
    }

    public class BuildWorkerImageModel
    {
        public int BuildWorkerImageId { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// Has the same shape as AccountRetentionPolicyModel but is a separate type.
    /// </summary>
    public class ProjectRetentionPolicyModel
    {
        public int? DaysToKeep { get; set; }
        public int? BuildsToKeep { get; set; }
    }

    public class UpdateProjectRetentionPolicyRequest : ProjectRetentionPolicyModel
    {
    }

    public class UpdateProjectBuildNumberRequest
    {
        public int NextBuildNumber { get; set; }
    }

    public class UpdateProjectNuGetFeedRequest
    {
        public string RenamedFeedId { get; set; }
    }

    public class YamlValidationResults
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Line and Column are non-nullable ints, so they read 0 unless set, including when IsValid
        /// is true.
        /// </summary>
        public int Line { get; set; }
        public int Column { get; set; }
    }

    public class DeploymentProjectLookupModel
    {
        public int ProjectId { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        /// <summary>
        /// Names the project both by id and by account name with slug.
        /// </summary>
        public string AccountName { get; set; }
    }

    public class DeploymentEnvironmentLookupModel
    {
        public int DeploymentEnvironmentId { get; set; }
        public string Name { get; set; }
        public string Provider { get; set; }
    }

    public class DeploymentModel
    {
        public int DeploymentId { get; set; }
        public string Status { get; set; }
        public DeploymentEnvironmentLookupModel Environment { get; set; }
        public int BuildId { get; set; }
        /// <summary>
        /// The build's version is copied in as a string, so a deployment can be shown without a
        /// full BuildModel.
        /// </summary>
        public string BuildVersion { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Finished { get; set; }
    }

    public class ProjectDeploymentsResults
    {
        public ProjectModel Project { get; set; }
        public List<DeploymentModel> Deployments { get; set; }
    }

    public class ProjectDeploymentBuildsResults
    {
        public ProjectModel Project { get; set; }
        public List<BuildModel> Builds { get; set; }
    }
}
