/*
 * Extension methods that guard a deployment environment before a controller acts on it. Each
 * public check first runs the shared private guard, which rejects a missing environment, a caller
 * with no membership, or an environment owned by another account. Only after that does it ask the
 * security context for one named right against the environment's AccessRights, and it returns that
 * result. The controller argument is never read; it only lets the checks be called on a
 * controller.
 */
using Landedex.Entities;
using Landedex.Services;
using Microsoft.AspNetCore.Mvc;

namespace Landedex.Web.Controllers.Api
{
    public static class ControllerEnvironmentSecurityExtensions
    {
        public static bool CheckEnvironmentViewAccessRights(this Controller controller, ISecurityContext securityContext, DeploymentEnvironment environment) {
            EnsureExistsAndFromTheSameAccount(securityContext, environment);

            return securityContext.RequireAccessRight(environment.AccessRights, "View");
        }

        public static bool CheckEnvironmentDeployAccessRights(this Controller controller, ISecurityContext securityContext, DeploymentEnvironment environment) {
            EnsureExistsAndFromTheSameAccount(securityContext, environment);

            return securityContext.RequireAccessRight(environment.AccessRights, "Deploy");
        }

        public static bool CheckEnvironmentManageAccessRights(this Controller controller, ISecurityContext securityContext, DeploymentEnvironment environment) {
            EnsureExistsAndFromTheSameAccount(securityContext, environment);

            // The manage check asks for the "Update" right, not a right named "Manage".
            return securityContext.RequireAccessRight(environment.AccessRights, "Update");
        }

        public static bool CheckEnvironmentDeleteAccessRights(this Controller controller, ISecurityContext securityContext, DeploymentEnvironment environment) {
            EnsureExistsAndFromTheSameAccount(securityContext, environment);

            return securityContext.RequireAccessRight(environment.AccessRights, "Delete");
        }


        private static void EnsureExistsAndFromTheSameAccount(ISecurityContext securityContext, DeploymentEnvironment environment) {
            // A null environment and one from another account raise the same exception with the
            // same message, so the response does not tell them apart; for example, a member of
            // account 7 asking for an environment of account 5 gets the same answer as for a
            // nonexistent one.
            if (environment == null || securityContext.Membership == null ||
                securityContext.Membership.AccountId != environment.AccountId)
                throw new ResourceNotFoundException("Environment not found or access denied.");
        }
    }
}
