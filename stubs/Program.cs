// A stand-in for the outside servers LandeDex calls, written from LandeDex's own calls: the
// GitHub API (GET /user/teams), Bitbucket Server's OAuth 1.0a endpoints (RSA-SHA1), Azure
// DevOps OAuth with its profile and accounts API, and reCAPTCHA's siteverify. It listens where
// --urls says and serves the users, tokens, teams, Bitbucket consumers, Azure DevOps app secret
// and users and the reCAPTCHA secret of the JSON file that --data names. The sign-in steps are
// plain: they redirect back at once.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Landedex.Stubs;

public record Team(long Id, string Name, string Organization);
public record GitHubUser(string Token, List<Team> Teams);
public record Consumer(string Key, string PublicKey);
public record AzureUser(string Id, string Alias, string Email, string Name, List<string> Accounts);
public record StubData(List<GitHubUser> GitHubUsers, List<Consumer> BitbucketConsumers, string AzureAppSecret, List<AzureUser> AzureUsers, string RecaptchaSecret);
public record RequestToken(string ConsumerKey, string Callback, string Verifier);

public static class StubServer
{
    public static void Main(string[] args)
    {
        Start(args).WaitForShutdown();
    }

    /// <summary>
    /// Starts on --urls with the --data file; with port 0 a free port is taken, which Urls tells.
    /// </summary>
    public static WebApplication Start(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var options = new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
        var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(builder.Configuration["data"]), options);
        var requestTokens = new ConcurrentDictionary<string, RequestToken>();
        var codes = new ConcurrentDictionary<string, (AzureUser User, string RedirectUri)>();
        var bearers = new ConcurrentDictionary<string, AzureUser>();
        var app = builder.Build();

        // Accepts only the "token " form of the Authorization header and returns only id, name and
        // organization login on a single page. GitHub also accepts "Bearer", gives many more
        // fields and pages the list.
        app.MapGet("/user/teams", (HttpRequest request) =>
            data.GitHubUsers.FirstOrDefault(u => request.Headers.Authorization == "token " + u.Token) is GitHubUser user
                ? Results.Json(user.Teams.Select(t => new { id = t.Id, name = t.Name, organization = new { login = t.Organization } }))
                : Results.Json(new { message = "Bad credentials" }, statusCode: 401));

