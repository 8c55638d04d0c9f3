/*
 * Serves the page shell. It fills ViewBag with the deployment mode, asset tags read from the built
 * manifest, the assembly file version, a registration public key and a default avatar URL, then
 * renders the view. If the general settings require a secure connection and the request came over
 * plain HTTP, it instead redirects to the same URL on https.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;
using Landedex.Security;
using Landedex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace Landedex.Web.Controllers
{
    [Authorize("Cookie or Token")]
    public class HomeController : Controller
    {
        private ISystemSettingsService systemSettings;
        private IWebHostEnvironment hostingEnvironment;

        public HomeController(ISystemSettingsService systemSettings, IWebHostEnvironment hostingEnvironment)
        {
            this.systemSettings = systemSettings;
            this.hostingEnvironment = hostingEnvironment;
        }

        [MyAllowAnonymous]
        public ActionResult Index()
        {
            ViewBag.OnPremise = systemSettings.GetSystemSettingsModel().OnPremise;
            // Asset tags come from dist/manifest.json under the web root, so the view links
            // whatever file names the front-end build last wrote there.
            ViewBag.HtmlTags = ResourcesPackagingUtility.GetHtmlTags(Path.Combine(hostingEnvironment.WebRootPath, "dist", "manifest.json"));
            // Uses the assembly's file version attribute, which is separate from the assembly
            // version.
            ViewBag.Version = ((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(typeof(HomeController).Assembly, typeof(AssemblyFileVersionAttribute))).Version;

            ViewBag.RecaptchaPublicKey = systemSettings.GetRegistrationSettings().RecaptchaPublicKey;
            // URL-encoded so the view can place it directly as a query-string value.
            ViewBag.DefaultGravatar = HttpUtility.UrlEncode("https://ci.example/assets/images/user.png");

            ViewBag.StripePublishableKey = null;

            // Redirect to HTTPS when "Require secure connection" setting is enabled
            var generalSettings = systemSettings.GetGeneralSettings();

            if (!Request.IsHttps && generalSettings.RequireSecureConnection)
            {
                var uri = new UriBuilder(Request.GetAbsoluteUri());
                uri.Scheme = "https";
                // The port is set explicitly because UriBuilder keeps the old one: a request to
                // http on port 80 would otherwise become an https URL with ":80" in it.
                uri.Port = 443;
                return Redirect(uri.ToString());
            }

            return View();
        }
    }
}
