/*
 * Lists the four purposes for which an OAuth flow can run.
 */
namespace Landedex.Contracts
{
    public enum OAuthMode
    {
        Login,
        Signup,
        Link,
        Authorize
    }
}
