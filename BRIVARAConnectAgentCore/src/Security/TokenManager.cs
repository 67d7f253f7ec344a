namespace BRIVARA.ConnectAgent.Core.Security;

/// <summary>
/// Holds the bearer access token of the signed-in cloud session.
/// </summary>
public class TokenManager
{
    public string AccessToken { get; set; } = string.Empty;

    public bool HasValidToken => !string.IsNullOrWhiteSpace(AccessToken);

    public void ClearToken()
    {
        AccessToken = string.Empty;
    }
}
