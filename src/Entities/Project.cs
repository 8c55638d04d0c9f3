/*
 * Holds a project of an account: its repository and credentials, build numbering, YAML
 * configuration, tags, role access rights and builds. CurrentBuildId picks out a single build
 * separately from the Builds collection.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Entities
{
    public class Project
    {
        public int ProjectId { get; set; }
        public int AccountId { get; set; }
        public virtual Account Account { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public string RepositoryType { get; set; }
        public string RepositoryName { get; set; }
        public string RepositoryBranch { get; set; }
        public string RepositoryAuthentication { get; set; }
        public string RepositoryUsername { get; set; }
        public string RepositoryPassword { get; set; }
        public bool IsPrivateRepository { get; set; }
        public string StatusBadgeId { get; set; }
        /// <summary>
        /// NextBuildNumber is the counter kept next to Build.BuildNumber, and
        /// UpdateProjectBuildNumberRequest carries a new value for it.
        /// </summary>
        public int NextBuildNumber { get; set; }
        public string VersionFormat { get; set; }
        // The project's build configuration, kept as YAML.
        public string Configuration { get; set; }
        public string RetentionPolicy { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        /// <summary>
        /// Access rights are kept per role as a list inside the project, not as separate keyed
        /// records.
        /// </summary>
        public List<RoleAccessRights> AccessRights { get; set; } = new List<RoleAccessRights>();
        public DateTime Created { get; set; }

        /// <summary>
        /// This is nullable, so a project can exist with no current build.
        /// </summary>
        public int? CurrentBuildId { get; set; }
        public virtual Build CurrentBuild { get; set; }
        public virtual ICollection<Build> Builds { get; set; } = new List<Build>();
    }
}
