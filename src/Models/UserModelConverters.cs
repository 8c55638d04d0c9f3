/*
 * Maps account and membership entities to the session and user models. The AccountUser overloads
 * read the Account, Role and User references, so a null reference in any of them throws a
 * NullReferenceException.
 */
using Landedex.Entities;

namespace Landedex.Models
{
    public static class UserModelConverters
    {
        public static SessionAccountModel ToSessionModel(Account account)
        {
            return new SessionAccountModel { AccountId = account.AccountId, Name = account.Name, TimeZoneId = account.TimeZoneId };
        }

        /// <summary>
        /// Permissions is not set here, so it stays null on the result.
        /// </summary>
        public static SessionUserAccountModel ToSessionModel(AccountUser accountUser)
        {
            return new SessionUserAccountModel
            {
                AccountId = accountUser.AccountId,
                Name = accountUser.Account.Name,
                TimeZoneId = accountUser.Account.TimeZoneId,
                RoleId = accountUser.RoleId,
                RoleName = accountUser.Role.Name,
                IsCollaborator = accountUser.IsCollaborator
            };
        }

        /// <summary>
        /// Unlike the two ToSessionModel methods, this one is an extension method on AccountUser,
        /// and it reads both User and Role.
        /// </summary>
        public static UserModel ToModel(this AccountUser accountUser)
        {
            return new UserModel
            {
                UserId = accountUser.UserId,
                FullName = accountUser.User.FullName,
                Email = accountUser.User.Email,
                RoleId = accountUser.RoleId,
                RoleName = accountUser.Role.Name
            };
        }
    }
}
