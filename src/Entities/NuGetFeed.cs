/*
 * Stores an account's NuGet feed, which is tied to one project only when the nullable ProjectId is
 * set.
 */
namespace Landedex.Entities
{
    public class NuGetFeed
    {
        public int NuGetFeedId { get; set; }
        public string FeedId { get; set; }
        public string Name { get; set; }
        public string ApiKey { get; set; }
        public int AccountId { get; set; }
        public virtual Account Account { get; set; }
        public int? ProjectId { get; set; }
    }
}
