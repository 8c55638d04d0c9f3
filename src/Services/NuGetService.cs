/*
 * Creates, finds, renames and rekeys NuGet feeds directly through LandedexDbContext and saves each
 * change immediately. A feed with no ProjectId belongs to the whole account; one with a ProjectId
 * belongs to that project. Models expose a feed URL built from the configured application URL.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    public class NuGetService : INuGetServiceV2
    {
        private readonly LandedexDbContext db;
        private readonly ISystemSettingsService systemSettings;

        public NuGetService(LandedexDbContext db, ISystemSettingsService systemSettings)
        {
            this.db = db;
            this.systemSettings = systemSettings;
        }

        /// <summary>
        /// A feed id is unique among all feeds, so a taken one gets a number.
        /// </summary>
        public NuGetFeed CreateFeed(Account account, Project project, string feedId, string name)
        {
            var unique = feedId;
            // Tries feedId, then feedId-2, feedId-3 and so on, with one query per attempt: if
            // "acme" and "acme-2" exist, the new feed gets "acme-3".
            for (var i = 2; db.NuGetFeeds.Any(f => f.FeedId == unique); i++)
                unique = $"{feedId}-{i}";

            // A null project gives the account-level feed that GetAccountFeed looks for.
            var feed = new NuGetFeed { AccountId = account.AccountId, ProjectId = project?.ProjectId, FeedId = unique, Name = name, ApiKey = NewApiKey() };
            db.NuGetFeeds.Add(feed);
            db.SaveChanges();
            return feed;
        }

        public NuGetFeed GetAccountFeed(Account account)
        {
            var feed = db.NuGetFeeds.FirstOrDefault(f => f.AccountId == account.AccountId && f.ProjectId == null);
            if (feed == null)
                throw new ResourceNotFoundException("NuGet feed not found.");

            return feed;
        }

        public NuGetFeed GetProjectFeed(Project project)
        {
            var feed = db.NuGetFeeds.FirstOrDefault(f => f.ProjectId == project.ProjectId);
            if (feed == null)
                throw new ResourceNotFoundException("NuGet feed not found.");

            return feed;
        }

        public void RenameFeed(NuGetFeed feed, string renamedFeedId)
        {
            if (string.IsNullOrWhiteSpace(renamedFeedId))
                throw new BusinessLogicException("Feed id is required.");

            // The feed's own row is excluded, so renaming it to its current id succeeds.
            if (db.NuGetFeeds.Any(f => f.FeedId == renamedFeedId && f.NuGetFeedId != feed.NuGetFeedId))
                throw new BusinessLogicException($"NuGet feed \"{renamedFeedId}\" already exists.");

            feed.FeedId = renamedFeedId;
            db.SaveChanges();
        }

        public Task<NuGetFeed> GenerateApiKey(Account account)
        {
            return GenerateApiKey(GetAccountFeed(account));
        }

        public Task<NuGetFeed> GenerateApiKey(NuGetFeed feed)
        {
            feed.ApiKey = NewApiKey();
            db.SaveChanges();
            // The work runs synchronously, so the returned task is already completed.
            return Task.FromResult(feed);
        }

        public NuGetFeedModel ToModel(NuGetFeed feed)
        {
            return new NuGetFeedModel
            {
                Id = feed.FeedId,
                Name = feed.Name,
                FeedUrl = $"{systemSettings.GetGeneralSettings().ApplicationUrl.TrimEnd('/')}/nuget/{feed.FeedId}",
                ApiKey = feed.ApiKey
            };
        }

        private static string NewApiKey()
        {
            // 16 random bytes become a 32-character lowercase hex key.
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }
}
