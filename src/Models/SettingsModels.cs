/*
 * Defines the configuration groups the web app reads: whether it runs on premise, its public
 * address and HTTPS requirement, reCAPTCHA keys for registration, and the Azure DevOps app
 * credentials and address.
 */
namespace Landedex.Models
{
    public class SystemSettingsModel
    {
        public bool OnPremise { get; set; }
    }

    public class GeneralSettings
    {
        /// <summary>
        /// GetRedirectUrl trims a trailing slash from this value, so the value works with or
        /// without one.
        /// </summary>
        public string ApplicationUrl { get; set; }
        public bool RequireSecureConnection { get; set; }
    }

    public class RegistrationSettings
    {
        public string RecaptchaPublicKey { get; set; }
        public string RecaptchaSecretKey { get; set; }
        public string RecaptchaVerifyUrl { get; set; }
    }

    public class VsoSettings
    {
        public string AppId { get; set; }
        public string AppSecret { get; set; }
        // The Azure DevOps address, ending in "/".
        public string Url { get; set; }
    }
}
