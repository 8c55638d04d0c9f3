/*
 * Creates users with their first membership, either by registering a new account or by redeeming
 * an invitation, and reads and writes account settings. Registration checks reCAPTCHA, builds the
 * user, and creates an account with a unique name, two system roles and an administrator
 * membership. It saves all of this in one SaveChanges call, then creates the account's NuGet feed
 * and logs the event. Joining validates the invitation, adds a collaborator membership with the
 * invited role and deletes the invitation in the same save. Retention and security settings are
 * kept as JSON strings on the Account row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Security;
using Microsoft.AspNetCore.Identity;
using Newtonsoft.Json.Linq;

namespace Landedex.Services
{
    public class AccountService : IAccountService
    {
        // The permissions of the User role that registration makes beside Administrator.
        private static readonly string[] UserRolePermissions = { Permission.ManageProjects, Permission.RunProjectBuild, Permission.UpdateProjectSettings };

        private readonly LandedexDbContext db;
        private readonly IUserService userService;
        private readonly INuGetServiceV2 nuGetService;
        private readonly IEncryptionService encryptionService;
        private readonly IEventLogService eventLog;
        private readonly ISystemSettingsService systemSettings;

        public AccountService(LandedexDbContext db, IUserService userService, INuGetServiceV2 nuGetService, IEncryptionService encryptionService,
            IEventLogService eventLog, ISystemSettingsService systemSettings)
        {
            this.db = db;
            this.userService = userService;
            this.nuGetService = nuGetService;
            this.encryptionService = encryptionService;
            this.eventLog = eventLog;
            this.systemSettings = systemSettings;
        }

        public async Task<AccountUser> RegisterAccount(string planId, string accountName = null, string fullName = null, string email = null, string password = null,
            string gitHubUsername = null, string bitBucketUsername = null, string vsoUsername = null, string gitLabUsername = null,
            bool subscribeCompanyUpdates = false, bool subscribeTechnicalUpdates = false, string requestIP = null, string recaptchaResponse = null)
        {
            // Runs before anything is added to the context, so a failed check leaves nothing to be
            // saved.
            await VerifyRecaptcha(recaptchaResponse, requestIP, vsoUsername);
            var user = NewUser(fullName, email, password, vsoUsername, subscribeCompanyUpdates, subscribeTechnicalUpdates);

            var account = new Account
            {
                Name = UniqueAccountName(string.IsNullOrEmpty(accountName) ? fullName.GenerateSlug() : accountName),
                TimeZoneId = "UTC",
                EncryptionKey = encryptionService.GenerateKey(),
                WebhookId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                Created = DateTime.UtcNow
            };
            // The administrator gets every permission in Permission.All. The User role gets only
            // the three project permissions.
            var administrator = new Role { Account = account, Name = "Administrator", IsSystem = true, Permissions = Permission.All.ToList() };
            db.Roles.Add(new Role { Account = account, Name = "User", IsSystem = true, Permissions = UserRolePermissions.ToList() });
            db.Roles.Add(administrator);

            var membership = new AccountUser { Account = account, User = user, Role = administrator, Created = DateTime.UtcNow };
            db.AccountUsers.Add(membership);
            // One save stores the account, both roles, the new user and the membership, all
            // reached through navigation properties. This save also assigns account.AccountId,
            // which the feed and the log entry below need.
            db.SaveChanges();

            // Runs after the save, so the account already has its key when the feed is created.
            nuGetService.CreateFeed(account, null, account.Name, account.Name);

            eventLog.Info(EventLogSource.Account, account.AccountId, $"Account registered by <user-details id=\"{user.UserId}\"></user-details>", $"Client IP: {requestIP}");
            return membership;
        }

        public async Task<AccountUser> JoinAccount(string invitation, string fullName = null, string email = null, string password = null,
            string gitHubUsername = null, string bitBucketUsername = null, string vsoUsername = null, string gitLabUsername = null,
            bool subscribeCompanyUpdates = false, bool subscribeTechnicalUpdates = false, string requestIP = null, string recaptchaResponse = null,
            string planId = null)
        {
            await VerifyRecaptcha(recaptchaResponse, requestIP, vsoUsername);

            // Looks up the invitation by exact token match before the user is built, so an unknown
            // token fails before the name and email are checked.
            var invite = db.Invitations.FirstOrDefault(i => i.Token == invitation);
            if (invite == null)
                throw new BusinessLogicException("Invitation not found or has expired.");
            var user = NewUser(fullName, email, password, vsoUsername, subscribeCompanyUpdates, subscribeTechnicalUpdates);

            var membership = new AccountUser { Account = invite.Account, User = user, Role = invite.Role, IsCollaborator = true, Created = DateTime.UtcNow };
            db.AccountUsers.Add(membership);
            // The invitation is deleted in the same save as the new membership, so each token can
            // be redeemed only once.
            db.Invitations.Remove(invite);
            db.SaveChanges();

            eventLog.Info(EventLogSource.AccountSettings, invite.AccountId, $"<user-details id=\"{user.UserId}\"></user-details> joined the account as a collaborator with role \"{invite.Role.Name}\"");
            return membership;
        }

        public Account UpdateAccountDetails(Account account, string name, string timeZoneId)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new BusinessLogicException("Account name is required.");

            // Leaves the account itself out of the check, so saving its current name again passes.
            if (db.Accounts.Any(a => a.Name == name && a.AccountId != account.AccountId))
                throw new BusinessLogicException($"Account name \"{name}\" is already taken.");

            account.Name = name;
            // A null time zone keeps the current one.
            account.TimeZoneId = timeZoneId ?? account.TimeZoneId;
            db.SaveChanges();

            eventLog.Info(EventLogSource.Account, account.AccountId, $"Account details updated: name \"{name}\", time zone \"{account.TimeZoneId}\"");
            return account;
        }

        public string GetWebhookUrl(Account account)
        {
            // Trailing slashes on the application URL are trimmed, so the path joins with exactly
            // one slash.
            return $"{systemSettings.GetGeneralSettings().ApplicationUrl.TrimEnd('/')}/api/webhooks/{account.WebhookId}";
        }

        public AccountRetentionPolicyModel GetAccountRetentionPolicy(Account account)
        {
            // Unlike GetAccountSecuritySettings, no default model is substituted here.
            return JsonUtility.Deserialize<AccountRetentionPolicyModel>(account.RetentionPolicy);
        }

        public void UpdateAccountRetentionPolicy(Account account, UpdateAccountRetentionPolicyRequest request)
        {
            // Both values must be at least 1. For example, 0 days to keep is rejected even when
            // builds to keep is 5.
            if (request.DaysToKeep < 1 || request.BuildsToKeep < 1)
                throw new BusinessLogicException("Days and builds to keep must be at least 1.");

            account.RetentionPolicy = JsonUtility.Serialize(new AccountRetentionPolicyModel { DaysToKeep = request.DaysToKeep, BuildsToKeep = request.BuildsToKeep });
            db.SaveChanges();
        }

        public void DeleteAccountRetentionPolicy(Account account)
        {
            // Setting null removes the policy, which is how a missing policy is stored.
            account.RetentionPolicy = null;
            db.SaveChanges();
        }

        public AccountSecuritySettingsModel GetAccountSecuritySettings(Account account)
        {
            return JsonUtility.Deserialize<AccountSecuritySettingsModel>(account.SecuritySettings) ?? new AccountSecuritySettingsModel();
        }

        public void UpdateAccountSecuritySettings(Account account, AccountSecuritySettingsModel request)
        {
            account.SecuritySettings = JsonUtility.Serialize(request);
            db.SaveChanges();
        }

        public string GetEncryptionKey(Account account)
        {
            return account.EncryptionKey;
        }

        private User NewUser(string fullName, string email, string password, string vsoUsername, bool subscribeCompanyUpdates, bool subscribeTechnicalUpdates)
        {
            // A blank name or email is rejected before any database lookup.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(fullName))
                throw new BusinessLogicException("Full name and email are required.");

            // Rejects an email that already belongs to an existing user.
            if (userService.GetUserByEmail(email) != null)
                throw new BusinessLogicException($"User with email \"{email}\" already exists.");

            var user = new User
            {
                FullName = fullName,
                Email = email.Trim().ToLowerInvariant(),
                VsoUsername = vsoUsername,
                SubscribeCompanyUpdates = subscribeCompanyUpdates,
                SubscribeTechnicalUpdates = subscribeTechnicalUpdates,
                Created = DateTime.UtcNow
            };
            // Without a password, no hash is set on the user.
            if (password != null)
                user.PasswordHash = new PasswordHasher<User>().HashPassword(user, password);

            return user;
        }

        private string UniqueAccountName(string name)
        {
            // An empty name becomes "account".
            name = string.IsNullOrEmpty(name) ? "account" : name;
            var unique = name;
            // Each candidate costs one query. For example, if "build" and "build-2" are taken, the
            // loop tries "build-2" and then returns "build-3".
            for (var i = 2; db.Accounts.Any(a => a.Name == unique); i++)
                unique = $"{name}-{i}";

            return unique;
        }

        // reCAPTCHA is checked only when a secret key is set, and not for a sign-up through
        // Azure DevOps, whose provider has already identified the person.
        private async Task VerifyRecaptcha(string recaptchaResponse, string requestIP, string vsoUsername)
        {
            var settings = systemSettings.GetRegistrationSettings();
            if (string.IsNullOrEmpty(settings.RecaptchaSecretKey) || vsoUsername != null)
                return;

            using (var http = new HttpClient())
            {
                // Posts the secret, the client response and the IP as form fields. A null response
                // or IP is sent as an empty string.
                var response = await http.PostAsync(settings.RecaptchaVerifyUrl, new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "secret", settings.RecaptchaSecretKey },
                    { "response", recaptchaResponse ?? "" },
                    { "remoteip", requestIP ?? "" }
                }));

                var result = JObject.Parse(await response.Content.ReadAsStringAsync());
                // A missing or false "success" value counts as failure.
                if (result.Value<bool?>("success") != true)
                    throw new BusinessLogicException("reCAPTCHA verification failed. Please try again.");
            }
        }
    }
}