        app.MapPost("/plugins/servlet/oauth/request-token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var problem = VerifySignature(request, form, data);
            if (problem != null)
                return Results.Text(problem, statusCode: 401);

            var token = NewToken();
            requestTokens[token] = new RequestToken(form["oauth_consumer_key"], form["oauth_callback"], null);
            return Results.Text($"oauth_token={token}&oauth_token_secret={NewToken()}&oauth_callback_confirmed=true");
        });

        app.MapGet("/plugins/servlet/oauth/authorize", (HttpRequest request) =>
        {
            var token = request.Query["oauth_token"].ToString();
            if (!requestTokens.TryGetValue(token, out var requestToken))
                return Results.Text("oauth_problem=token_rejected", statusCode: 401);

            var verifier = NewToken();
            requestTokens[token] = requestToken with { Verifier = verifier };
            return Results.Redirect(AddQuery(requestToken.Callback, $"oauth_token={token}&oauth_verifier={verifier}"));
        });

        app.MapPost("/plugins/servlet/oauth/access-token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var token = form["oauth_token"].ToString();
            var problem = VerifySignature(request, form, data)
                ?? (requestTokens.TryGetValue(token, out var requestToken) && requestToken.Verifier != null &&
                    requestToken.ConsumerKey == form["oauth_consumer_key"] && requestToken.Verifier == form["oauth_verifier"] ? null : "oauth_problem=token_rejected");
            if (problem != null)
                return Results.Text(problem, statusCode: 401);

            requestTokens.TryRemove(token, out _);
            return Results.Text($"oauth_token={NewToken()}&oauth_token_secret={NewToken()}");
        });

        app.MapGet("/oauth2/authorize", (HttpRequest request) =>
        {
            var redirectUri = request.Query["redirect_uri"].ToString();
            if (redirectUri == "")
                return Results.BadRequest("redirect_uri is required");

            // The plain sign-in step: the user whose alias "login" names signs in, else the first.
            var user = data.AzureUsers.FirstOrDefault(u => u.Alias == request.Query["login"]) ?? data.AzureUsers[0];
            var code = NewToken();
            codes[code] = (user, redirectUri);
            return Results.Redirect(AddQuery(redirectUri, $"code={code}&state={Uri.EscapeDataString(request.Query["state"].ToString())}"));
        });

        app.MapPost("/oauth2/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // A code serves one exchange, right or wrong.
            codes.TryRemove(form["assertion"].ToString(), out var grant);
            var error = form["client_assertion"] != data.AzureAppSecret ? "invalid_client"
                : grant.User == null ? "invalid_grant"
                : grant.RedirectUri != form["redirect_uri"] ? "invalid_redirect_uri" : null;
            if (error != null)
                return Results.Json(new Dictionary<string, string> { ["Error"] = error }, statusCode: 400);

            var accessToken = NewToken();
            bearers[accessToken] = grant.User;
            // Tokens here never expire, and no endpoint takes the refresh token. Azure DevOps
            // access tokens expire and can be renewed with the refresh token.
            return Results.Json(new { access_token = accessToken, token_type = "jwt-bearer", expires_in = 3599, refresh_token = NewToken() });
        });

        AzureUser Bearer(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") ? bearers.GetValueOrDefault(header[7..]) : null;
        }

        app.MapGet("/_apis/profile/profiles/me", (HttpRequest request) => Bearer(request) is AzureUser user
            ? Results.Json(new { id = user.Id, publicAlias = user.Alias, emailAddress = user.Email, displayName = user.Name })
            : Results.Unauthorized());

        app.MapGet("/_apis/accounts", (HttpRequest request) => Bearer(request) is AzureUser user && request.Query["memberId"] == user.Id
            ? Results.Json(new { count = user.Accounts.Count, value = user.Accounts.Select(a => new { accountName = a }) })
            : Results.Unauthorized());

        app.MapPost("/recaptcha/api/siteverify", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // Any non-empty response passes with the right secret, and the answer carries only
            // success. reCAPTCHA checks that the response token was issued for the site and also
            // reports fields such as error-codes.
            return Results.Json(new { success = !string.IsNullOrEmpty(data.RecaptchaSecret) && form["secret"] == data.RecaptchaSecret && form["response"] != "" });
        });

        app.Start();
        return app;
    }

    /// <summary>
    /// Checks the RSA-SHA1 signature over the OAuth signature base string (RFC 5849, 3.4.1),
    /// rebuilt from the request URL and its query and form fields, with the consumer's public
    /// key. Returns the refusal, or null.
    /// </summary>
    private static string VerifySignature(HttpRequest request, IFormCollection form, StubData data)
    {
        var consumer = data.BitbucketConsumers.FirstOrDefault(c => c.Key == form["oauth_consumer_key"]);
        if (consumer == null)
            return "oauth_problem=consumer_key_unknown";
        if (form["oauth_signature_method"] != "RSA-SHA1")
            return "oauth_problem=signature_method_rejected";

        var parameters = form.Concat(request.Query)
            .Where(p => p.Key != "oauth_signature")
            .Select(p => (Name: Encode(p.Key), Value: Encode(p.Value.ToString())))
            .OrderBy(p => p.Name, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
            .Select(p => p.Name + "=" + p.Value);
        var url = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}";
        var signatureBase = $"POST&{Encode(url)}&{Encode(string.Join("&", parameters))}";

        using var rsa = RSA.Create();
        rsa.FromXmlString(consumer.PublicKey);
        var signature = new byte[rsa.KeySize / 8];
        return Convert.TryFromBase64String(form["oauth_signature"].ToString(), signature, out var length) &&
            rsa.VerifyData(Encoding.ASCII.GetBytes(signatureBase), signature.AsSpan(0, length), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)
            ? null : "oauth_problem=signature_invalid";
    }

    private static string Encode(string value)
    {
        return Uri.EscapeDataString(value);
    }

    private static string AddQuery(string url, string query)
    {
        return url + (url.Contains('?') ? "&" : "?") + query;
    }

    private static string NewToken()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    }
}
