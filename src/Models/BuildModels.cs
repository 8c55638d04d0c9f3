/*
 * Defines what the build API sends and receives. It covers flattened builds and jobs, result pairs
 * of a project with a build or with its history, requests to start, rebuild and cancel, and a
 * commit shape that no particular provider dictates. It also holds per-job lists of messages,
 * compilation messages, test results and artifacts. Each list wrapper starts with an empty List,
 * so a new wrapper serializes as an empty array rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Landedex.Models
{
    public class BuildModel
    {
        public int BuildId { get; set; }
        public int ProjectId { get; set; }
        public int BuildNumber { get; set; }
        public string Version { get; set; }
        public string Status { get; set; }
        public string Branch { get; set; }
        public string Tag { get; set; }
        public string Message { get; set; }
        public string CommitId { get; set; }
        public string PullRequestId { get; set; }
        public string AuthorName { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Finished { get; set; }
        /// <summary>
        /// Unlike Build.Jobs, this has no default, so it may be null.
        /// </summary>
        public List<BuildJobModel> Jobs { get; set; }
    }

    public class BuildJobModel
    {
        /// <summary>
        /// JobId is a string here, matching Job.JobId.
        /// </summary>
        public string JobId { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string ImageName { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Finished { get; set; }
    }

    public class ProjectBuildResults
    {
        public ProjectModel Project { get; set; }
        public BuildModel Build { get; set; }
    }

    public class ProjectHistoryResults
    {
        public ProjectModel Project { get; set; }
        public List<BuildModel> Builds { get; set; }
    }

    public class StartBuildRequest
    {
        /// <summary>
        /// The project is named by account name and slug rather than by id.
        /// </summary>
        public string AccountName { get; set; }
        public string ProjectSlug { get; set; }
        public string Branch { get; set; }
        public string CommitId { get; set; }
        public string PullRequestId { get; set; }
        /// <summary>
        /// No default dictionary is created, so this may be null.
        /// </summary>
        public Dictionary<string, string> EnvironmentVariables { get; set; }
    }

    public class ReBuildRequest
    {
        public int BuildId { get; set; }
        public bool ReRunIncomplete { get; set; }
    }

    public class CancelBuildRequest
    {
        public string Status { get; set; }
    }

    /// <summary>
    /// Mirrors Build's commit and pull-request fields, with Timestamp in place of Committed.
    /// </summary>
    public class VcsCommit
    {
        public string Branch { get; set; }
        public string Tag { get; set; }
        public string Message { get; set; }
        public string CommitId { get; set; }
        public DateTime? Timestamp { get; set; }
        public string AuthorName { get; set; }
        public string AuthorEmail { get; set; }
        public string AuthorUsername { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        public string CommitterUsername { get; set; }
        public string PullRequestId { get; set; }
        public string PullRequestName { get; set; }
        public string PullRequestHeadCommitId { get; set; }
        public string PullRequestHeadRepository { get; set; }
        public string PullRequestHeadBranch { get; set; }
    }

    public class JobMessagesModel
    {
        public List<JobMessageModel> List { get; set; } = new List<JobMessageModel>();
    }

    public class JobMessageModel
    {
        public string Message { get; set; }
        public string Category { get; set; }
        public string Details { get; set; }
        public DateTime Created { get; set; }
    }

    public class BuildJobCompilationMessagesModel
    {
        public List<CompilationMessageModel> List { get; set; } = new List<CompilationMessageModel>();
    }

    public class CompilationMessageModel
    {
        public string Category { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Line and Column are nullable, so a message can have no position in a file.
        /// </summary>
        public int? Line { get; set; }
        public int? Column { get; set; }
        public string ProjectName { get; set; }
    }

    public class BuildJobTestsModel
    {
        public List<TestModel> List { get; set; } = new List<TestModel>();
        /// <summary>
        /// The counts are separate fields set independently of List; they are not computed from it.
        /// </summary>
        public int PassedCount { get; set; }
        public int FailedCount { get; set; }
    }

    public class TestModel
    {
        public string Name { get; set; }
        public string Framework { get; set; }
        public string FileName { get; set; }
        public string Outcome { get; set; }
        /// <summary>
        /// Duration is a nullable long, and no unit is given here.
        /// </summary>
        public long? Duration { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ArtifactModel
    {
        public string FileName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Size is nullable, just like Artifact.Size.
        /// </summary>
        public long? Size { get; set; }
    }

    public class ArtifactContentsModel
    {
        /// <summary>
        /// The Stream is only held here; this type does not dispose it.
        /// </summary>
        public Stream Stream { get; set; }
        public string DownloadUrl { get; set; }
    }
}
