/*
 * Extension methods that guard a project before a controller acts on it, mirroring the environment
 * checks. Most checks use the private guard, which demands an existing project, a membership, and
 * a matching account, then ask the security context for one named right on the project's
 * AccessRights. The plain view check is the exception. It enforces account membership only for
 * private repositories, so a project that is not private reaches the right check even for a caller
 * with no membership or from another account. The controller argument is never read.
 */
using Landedex.Entities;
using Landedex.Services;
using Microsoft.AspNetCore.Mvc;

namespace Landedex.Web.Controllers.Api
{
    public static class ControllerProjectSecurityExtensions
    {
        public static bool CheckProjectViewAccessRights(this Controller controller, ISecurityContext securityContext, Project project) {
            // For example, a public project of account 5 viewed by a member of account 7 passes
            // this test, while a private one throws; a null project always throws before its
            // fields are read.
            if (project == null || (project.IsPrivateRepository && securityContext.Membership == null) ||
                (project.IsPrivateRepository && securityContext.Membership != null && project.AccountId != securityContext.Membership.AccountId))
                throw new ResourceNotFoundException("Project not found or access denied.");

            return securityContext.RequireAccessRight(project.AccessRights, "View");
        }

        /// <summary>
        /// Unlike the plain view check, this one applies the strict account guard whether or not
        /// the repository is private.
        /// </summary>
        public static bool CheckProjectAuthorizedViewAccessRights(this Controller controller, ISecurityContext securityContext, Project project) {
            EnsureExistsAndFromTheSameAccount(securityContext, project);

            return securityContext.RequireAccessRight(project.AccessRights, "View");
        }

        public static bool CheckProjectManageAccessRights(this Controller controller, ISecurityContext securityContext, Project project) {
            EnsureExistsAndFromTheSameAccount(securityContext, project);

            return securityContext.RequireAccessRight(project.AccessRights, "Update");
        }

        public static bool CheckProjectDeleteAccessRights(this Controller controller, ISecurityContext securityContext, Project project) {
            EnsureExistsAndFromTheSameAccount(securityContext, project);

            return securityContext.RequireAccessRight(project.AccessRights, "Delete");
        }

        public static bool CheckProjectRunAccessRights(this Controller controller, ISecurityContext securityContext, Project project) {
            EnsureExistsAndFromTheSameAccount(securityContext, project);

            // Running a build is checked against the "RunBuild" right.
            return securityContext.RequireAccessRight(project.AccessRights, "RunBuild");
        }


        private static void EnsureExistsAndFromTheSameAccount(ISecurityContext securityContext, Project project) {
            // Missing and foreign projects get the same exception and message, so the caller
            // cannot tell which case applied.
            if (project == null || securityContext.Membership == null || project.AccountId != securityContext.Membership.AccountId)
                throw new ResourceNotFoundException("Project not found or access denied.");
        }
    }
}
