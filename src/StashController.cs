/*
 * Runs both legs of an OAuth 1.0 handshake with the account's configured Stash server in a single
 * action, choosing the leg by whether callback query values are present. The first call signs a
 * request-token POST with the account's RSA key. It keeps the encrypted token secret in a
 * ten-minute HttpOnly cookie and redirects the browser to Stash's authorize page. The callback
 * call exchanges token and verifier for an access token, which is stored on the account and
 * logged. Errors inside the try block, and non-success responses, are written to an
 * OAuthCallbackResults that is serialized into ViewBag for the view.
 */
using Landedex.Models;
using Landedex.Security;
using Landedex.Services;
using Landedex.Utilities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using LandedexOAuthBase = Landedex.Vcs.OAuthBase;

namespace Landedex.Web.Controllers
{
    [Authorize("Cookie or Token")]
    public class StashController : Controller
    {
        /// <summary>
        /// Sent as a parameter in both legs; it must agree with the RSA key that GenerateSignature
        /// is given.
        /// </summary>
        private const string OAUTH_SIGNATURE_METHOD = "RSA-SHA1";
        /// <summary>
        /// Carries the encrypted request-token secret from the first leg to the callback request.
        /// </summary>
        private const string STASH_OAUTH_COOKIE = "StashOAuth";

        private IAuthorizationService authorizationService;
        private ISystemSettingsService systemSettings;
        private ISecurityContext securityContext;
        private IApplicationSettings settings;
        private IStashService stashService;
        private IEncryptionService encryptionService;
        private IUserService userService;
        private IAccountService accountService;
        private IEventLogService eventLog;

        public StashController(IAuthorizationService authorizationService, ISystemSettingsService systemSettings, ISecurityContext securityContext,
            IApplicationSettings settings, IStashService stashService, IEncryptionService encryptionService, IUserService userService, IAccountService accountService,
            IEventLogService eventLog)
        {
            this.authorizationService = authorizationService;
            this.systemSettings = systemSettings;
            this.securityContext = securityContext;
            this.settings = settings;
            this.stashService = stashService;
            this.encryptionService = encryptionService;
            this.userService = userService;
            this.accountService = accountService;
            this.eventLog = eventLog;
        }

