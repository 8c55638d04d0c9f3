/*
 * Gathers request and controller helpers for the web layer: cookie sign-in, client IP lookup,
 * building OAuth redirect addresses, reading raw bodies, streaming a multipart file upload to
 * disk, and rendering asset tags from a front-end manifest. UploadLargeFile relies on
 * MultipartRequestHelper to find the boundary and to recognise a file section. GetRequestIP simply
 * forwards to GetUserIP. The only shared state is the fixed list of OAuth callback parameter
 * names.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Landedex.Web
{
    public static class HttpExtensions
    {
        // Parameters that an OAuth provider adds when it sends the user back.
        private static readonly string[] OAuthCallbackParameters = { "code", "state", "error", "oauth_token", "oauth_verifier" };

        /// <summary>
        /// Signs the caller in with the cookie scheme. The token has the form "userId;method".
        /// </summary>
        public static Task SetCookieAuthentication(this Controller controller, string token, bool isPersistent = false)
        {
            // The whole token goes into the single Name claim, so whoever reads User.Identity.Name
            // later gets the full "userId;method" string back.
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, token) }, CookieAuthenticationDefaults.AuthenticationScheme);
            // IsPersistent decides whether the cookie outlives the browser session; the default of
            // false gives a session cookie.
            return controller.HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity),
                new AuthenticationProperties { IsPersistent = isPersistent });
        }

        public static bool IsAuthenticated(this HttpRequest request)
        {
            // Null-conditional access combined with == true returns false when there is no user or
            // no identity, instead of throwing.
            return request.HttpContext.User?.Identity?.IsAuthenticated == true;
        }

        public static string GetUserIP(this HttpRequest request)
        {
            var forwarded = request.Headers["X-Forwarded-For"].ToString();
            return !string.IsNullOrEmpty(forwarded) ? forwarded.Split(',')[0].Trim() : request.HttpContext.Connection.RemoteIpAddress?.ToString();
        }

        public static string GetRequestIP(this Controller controller)
        {
            return controller.Request.GetUserIP();
        }

        public static string GetAbsoluteUri(this HttpRequest request)
        {
            // The result is the full URL, including scheme, host, path and query, in encoded form.
            return request.GetEncodedUrl();
        }

        /// <summary>
        /// The address a provider sends the user back to: this request's path and query under the
        /// application URL, without the parameters the provider adds, so the first step and the
        /// callback give the same value.
        /// </summary>
        public static string GetRedirectUrl(this HttpRequest request, string applicationUrl)
        {
            // An empty query string gives an empty collection. For "?state=x&tab=2", only tab=2 is
            // left after the loop.
            var query = HttpUtility.ParseQueryString(request.QueryString.Value ?? "");
            foreach (var name in OAuthCallbackParameters)
            {
                query.Remove(name);
            }

            var url = applicationUrl.TrimEnd('/') + request.PathBase + request.Path;
            // The collection's ToString re-encodes the remaining parameters. When none are left,
            // no "?" is added.
            return query.Count > 0 ? url + "?" + query : url;
        }

        public static async Task<string> GetRawBodyStringAsync(this HttpRequest request)
        {
            // Disposing the reader also disposes the request body stream, so the body cannot be
            // read again after this call.
            using (var reader = new StreamReader(request.Body))
            {
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// Streams the first file section of a multipart request into the target file.
        /// </summary>
        public static async Task UploadLargeFile(this Controller controller, string targetFilePath)
        {
            var request = controller.Request;
            // GetBoundary throws when the Content-Type carries no usable boundary.
            var boundary = MultipartRequestHelper.GetBoundary(MediaTypeHeaderValue.Parse(request.ContentType));
            var reader = new MultipartReader(boundary, request.Body);

            // Sections are read in order, and sections that are not files, such as plain form
            // fields, are skipped.
            for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
            {
                if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition) &&
                    MultipartRequestHelper.HasFileContentDisposition(disposition))
                {
                    // File.Create overwrites any existing file at the path, and only the first
                    // file section is written before the method returns.
                    using (var target = File.Create(targetFilePath))
                    {
                        await section.Body.CopyToAsync(target);
                    }
                    return;
                }
            }

            // This line is reached only when the body ends without any file section.
            throw new ArgumentException("The multipart request holds no file.");
        }
    }

    public static class MultipartRequestHelper
    {
        public static bool IsMultipartContentType(string contentType)
        {
            // Matches "multipart/" anywhere in the value, ignoring case, and returns false for
            // null or empty input.
            return !string.IsNullOrEmpty(contentType) && contentType.IndexOf("multipart/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string GetBoundary(MediaTypeHeaderValue contentType)
        {
            // RemoveQuotes strips surrounding quotes, so boundary="abc" yields abc.
            var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
            if (string.IsNullOrWhiteSpace(boundary))
                throw new ArgumentException("Missing content-type boundary.");

            return boundary;
        }

        public static bool HasFileContentDisposition(ContentDispositionHeaderValue contentDisposition)
        {
            // Either a plain filename or a filename* parameter is enough; if one of them is
            // non-empty, the section counts as a file.
            return contentDisposition.DispositionType.Equals("form-data") &&
                (!string.IsNullOrEmpty(contentDisposition.FileName.Value) || !string.IsNullOrEmpty(contentDisposition.FileNameStar.Value));
        }
    }

    public static class ResourcesPackagingUtility
    {
        /// <summary>
        /// Script and style tags for the files that a front-end build's manifest names.
        /// </summary>
        public static string GetHtmlTags(string manifestPath)
        {
            // The manifest must be a flat JSON object mapping strings to strings, and only its
            // values are used.
            var manifest = JsonUtility.Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(manifestPath));
            // Stylesheets come before scripts in the output, each group in the dictionary's
            // enumeration order. Files with any other ending are left out. Each name is
            // attribute-encoded before it goes into href or src.
            var styles = manifest.Values.Where(f => f.EndsWith(".css")).Select(f => $"<link rel=\"stylesheet\" href=\"{HttpUtility.HtmlAttributeEncode(f)}\" />");
            var scripts = manifest.Values.Where(f => f.EndsWith(".js")).Select(f => $"<script src=\"{HttpUtility.HtmlAttributeEncode(f)}\"></script>");
            return string.Join("\n", styles.Concat(scripts));
        }
    }
}
