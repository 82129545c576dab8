/*
 * Obtains Office 365 access tokens through MSAL and stores them in a shared Office365Credentials
 * object. A refresh copies the stored cache into serializedTokenCache, where the before-access
 * callback loads it. It then tries a silent acquisition and falls back to interactive sign-in when
 * MSAL demands user interaction. The after-access callback copies any changed cache back into the
 * field, which is saved with the new token.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    private readonly Office365Credentials credentials;
    private byte[]? serializedTokenCache;
    private const string MsalV3Format = "MsalV3";
    private const string ClientId = "<client-id>";
    private const string RedirectUri = "<redirect-uri>";
    private const string Scope = "<scope>";
    private const string TokenCacheFormat = "<token-cache-format>";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        credentials = globalCredentials;
    }

    public async Task AuthenticateAsync()
    {
        // Only the after-access callback is registered, so this app starts from an empty cache and
        // never loads the stored bytes.
        IPublicClientApplication app = PublicClientApplicationBuilder.Create(ClientId).WithRedirectUri(RedirectUri).Build();
        app.UserTokenCache.SetAfterAccess(AfterAccessNotification);
        AuthenticationResult result = await app.AcquireTokenInteractive(new[] { Scope }).ExecuteAsync();
        credentials.SetGlobalCredentials(result, serializedTokenCache, TokenCacheFormat);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
    {
        try
        {
            serializedTokenCache = credentials.SerializedTokenCache;
            if (shouldAuthenticate)
            {
                await AuthenticateAsync().ConfigureAwait(false);
            }
            else
            {
                IPublicClientApplication app = PublicClientApplicationBuilder.Create(ClientId).WithRedirectUri(RedirectUri).Build();
                // Registered before the account lookup so the stored cache, and its accounts, are
                // loaded first; after-access comes next to capture the refreshed cache.
                app.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);
                IEnumerable<IAccount> accounts = await app.GetAccountsAsync().ConfigureAwait(false);
                app.UserTokenCache.SetAfterAccess(AfterAccessNotification);
                // When the cache holds no account, null is passed here and MSAL requires
                // interaction, handled by the catch below.
                AuthenticationResult result = await app.AcquireTokenSilent(new[] { Scope }, accounts.FirstOrDefault()).ExecuteAsync();
                credentials.SetGlobalCredentials(result, serializedTokenCache, TokenCacheFormat);
            }
        }
        catch (MsalUiRequiredException)
        {
            await AuthenticateAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Other failures are logged and rethrown, so the caller sees them.
            ApplicationLog.WriteError(ex);
            throw;
        }
    }

    /// <summary>
    /// Tries the MSAL v3 layout, then the ADAL v3 layout; if both fail, the errors are only logged
    /// and the cache stays empty.
    /// </summary>
    private void BeforeAccessNotification(TokenCacheNotificationArgs a)
    {
        if (serializedTokenCache != null)
        {
            try
            {
                a.TokenCache.DeserializeMsalV3(serializedTokenCache);
            }
            catch (Exception msalV3Error)
            {
                ApplicationLog.WriteError(msalV3Error);
                try
                {
                    a.TokenCache.DeserializeAdalV3(serializedTokenCache);
                }
                catch (Exception adalV3Error)
                {
                    ApplicationLog.WriteError(adalV3Error);
                }
            }
        }
    }

    private void AfterAccessNotification(TokenCacheNotificationArgs a)
    {
        if (a.HasStateChanged)
        {
            // Unchanged caches keep the previous bytes.
            serializedTokenCache = a.TokenCache.SerializeMsalV3();
        }
    }

}
