/*
 * Reads the build worker images and build cloud names available to an account. Images with no
 * account are shared by all accounts, and an account also sees its own. The default image is
 * chosen from that same set.
 */
using System.Collections.Generic;
using System.Linq;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    public class BuildWorkerImageService : IBuildWorkerImageService
    {
        private readonly LandedexDbContext db;

        public BuildWorkerImageService(LandedexDbContext db)
        {
            this.db = db;
        }

        public IEnumerable<BuildWorkerImage> GetAvailableImages(Account account)
        {
            // Shared images and the account's own images are returned sorted by name.
            return db.BuildWorkerImages.Where(i => i.AccountId == null || i.AccountId == account.AccountId).OrderBy(i => i.Name).ToList();
        }

        public BuildWorkerImage GetDefaultImage(Account account)
        {
            var images = GetAvailableImages(account).ToList();
            // The flagged default comes first, or the first flagged image by name when several are
            // flagged. Otherwise the first image by name is used. With no images at all, First
            // throws InvalidOperationException.
            return images.FirstOrDefault(i => i.IsDefault) ?? images.First();
        }

        public BuildWorkerImageModel ToModel(BuildWorkerImage image)
        {
            return new BuildWorkerImageModel { BuildWorkerImageId = image.BuildWorkerImageId, Name = image.Name, IsDefault = image.IsDefault };
        }
    }

    public class BuildCloudConfigurationService : IBuildCloudConfigurationService
    {
        private readonly LandedexDbContext db;

        public BuildCloudConfigurationService(LandedexDbContext db)
        {
            this.db = db;
        }

        public IList<string> GetCloudNames(Account account)
        {
            // Only the account's own clouds are included, as names sorted alphabetically.
            return db.BuildClouds.Where(c => c.AccountId == account.AccountId).OrderBy(c => c.Name).Select(c => c.Name).ToList();
        }
    }
}
