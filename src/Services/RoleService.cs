/*
 * Reads roles from the database context and turns a role into a RoleModel, where
 * ConvertRoleToModel calls GetRolePermissions only when permissions are asked for.
 */
using System.Collections.Generic;
using System.Linq;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    public class RoleService : IRoleService
    {
        private readonly LandedexDbContext db;

        public RoleService(LandedexDbContext db)
        {
            this.db = db;
        }

        public IList<string> GetRolePermissions(Role role)
        {
            return role.Permissions.ToList();
        }

        public IEnumerable<Role> GetRoles(Account account)
        {
            // Gives only the given account's roles, ordered by RoleId. ToList runs the query here,
            // so the caller gets a finished list instead of a query that reads the context later.
            return db.Roles.Where(r => r.AccountId == account.AccountId).OrderBy(r => r.RoleId).ToList();
        }

        public Role GetRole(int roleId)
        {
            // Find looks up by primary key and gives null when no role has that id.
            return db.Roles.Find(roleId);
        }

        public RoleModel ConvertRoleToModel(Role role, bool includePermissions)
        {
            return new RoleModel
            {
                RoleId = role.RoleId,
                Name = role.Name,
                IsSystem = role.IsSystem,
                Permissions = includePermissions ? GetRolePermissions(role) : null
            };
        }
    }
}
