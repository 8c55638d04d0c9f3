/*
 * Looks up users in the database context by email or by stored Azure DevOps identity, copies a
 * user into the session model and saves pending changes.
 */
using System.Linq;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    public class UserService : IUserService
    {
        private readonly LandedexDbContext db;

        public UserService(LandedexDbContext db)
        {
            this.db = db;
        }

        public SessionUserModel ToSessionModel(User user)
        {
            return new SessionUserModel { UserId = user.UserId, FullName = user.FullName, Email = user.Email, VsoUsername = user.VsoUsername };
        }

        public User GetUserByEmail(string email)
        {
            var normalized = (email ?? "").Trim().ToLowerInvariant();
            return db.Users.FirstOrDefault(u => u.Email == normalized);
        }

        /// <summary>
        /// The Azure DevOps identity is stored as "username;email".
        /// </summary>
        public User GetUserByVsoUsername(string vsoUsername)
        {
            return db.Users.FirstOrDefault(u => u.VsoUsername == vsoUsername || u.VsoUsername.StartsWith(vsoUsername + ";"));
        }

        public User UpdateUser(User user)
        {
            // SaveChanges writes every change the context tracks, not only this user's.
            db.SaveChanges();
            return user;
        }
    }
}
