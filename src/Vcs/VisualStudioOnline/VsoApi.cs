/*
 * Calls the Azure DevOps profile and accounts endpoints with a user's bearer token and maps the
 * JSON answers onto VsoUser and VsoAccount. One HttpClient carries the base address, the bearer
 * header and a JSON Accept header for every call. GetUser keeps the profile it reads in a field.
 * GetCurrentAccounts reuses that profile, or calls GetUser first, to get the member id the
 * accounts query needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Landedex.Vcs.VisualStudioOnline
{
    public class VsoUser
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string FullName { get; set; }
    }

    public class VsoAccount
    {
        public string AccountName { get; set; }
    }

    /// <summary>
    /// Azure DevOps' profile and accounts API, called with a user's access token.
    /// </summary>
    public class VsoApi
    {
        private readonly HttpClient http;
        private VsoUser user;

        public VsoApi(string baseUrl, string accountUrlFormat, string accessToken, HttpMessageHandler messageHandler)
        {
            http = new HttpClient(messageHandler ?? new HttpClientHandler()) { BaseAddress = new Uri(baseUrl) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task<VsoUser> GetUser()
        {
            var profile = await GetJson("_apis/profile/profiles/me?api-version=1.0");
            // Value<string> gives null for a property the profile lacks, so any of these fields
            // can be null.
            user = new VsoUser
            {
                Id = profile.Value<string>("id"),
                Username = profile.Value<string>("publicAlias"),
                Email = profile.Value<string>("emailAddress"),
                FullName = profile.Value<string>("displayName")
            };
            return user;
        }

        public async Task<List<VsoAccount>> GetCurrentAccounts()
        {
            var memberId = (user ?? await GetUser()).Id;
            var accounts = await GetJson($"_apis/accounts?memberId={Uri.EscapeDataString(memberId ?? "")}&api-version=1.0");
            return accounts["value"].Select(a => new VsoAccount { AccountName = a.Value<string>("accountName") }).ToList();
        }

        private async Task<JObject> GetJson(string path)
        {
            var response = await http.GetAsync(path);
            // Any status outside 2xx, such as 401 for a rejected token, throws
            // HttpRequestException before the body is parsed.
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }
    }
}
