/*
 * Runs the Azure DevOps OAuth flow from one action that is both the start point and the callback.
 * A request with neither code nor error sets a random nonce cookie and redirects to the provider
 * with a colon-separated state string whose last field is that nonce. A callback with a code
 * checks the echoed nonce against the cookie, exchanges the code for tokens, rebuilds the original
 * parameters from state, and then logs in or signs up, links the identity to the current user, or
 * stores fresh tokens on an account. Every outcome, including any exception message, ends up as
 * serialized results rendered by the Index view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using Landedex.Contracts;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Services;
using Landedex.Vcs.VisualStudioOnline;
using Landedex.Web.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace Landedex.Web.Controllers
{
    [Authorize("Cookie or Token")]
    public class VsoController : Controller
    {
        /// <summary>
        /// Holds the per-flow nonce between the outgoing redirect and the callback; it is written
        /// in the first branch of Index and read and deleted in the second.
        /// </summary>
        private const string OAuthStateCookieName = "vso_oauth_state";

        private readonly ISecurityContext securityContext;
        private readonly IAuthorizationService authorizationService;
        private readonly ISystemSettingsService systemSettings;
        private readonly IVsoService vsoService;
        private readonly IAccountService accountService;
        private readonly IUserService userService;
        private readonly IEventLogService eventLog;
        
        public VsoController(
            ISecurityContext securityContext,
            IAuthorizationService authorizationService,
            ISystemSettingsService systemSettings,
            IVsoService vsoService,
            IAccountService accountService,
            IUserService userService,
            IEventLogService eventLog)
        {
            this.securityContext = securityContext;
            this.authorizationService = authorizationService;
            this.systemSettings = systemSettings;
            this.vsoService = vsoService;
            this.accountService = accountService;
            this.userService = userService;
            this.eventLog = eventLog;
        }

        [MyAllowAnonymous]
        [HttpGet]
        public async Task<ActionResult> Index(
            string code,
            string error,
            string state,
            OAuthMode? mode,
            string accountName,
            string planId,
            bool? subscribeCompanyUpdates = null,
            bool? subscribeTechnicalUpdates = null,
            string invitation = null)
        {

            var settings = this.systemSettings.RequireVsoSettings();
            var vsoAppId = settings.AppId;
            var vsoAppSecret = settings.AppSecret;
            const string vsoAuthScopes = "vso.chat_write vso.code vso.code_status vso.project";
            // The same redirect URL goes into both the authorize redirect and the token request,
            // since OAuth requires the redirect_uri values to match.
            var vsoRedirectUrl = this.Request.GetRedirectUrl(this.systemSettings.GetGeneralSettings().ApplicationUrl);

            // Filled in as the flow proceeds and always serialized for the view, so callers see an
            // Error or User field rather than an HTTP error status.
            var result = new OAuthCallbackResults { Provider = "vso" };

            // No code and no error means this is the first hop, so the flow starts here; a
            // callback carrying only error falls through both branches and renders results holding
            // just the provider name.
            if (code == null && error == null)
            {
                // 32 random bytes become a 64-character hex string, which contains no colon and so
                // survives the split of state on the callback.
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                this.Response.Cookies.Append(OAuthStateCookieName, nonce, new CookieOptions
                {
                    HttpOnly = true,
                    Secure = this.Request.IsHttps,
                    SameSite = SameSiteMode.Lax,
                    MaxAge = TimeSpan.FromMinutes(30)
                });

                // Null values format as empty text, so mode Login with no account name or
                // invitation gives "Login::plan1:True:False::<nonce>"; the callback then sees
                // accountName and invitation as empty strings rather than null.
                state = HttpUtility.UrlEncode(string.Format("{0}:{1}:{2}:{3}:{4}:{5}:{6}", mode, accountName, planId,
                    subscribeCompanyUpdates.HasValue ? subscribeCompanyUpdates.Value.ToString() : bool.FalseString,
                    subscribeTechnicalUpdates.HasValue ? subscribeTechnicalUpdates.Value.ToString() : bool.FalseString,
                    invitation, nonce));

                return Redirect(
                    $"{settings.Url}oauth2/authorize?client_id={vsoAppId}&response_type=Assertion&scope={vsoAuthScopes}&state={state}&redirect_uri={vsoRedirectUrl}");
            }

            if (code != null)
            {
                try
                {
                    // The cookie is deleted before the comparison, so each nonce can be used only
                    // once and a repeated callback fails verification.
                    var expectedNonce = this.Request.Cookies[OAuthStateCookieName];
                    this.Response.Cookies.Delete(OAuthStateCookieName);

                    // Only the last colon-separated field is compared, ordinally, with the cookie;
                    // a missing cookie, missing state or any mismatch rejects the callback before
                    // any token request.
                    if (state == null || string.IsNullOrEmpty(expectedNonce) ||
                        !string.Equals(state.Split(':').Last(), expectedNonce, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            "Azure DevOps authorization request could not be verified. Please try again.");
                    }

                    var http = new HttpClient();
                    http.BaseAddress = new Uri(settings.Url);
                    http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // This is the JWT-bearer form of the token request: the app secret is sent as
                    // client_assertion and the authorization code as assertion.
                    var tokenRequest = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            { "client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer" },
                            { "client_assertion", vsoAppSecret },
                            { "grant_type", "urn:ietf:params:oauth:grant-type:jwt-bearer" },
                            { "assertion", code },
                            { "redirect_uri", vsoRedirectUrl }
                        });

                    var response = await http.PostAsync("oauth2/token", tokenRequest);
                    var tokenResponse = await response.Content.ReadAsAsync<JObject>();

                    var accessToken = tokenResponse.Value<string>("access_token");
                    var tokenType = tokenResponse.Value<string>("token_type");
                    var expiresIn = tokenResponse.Value<int>("expires_in");
                    var refreshToken = tokenResponse.Value<string>("refresh_token");

                    // A response without access_token is turned into an exception, carrying the
                    // provider's Error field when present, so the catch block below reports it.
                    if (accessToken == null)
                    {
                        var tokenResponseError = tokenResponse.Value<string>("Error");
                        if (tokenResponseError != null)
                        {
                            throw new Exception($"Azure DevOps authorization has not returned access_token: {tokenResponseError}");
                        }
                        throw new Exception("Azure DevOps authorization has not returned access_token");
                    }

                    // State is restored from the positions written in the first branch: mode,
                    // account name, plan, the two subscription flags, invitation, and the nonce at
                    // index 6, which is not read here. The flags were written as True or False, so
                    // bool.Parse yields values and the later .Value calls have something to read.
                    if (state != null)
                    {
                        var parts = state.Split(':');
                        mode = (OAuthMode) Enum.Parse(typeof (OAuthMode), parts[0]);
                        accountName = parts[1];
                        planId = parts[2];
                        subscribeCompanyUpdates = bool.Parse(parts[3]);
                        subscribeTechnicalUpdates = bool.Parse(parts[4]);
                        invitation = parts[5];
                    }

                    // Every mode except Authorize needs the identity of the Azure DevOps user, so
                    // the user API is called only on that path.
                    if (mode != OAuthMode.Authorize)
                    {
                        var api = new VsoApi(
                            settings.Url, "https://{0}.visualstudio.com/DefaultCollection/_apis/",
                            accessToken, null);

                        var vsoUser = await api.GetUser();

                        Trace.TraceInformation("Azure DevOps user authorized: Username={0}, Email={1}, IP={2}",
                            vsoUser.Username, vsoUser.Email, this.Request.GetUserIP());

                        if (mode == OAuthMode.Login || mode == OAuthMode.Signup)
                        {
                            var user = this.userService.GetUserByVsoUsername(vsoUser.Username);

                            // An unknown Azure DevOps user is refused when the email already
                            // belongs to a user, so a second user is never created for that
                            // address; the message points them to linking from the profile page
                            // instead.
                            if (user == null)
                            {
                                if (this.userService.GetUserByEmail(vsoUser.Email) != null)
                                    throw new InvalidOperationException(
                                        $"User with email \"{vsoUser.Email}\" already exists. Link Azure DevOps account to your existing LandeDex account on \"Profile\" page.");

                                var accounts = await api.GetCurrentAccounts();
                                // The new account takes the name of the user's first Azure DevOps
                                // account; with none, a slug of the user's full name is used.
                                var account = accounts.FirstOrDefault();

                                // With no invitation a new account is registered and the tokens
                                // are stored on it; with an invitation the user joins that
                                // existing account and no tokens are stored.
                                if (string.IsNullOrEmpty(invitation))
                                {
                                    // The stored Azure DevOps identity is the username and email
                                    // joined by a semicolon, the same format the Link branch
                                    // writes.
                                    var user_account = await this.accountService.RegisterAccount(
                                        planId, account != null ? account.AccountName : vsoUser.FullName.GenerateSlug(), vsoUser.FullName,
                                        vsoUser.Email, null,
                                        null, null, vsoUser.Username + ";" + vsoUser.Email, null,
                                        subscribeCompanyUpdates.Value, subscribeTechnicalUpdates.Value, this.Request.GetUserIP(), null);

                                    this.vsoService.UpdateAuthorization(user_account.Account, accessToken, tokenType, expiresIn,
                                        refreshToken);

                                    user = user_account.User;
                                }
                                else
                                {
                                    var user_account = await this.accountService.JoinAccount(invitation, vsoUser.FullName,
                                        vsoUser.Email, null, null, null,
                                        vsoUser.Username + ";" + vsoUser.Email, null, subscribeCompanyUpdates.Value,
                                        subscribeTechnicalUpdates.Value, this.Request.GetUserIP(), null, null);

                                    user = user_account.User;

                                    this.eventLog.Info(EventLogSource.Team, user_account.AccountId,
                                        $"New user <user-details id=\"{user_account.UserId}\"></user-details> joined account via Azure DevOps sign in",
                                        $"Azure DevOps username: {vsoUser.Email}\nClient IP: {this.Request.GetUserIP()}");

                                    this.eventLog.Info(EventLogSource.Membership, user_account.UserId,
                                        $"Joined account \"{user_account.Account.Name}\" ({user_account.AccountId}) via Azure DevOps sign in",
                                        $"Azure DevOps username: {vsoUser.Email}\nClient IP: {this.Request.GetUserIP()}");
                                }
                            }

                            // The cookie token is the user id and the login method joined by a
                            // semicolon, and it is set for both existing users and those just
                            // created above.
                            var cookieAuthToken = string.Format("{0};{1}", user.UserId, FormsLoginMethod.Vso);
                            await this.SetCookieAuthentication(cookieAuthToken, true);

                            this.eventLog.Info(EventLogSource.Membership, user.UserId, "Logged in with Azure DevOps button",
                                $"Azure DevOps username: {vsoUser.Email}\nClient IP: {this.Request.GetUserIP()}");
                        }
                        else if (mode == OAuthMode.Link)
                        {
                            // Any other user holding this Azure DevOps username is unlinked first,
                            // so one Azure DevOps identity stays tied to only one user.
                            var userWithSameVsoUsername = this.userService.GetUserByVsoUsername(vsoUser.Username);
                            if (userWithSameVsoUsername != null)
                            {
                                userWithSameVsoUsername.VsoUsername = null;
                                this.userService.UpdateUser(userWithSameVsoUsername);
                            }

                            this.securityContext.User.VsoUsername = vsoUser.Username + ";" + vsoUser.Email;
                            // The updated user is returned to the page as a session model so the
                            // profile view can show the new link.
                            result.User = this.userService.ToSessionModel(this.userService.UpdateUser(this.securityContext.User));

                            this.eventLog.Info(EventLogSource.Membership, this.securityContext.User.UserId,
                                "Linked Azure DevOps account to LandeDex account",
                                $"Azure DevOps username: {vsoUser.Email}\nClient IP: {this.Request.GetUserIP()}");
                        }
                    }
                    else
                    {
                        // Authorize mode stores tokens for an account, so an anonymous caller is
                        // stopped before the account or permission checks.
                        if (!this.Request.IsAuthenticated())
                        {
                            throw new InvalidOperationException(
                                "You must be logged in to update Azure DevOps authorization.");
                        }

                        // The account named in state must be authorized and the permission must
                        // hold before the tokens are written to the membership's account.
                        this.authorizationService.AuthorizeAccount(accountName);
                        this.securityContext.RequirePermission("ManageApplicationAuthorizations");

                        this.vsoService.UpdateAuthorization(this.securityContext.Membership.Account, accessToken, tokenType,
                            expiresIn, refreshToken);

                        this.eventLog.Info(EventLogSource.Team, this.securityContext.Account.AccountId,
                            $"<user-details id=\"{this.securityContext.User.UserId}\"></user-details> re-authorized Azure DevOps", null);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message reaches the page; the full exception, stack trace included,
                    // goes to the trace log.
                    result.Error = ex.Message;

                    Trace.TraceError("Error during Azure DevOps OAuth flow: {0}", ex.ToString());
                }
            }

            // The results are serialized for the view in every case, whether the flow succeeded,
            // failed, or only carried a provider error.
            this.ViewBag.Results = JsonUtility.Serialize(result, false);

            return View("Index");
        }
    }
}