        [MyAllowAnonymous]
        public async Task<ActionResult> Index(string oauth_verifier, string oauth_token, string accountName)
        {
            var oauthBase = new LandedexOAuthBase();

            // Runs before securityContext.Account is read on the next line. This and the key
            // loading below sit outside the try, so their exceptions are not turned into
            // results.Error.
            authorizationService.AuthorizeAccount(accountName);
            
            var authorizationSettings = stashService.GetAuthorizationSettings(securityContext.Account);
            var consumerKey = authorizationSettings.ConsumerKey;
            var privateKeyXmlString = authorizationSettings.SigningKey;
            
            var privateKey = new System.Security.Cryptography.RSACryptoServiceProvider();
            // SigningKey holds an RSA key in XML form, loaded here for signing both requests.
            privateKey.FromXmlString(privateKeyXmlString);

            var stashUrl = authorizationSettings.Url;
            var results = new OAuthCallbackResults { Provider = "stash" };

            try
            {
                // Both values absent starts the flow. If either is present the callback branch
                // runs; for example, only oauth_token present still takes the else branch, with a
                // null verifier.
                if (oauth_verifier == null && oauth_token == null)
                {
                    var httpClient = new HttpClient();
                    var url = $"{stashUrl}/plugins/servlet/oauth/request-token";

                    //redirect to oauth dialog
                    var parameters = new SortedDictionary<string, string>
                    {
                        { "oauth_consumer_key", consumerKey },
                        { "oauth_nonce", oauthBase.GenerateNonce() },
                        { "oauth_signature_method", OAUTH_SIGNATURE_METHOD },
                        { "oauth_timestamp", oauthBase.GenerateTimeStamp() },
                        { "oauth_callback", Request.GetRedirectUrl(systemSettings.GetGeneralSettings().ApplicationUrl) }
                    };

                    // The signature is added only after signing, since it cannot cover itself. The
                    // same sorted dictionary then becomes the form body.
                    parameters["oauth_signature"] = oauthBase.GenerateSignature("POST", url, parameters, null, null, privateKey);

                    var response = await httpClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                    
                    if (response.IsSuccessStatusCode)
                    {
                        // The token endpoint answers with a form-encoded body, so it is parsed as
                        // a query string.
                        var responseParameters = HttpUtility.ParseQueryString(await response.Content.ReadAsStringAsync());
                        var oauthToken = responseParameters["oauth_token"];
                        // The secret is encrypted before it is placed in a cookie, and the
                        // callback decrypts it with the same service.
                        var tokenSecret = encryptionService.Encrypt(responseParameters["oauth_token_secret"]);

                        // set a cookie that will be valid for 10 minutes to store
                        // the token secret while the user go through OAuth authorization flow
                        Response.Cookies.Append(STASH_OAUTH_COOKIE, tokenSecret, new CookieOptions
                        {
                            HttpOnly = true,
                            Expires = DateTime.Now.AddMinutes(10)
                        });

                        return Redirect($"{stashUrl}/plugins/servlet/oauth/authorize?oauth_token={oauthToken}");
                    }

                    // Reached only on a non-success status; the server's response body is shown as
                    // the error.
                    results.Error = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    // A missing cookie means it expired after ten minutes or the first leg never
                    // ran in this browser. Either way the user gets the expiry message at the else
                    // below.
                    if (Request.Cookies[STASH_OAUTH_COOKIE] != null)
                    {
                        var tokenSecret = encryptionService.Decrypt(Request.Cookies[STASH_OAUTH_COOKIE]);

                        //we have token and verifier so get a permanent access token
                        var httpClient = new HttpClient();
                        var url = $"{stashUrl}/plugins/servlet/oauth/access-token";
                        // Same signing scheme as the first leg, with the returned token and
                        // verifier added to the signed set.
                        var accessTokenParameters = new SortedDictionary<string, string>
                        {
                            { "oauth_consumer_key", consumerKey },
                            { "oauth_token", oauth_token },
                            { "oauth_verifier", oauth_verifier },
                            { "oauth_nonce", oauthBase.GenerateNonce() },
                            { "oauth_signature_method", OAUTH_SIGNATURE_METHOD },
                            { "oauth_timestamp", oauthBase.GenerateTimeStamp() }
                        };

                        accessTokenParameters["oauth_signature"] = oauthBase.GenerateSignature("POST", url, accessTokenParameters, null, null, privateKey);

                        var response = await httpClient.PostAsync(url, new FormUrlEncodedContent(accessTokenParameters));
                        
                        if (response.IsSuccessStatusCode)
                        {
                            var responseParameters = HttpUtility.ParseQueryString(await response.Content.ReadAsStringAsync());
                            var oauthToken = responseParameters["oauth_token"];

                            // This throw, and a failing RequirePermission, are caught below, so
                            // their message reaches the view as results.Error.
                            if (!Request.IsAuthenticated())
                            {
                                throw new InvalidOperationException("You must be logged in to update Stash authorization.");
                            }

                            securityContext.RequirePermission(Permission.ManageApplicationAuthorizations);

                            // The access token is stored on the membership's account, which is the
                            // account the event is logged against.
                            stashService.UpdateAuthorization(securityContext.Membership.Account, oauthToken);

                            // The message embeds a user-details element carrying the user id, not
                            // a display name.
                            eventLog.Info(EventLogSource.UserPreferences, securityContext.Account.AccountId, $"<user-details id=\"{securityContext.User.UserId}\"></user-details> re-authorized Bitbucket Server");
                        }
                        else
                        {
                            results.Error = await response.Content.ReadAsStringAsync();
                        }
                    }
                    else
                    {
                        results.Error = "Stash authorization session has expired. Please try again.";
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message goes to the view; the full exception text, including the stack,
                // goes to trace output.
                results.Error = ex.Message;
                Trace.TraceError("Error during Stash OAuth flow: {0}", ex.ToString());
            }

            // Serialized to JSON so the view can hand it to client script. On success it carries
            // only the provider name.
            ViewBag.Results = JsonUtility.Serialize(results);
            return View();
        }
    }
}
