/*
 * Reads data for deployment environments and deployments. Deployments come back one page at a
 * time, newest first. An account's environments are filtered down to those the project may use and
 * the caller may view, with access checked through the security context.
 */
using System.Collections.Generic;
using System.Linq;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    public class DeploymentService : IDeploymentService
    {
        private readonly LandedexDbContext db;

        public DeploymentService(LandedexDbContext db)
        {
            this.db = db;
        }

        public List<DeploymentModel> GetProjectDeployments(Project project, int? startDeploymentId, int recordsNumber)
        {
            // The startDeploymentId bound is exclusive and null starts at the newest deployment.
            // For example, start 50 with recordsNumber 10 returns the ten highest IDs below 50.
            return db.Deployments
                .Where(d => d.ProjectId == project.ProjectId && (startDeploymentId == null || d.DeploymentId < startDeploymentId))
                .OrderByDescending(d => d.DeploymentId)
                .Take(recordsNumber)
                .ToList()
                .Select(d => new DeploymentModel
                {
                    DeploymentId = d.DeploymentId,
                    Status = d.Status,
                    Environment = new DeploymentEnvironmentLookupModel { DeploymentEnvironmentId = d.DeploymentEnvironmentId, Name = d.Environment.Name, Provider = d.Environment.Provider },
                    BuildId = d.BuildId,
                    BuildVersion = d.Build.Version,
                    Created = d.Created,
                    Started = d.Started,
                    Finished = d.Finished
                })
                .ToList();
        }
    }

    public class DeploymentEnvironmentService : IDeploymentEnvironmentService
    {
        private readonly LandedexDbContext db;

        public DeploymentEnvironmentService(LandedexDbContext db)
        {
            this.db = db;
        }

        /// <summary>
        /// The account's environments that allow the project and whose access rights let the
        /// caller view them.
        /// </summary>
        public IEnumerable<DeploymentEnvironment> GetProjectEnvironments(ISecurityContext securityContext, int projectId)
        {
            // Only the account filter and the sort run in the query. The project and access
            // filters run lazily on the loaded list, so CanView is called again each time the
            // result is enumerated. AllProjects admits every project.
            return db.DeploymentEnvironments
                .Where(e => e.AccountId == securityContext.Membership.AccountId)
                .OrderBy(e => e.Name)
                .ToList()
                .Where(e => (e.AllProjects || e.ProjectIds.Contains(projectId)) && CanView(securityContext, e));
        }

        /// <summary>
        /// CanView turns the AccessDeniedException from RequireAccessRight into false. Any other
        /// exception is passed on.
        /// </summary>
        private static bool CanView(ISecurityContext securityContext, DeploymentEnvironment environment)
        {
            try
            {
                securityContext.RequireAccessRight(environment.AccessRights, "View");
                return true;
            }
            catch (AccessDeniedException)
            {
                return false;
            }
        }
    }
}
