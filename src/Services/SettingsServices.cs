/*
 * Reads values from the "Landedex" configuration section on demand. ApplicationSettings hands back
 * three raw strings, and SystemSettingsService builds a new settings object from several keys on
 * each call. Neither class keeps values, so each getter reads the configuration when it is called.
 * A missing string key gives null, and a missing boolean key gives false through GetValue<bool>.
 */
using System;
using Landedex.Models;
using Microsoft.Extensions.Configuration;

namespace Landedex.Services
{
    /// <summary>
    /// The "Landedex" section of the configuration (appsettings.json, environment variables such
    /// as Landedex__StoragePath, and the command line).
    /// </summary>
    public class ApplicationSettings : IApplicationSettings
    {
        private readonly IConfigurationSection section;

        public ApplicationSettings(IConfiguration configuration)
        {
            // GetSection never gives null, so with no "Landedex" section the properties below all
            // return null.
            section = configuration.GetSection("Landedex");
        }

        public string StoragePath
        {
            get { return section["StoragePath"]; }
        }

        public string SystemEncryptionKey
        {
            get { return section["SystemEncryptionKey"]; }
        }

        public string GitHubApiUrl
        {
            get { return section["GitHubApiUrl"]; }
        }
    }

    public class SystemSettingsService : ISystemSettingsService
    {
        private readonly IConfigurationSection section;

        public SystemSettingsService(IConfiguration configuration)
        {
            section = configuration.GetSection("Landedex");
        }

        public SystemSettingsModel GetSystemSettingsModel()
        {
            // GetValue<bool> gives false when OnPremise is not set, so an unset value means not on
            // premise.
            return new SystemSettingsModel { OnPremise = section.GetValue<bool>("OnPremise") };
        }

        public GeneralSettings GetGeneralSettings()
        {
            return new GeneralSettings
            {
                ApplicationUrl = section["ApplicationUrl"],
                RequireSecureConnection = section.GetValue<bool>("RequireSecureConnection")
            };
        }

        public RegistrationSettings GetRegistrationSettings()
        {
            return new RegistrationSettings
            {
                RecaptchaPublicKey = section["RecaptchaPublicKey"],
                RecaptchaSecretKey = section["RecaptchaSecretKey"],
                RecaptchaVerifyUrl = section["RecaptchaVerifyUrl"]
            };
        }

        public VsoSettings RequireVsoSettings()
        {
            var settings = new VsoSettings
            {
                AppId = section["VsoAppId"],
                AppSecret = section["VsoAppSecret"],
                Url = (section["VsoUrl"] ?? "https://app.vssps.visualstudio.com/").TrimEnd('/') + "/"
            };
            // Only the id and secret are checked, since the URL always has a value.
            // ExceptionStatusFilter turns this exception into a 400 answer carrying the message.
            if (string.IsNullOrEmpty(settings.AppId) || string.IsNullOrEmpty(settings.AppSecret))
                throw new BusinessLogicException("Azure DevOps application settings (VsoAppId, VsoAppSecret) are not configured.");

            return settings;
        }
    }
}
