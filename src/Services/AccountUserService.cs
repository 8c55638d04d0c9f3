/*
 * Changes a collaborator's role or removes the collaborator's membership, saving at once. The
 * membership passed in must be tracked by this context, or the save will not see the change.
 */
using Landedex.Entities;

namespace Landedex.Services
{
    public class AccountUserService : IAccountUserService
    {
        private readonly LandedexDbContext db;

        public AccountUserService(LandedexDbContext db)
        {
            this.db = db;
        }

        public AccountUser UpdateCollaborator(AccountUser collaborator, Role role)
        {
            collaborator.Role = role;
            db.SaveChanges();
            return collaborator;
        }

        public void DeleteCollaborator(AccountUser collaborator)
        {
            db.AccountUsers.Remove(collaborator);
            db.SaveChanges();
        }
    }
}
