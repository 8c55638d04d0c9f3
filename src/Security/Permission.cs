/*
 * Names the permission strings that a role keeps in its Permissions list and that SecurityContext
 * checks with Contains. Each constant's value is spelled the same as its name.
 */
namespace Landedex.Security
{
    public static class Permission
    {
        public const string ManageApplicationAuthorizations = "ManageApplicationAuthorizations";
        public const string ManageProjects = "ManageProjects";
        public const string RunProjectBuild = "RunProjectBuild";
        public const string UpdateProjectSettings = "UpdateProjectSettings";
        public const string UpdateAccountDetails = "UpdateAccountDetails";
        public const string AddUser = "AddUser";
        public const string UpdateUserDetails = "UpdateUserDetails";
        public const string DeleteUser = "DeleteUser";
        public const string AddRole = "AddRole";
        public const string UpdateRoleDetails = "UpdateRoleDetails";
        public const string DeleteRole = "DeleteRole";
        public const string ConfigureSystemSettings = "ConfigureSystemSettings";

        /// <summary>
        /// Lists each permission once. AccountService gives a copy of this whole list to the
        /// Administrator role it creates at registration, so a permission left out here would be
        /// missing from every new administrator.
        /// </summary>
        public static readonly string[] All =
        {
            ManageApplicationAuthorizations, ManageProjects, RunProjectBuild, UpdateProjectSettings, UpdateAccountDetails,
            AddUser, UpdateUserDetails, DeleteUser, AddRole, UpdateRoleDetails, DeleteRole, ConfigureSystemSettings
        };
    }
}
