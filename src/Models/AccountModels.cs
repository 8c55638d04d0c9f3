/*
 * Defines the data shapes the account API exchanges. These cover signup input, the session payload
 * of a user and the user's accounts, account settings and retention, collaborators and roles,
 * GitHub team mappings, provider authorization status, OAuth callback results and event log
 * records. The types carry values only and hold no logic. SessionUserAccountModel extends
 * SessionAccountModel with the caller's role in that account. UpdateAccountRetentionPolicyRequest
 * reuses its model's fields unchanged.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class SignupRequest
    {
        public string Invitation { get; set; }
        public string PlanId { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public bool SubscribeCompanyUpdates { get; set; }
        public bool SubscribeTechnicalUpdates { get; set; }
        public string RecaptchaResponse { get; set; }
    }

    public class SessionModel
    {
        public SessionUserModel User { get; set; }
        /// <summary>
        /// Each entry carries the user's role, collaborator flag and permissions in one account,
        /// not just the account's name.
        /// </summary>
        public List<SessionUserAccountModel> Accounts { get; set; }
    }

    public class SessionUserModel
    {
        public int UserId { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string VsoUsername { get; set; }
    }

    public class SessionAccountModel
    {
        public int AccountId { get; set; }
        public string Name { get; set; }
        public string TimeZoneId { get; set; }
    }

    /// <summary>
    /// The inherited fields describe the account, and the fields added here describe this user's
    /// membership in it.
    /// </summary>
    public class SessionUserAccountModel : SessionAccountModel
    {
        public int RoleId { get; set; }
        public string RoleName { get; set; }
        public bool IsCollaborator { get; set; }
        public IList<string> Permissions { get; set; }
    }

    public class UpdateAccountRequest
    {
        public string Name { get; set; }
        public string TimeZoneId { get; set; }
    }

    public class NuGetFeedModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FeedUrl { get; set; }
        public string ApiKey { get; set; }
    }

    public class UpdateAccountNuGetFeedRequest
    {
        public string RenamedFeedId { get; set; }
    }

    public class AccountRetentionPolicyModel
    {
        /// <summary>
        /// Both limits are nullable, so either one can be left unset on its own.
        /// </summary>
        public int? DaysToKeep { get; set; }
        public int? BuildsToKeep { get; set; }
    }

    /// <summary>
    /// This type adds nothing, so the request and the model have exactly the same fields.
    /// </summary>
    public class UpdateAccountRetentionPolicyRequest : AccountRetentionPolicyModel
    {
    }

    public class AccountSecuritySettingsModel
    {
        public bool RequireTwoFactorAuthentication { get; set; }
        /// <summary>
        /// Being nullable lets a missing timeout be told apart from a timeout of zero.
        /// </summary>
        public int? SessionTimeoutMinutes { get; set; }
        /// <summary>
        /// No default list is created here, so this field may be null.
        /// </summary>
        public List<string> AllowedIPAddresses { get; set; }
    }

    public class EncryptDataRequest
    {
        public string PlainValue { get; set; }
    }

    public class UserModel
    {
        public int UserId { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }
    }

    public class RoleModel
    {
        public int RoleId { get; set; }
        public string Name { get; set; }
        public bool IsSystem { get; set; }
        /// <summary>
        /// IList is used here, whereas the Role entity itself holds a List of strings.
        /// </summary>
        public IList<string> Permissions { get; set; }
    }

    public class UpdateUserModel
    {
        public UserModel User { get; set; }
        public List<RoleModel> Roles { get; set; }
    }

    public class UpdateAccountCollaboratorRequest
    {
        public int UserId { get; set; }
        public int RoleId { get; set; }
    }

    public class GitHubTeamModel
    {
        public int GitHubTeamId { get; set; }
        /// <summary>
        /// TeamId is the provider's id, kept as a long, while GitHubTeamId is the local record's
        /// id, so both are sent.
        /// </summary>
        public long TeamId { get; set; }
        public string Name { get; set; }
        public string Organization { get; set; }
        public int RoleId { get; set; }
    }

    public class UpdateGitHubTeamsModel
    {
        public List<GitHubTeamModel> Teams { get; set; }
        public List<RoleModel> Roles { get; set; }
        public bool AuthorizationRequired { get; set; }
    }

    public class UpdateGitHubTeamsRequest
    {
        /// <summary>
        /// This request carries teams only; roles appear only in UpdateGitHubTeamsModel.
        /// </summary>
        public IList<GitHubTeamModel> Teams { get; set; }
    }

    public class VcsAuthorization
    {
        public string Provider { get; set; }
        public bool IsAuthorized { get; set; }
        public DateTime? Authorized { get; set; }
    }

    /// <summary>
    /// What an OAuth callback page receives, as JSON: the provider, the signed-in user when the
    /// flow changed him, and the error that stopped it.
    /// </summary>
    public class OAuthCallbackResults
    {
        public string Provider { get; set; }
        /// <summary>
        /// The User field holds the same SessionUserModel shape that the session payload uses.
        /// </summary>
        public SessionUserModel User { get; set; }
        public string Error { get; set; }
    }

    public class EventLogRecord
    {
        /// <summary>
        /// This id is a long, unlike the int keys used elsewhere in this file.
        /// </summary>
        public long EventLogRecordId { get; set; }
        public string Source { get; set; }
        public string SourceId { get; set; }
        public string RowKey { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public DateTime Created { get; set; }
    }
}
