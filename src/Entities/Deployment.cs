/*
 * Describes deployment targets and deployment runs. A Deployment sends one build of one project to
 * an environment that belongs to an account. The file also holds the build worker images and build
 * clouds an account can use. An environment applies either to all projects or, when AllProjects is
 * false, to the ids listed in ProjectIds.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Entities
{
    public class DeploymentEnvironment
    {
        public int DeploymentEnvironmentId { get; set; }
        public int AccountId { get; set; }
        public virtual Account Account { get; set; }
        public string Name { get; set; }
        public string Provider { get; set; }
        public bool AllProjects { get; set; }
        /// <summary>
        /// These are ids only, with no project references, and the list starts empty.
        /// </summary>
        public List<int> ProjectIds { get; set; } = new List<int>();
        /// <summary>
        /// Holds the rights each role has on this environment, stored as a list inside the
        /// environment itself.
        /// </summary>
        public List<RoleAccessRights> AccessRights { get; set; } = new List<RoleAccessRights>();
    }

    public class Deployment
    {
        public int DeploymentId { get; set; }
        public int ProjectId { get; set; }
        public virtual Project Project { get; set; }
        public int BuildId { get; set; }
        public virtual Build Build { get; set; }
        public int DeploymentEnvironmentId { get; set; }
        public virtual DeploymentEnvironment Environment { get; set; }
        public string Status { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Finished { get; set; }
    }

    public class BuildWorkerImage
    {
        public int BuildWorkerImageId { get; set; }
        // A null account marks an image that every account may use.
        public int? AccountId { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }

    public class BuildCloud
    {
        public int BuildCloudId { get; set; }
        public int AccountId { get; set; }
        public string Name { get; set; }
    }
}
