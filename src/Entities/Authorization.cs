/*
 * Holds the records that let an account reach source-control providers: tokens for each provider,
 * Stash signing settings, and GitHub teams mapped to account roles. AccountAuthorization rows are
 * told apart only by their Provider string.
 */
using System;

namespace Landedex.Entities
{
    /// <summary>
    /// The tokens that an account holds for one source-control provider ("gitHub", "stash", "vso").
    /// </summary>
    public class AccountAuthorization
    {
        public int AccountAuthorizationId { get; set; }
        public int AccountId { get; set; }
        public string Provider { get; set; }
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Expires is nullable, so a token can be stored with no expiry time recorded.
        /// </summary>
        public DateTime? Expires { get; set; }
        public DateTime Created { get; set; }
    }

    public class StashAuthorizationSettings
    {
        public int AccountId { get; set; }
        public string Url { get; set; }
        public string ConsumerKey { get; set; }
        // The RSA private key as XML.
        public string SigningKey { get; set; }
    }

    public class GitHubTeam
    {
        public int GitHubTeamId { get; set; }
        public int AccountId { get; set; }
        /// <summary>
        /// TeamId is the provider's own team id, kept as a long and separate from the local
        /// GitHubTeamId key.
        /// </summary>
        public long TeamId { get; set; }
        public string Name { get; set; }
        public string Organization { get; set; }
        public int RoleId { get; set; }
        public virtual Role Role { get; set; }
    }
}
