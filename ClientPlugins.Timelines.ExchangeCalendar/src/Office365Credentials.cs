/*
 * Holds the access token, its expiry, the account name and the serialized token cache for Office
 * 365 access. Values come either from an MSAL result through SetGlobalCredentials or from saved
 * timeline options. Office365Authentication reads the stored cache back before each refresh.
 */
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials
{
    internal DateTimeOffset ValidUntilUtc { get; private set; }

    internal string AccessToken { get; private set; } = null!;

    internal string Email { get; private set; }

    internal byte[] SerializedTokenCache { get; private set; } = null!;

    internal string SerializedTokenCacheFormat { get; private set; } = null!;

    public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
    {
        ValidUntilUtc = validUntilUtc;
        AccessToken = accessToken;
        Email = email;
        SerializedTokenCache = serializedTokenCache;
    }

    public Office365Credentials()
    {
    }

    public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache,
        string serializedTokenCacheFormat)
    {
        // Converted to UTC so the stored expiry matches the property's UTC meaning.
        ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
        AccessToken = authResult.AccessToken;
        SerializedTokenCache = serializedTokenCache;
        Email = authResult.Account.Username;
        SerializedTokenCacheFormat = serializedTokenCacheFormat;
    }

    public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
    {
        try
        {
            ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
        }
        catch (FormatException)
        {
            // An unparseable value becomes the earliest possible time, so the token counts as
            // already expired.
            ValidUntilUtc = DateTimeOffset.MinValue;
        }

        AccessToken = timeline.AccessToken;
        // Each element is cast to a byte to rebuild the cache array.
        SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
    }
}
