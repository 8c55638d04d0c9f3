/*
 * Models a build of a project and the jobs it runs. A Build holds the commit and pull-request
 * details it was made from and owns BuildJob rows, each of which links the build to a Job through
 * a string JobId. Artifacts hang off a BuildJob through that same JobId. Build and Job track their
 * progress in string Status fields and in nullable Started and Finished times.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Entities
{
    public class Build
    {
        public int BuildId { get; set; }
        public int ProjectId { get; set; }
        public virtual Project Project { get; set; }
        /// <summary>
        /// BuildNumber is a separate value from the BuildId key and sits beside the
        /// Project.NextBuildNumber counter.
        /// </summary>
        public int BuildNumber { get; set; }
        public string Version { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// This is a soft-delete flag: the row remains, and only the flag sets a deleted build
        /// apart from live ones.
        /// </summary>
        public bool IsDeleted { get; set; }
        public string Branch { get; set; }
        public string Tag { get; set; }
        public string Message { get; set; }
        public string CommitId { get; set; }
        public DateTime? Committed { get; set; }
        public string AuthorName { get; set; }
        public string AuthorEmail { get; set; }
        public string AuthorUsername { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        public string CommitterUsername { get; set; }
        public string PullRequestId { get; set; }
        public string PullRequestName { get; set; }
        /// <summary>
        /// The PullRequestHead fields describe where a pull request comes from, which can be a
        /// different repository and branch than the project's own.
        /// </summary>
        public string PullRequestHeadCommitId { get; set; }
        public string PullRequestHeadRepository { get; set; }
        public string PullRequestHeadBranch { get; set; }
        public bool DisableNuGetPublishOnPullRequests { get; set; }
        /// <summary>
        /// The dictionary starts empty, so it is never null on a new Build.
        /// </summary>
        public Dictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();
        public DateTime Created { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Finished { get; set; }

        public virtual ICollection<BuildJob> Jobs { get; set; } = new List<BuildJob>();
    }

    public class Job
    {
        public string JobId { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Finished { get; set; }
    }

    public class BuildJob
    {
        /// <summary>
        /// JobId both names the Job and is the value that Artifact.JobId points back to.
        /// </summary>
        public string JobId { get; set; }
        public virtual Job Job { get; set; }
        public int BuildId { get; set; }
        public virtual Build Build { get; set; }
        public string ImageName { get; set; }
        public int? ArtifactStorageId { get; set; }
        public string ArtifactsStoragePath { get; set; }
        public string ArtifactDownloadToken { get; set; }

        public virtual ICollection<Artifact> Artifacts { get; set; } = new List<Artifact>();
    }

    public class Artifact
    {
        public int ArtifactId { get; set; }
        /// <summary>
        /// An artifact reaches its job through this string id rather than through an integer key.
        /// </summary>
        public string JobId { get; set; }
        public virtual BuildJob BuildJob { get; set; }
        public string FileName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Size is nullable, so an artifact can exist with no recorded length.
        /// </summary>
        public long? Size { get; set; }
        public bool IsDeleted { get; set; }
    }
}
