/*
 * Gets Microsoft identity tokens for reading the user's profile and calendars and stores them in a
 * shared Office365Credentials object. It signs in either interactively or silently from a stored
 * token cache. The _tokenCache field carries the serialized cache between steps:
 * RefreshTokenSilentlyAsync loads it from the credentials, the before-access hook feeds it to the
 * client, the after-access hook captures the updated bytes, and SetGlobalCredentials writes them
 * back. When silent acquisition needs user interaction, it falls back to interactive sign-in.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    private const string SerializedTokenCacheFormat = "MsalV3";
    private readonly Office365Credentials _credentials;
    /// <summary>
    /// Serialized cache bytes; null means no cache has been loaded or captured yet.
    /// </summary>
    private byte[] _tokenCache;

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        _credentials = globalCredentials;
    }

    public async Task AuthenticateAsync()
    {
        var pca = PublicClientApplicationBuilder
            .Create("00000000-0000-0000-0000-000000000000")
            .WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient")
            .Build();
        // Only the after-access hook is registered here, so the interactive flow starts from an
        // empty cache and its new state is captured into _tokenCache.
        pca.UserTokenCache.SetAfterAccess(TokenCacheAfterAccessNotification);

        var authenticationResult = await pca.AcquireTokenInteractive(new[] {"User.Read", "Calendars.Read"}).ExecuteAsync();
        _credentials.SetGlobalCredentials(authenticationResult, _tokenCache, SerializedTokenCacheFormat);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
    {
        try
        {
            // Loaded before the shouldAuthenticate branch, so an interactive sign-in that leaves
            // the cache unchanged still saves the previous bytes.
            _tokenCache = _credentials.SerializedTokenCache;
            
            if (shouldAuthenticate)
            {
                await AuthenticateAsync().ConfigureAwait(false);
                return;
            }
            
            var pca = PublicClientApplicationBuilder
                .Create("00000000-0000-0000-0000-000000000000")
                .WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient")
                .Build();

            // The hook must be set before GetAccountsAsync so that accounts from the stored cache
            // are visible.
            pca.UserTokenCache.SetBeforeAccess(TokenCacheBeforeAccessNotification);
            var accounts = await pca.GetAccountsAsync().ConfigureAwait(false);
            
            // Registered after reading accounts, so only the silent acquisition's cache changes
            // are captured.
            pca.UserTokenCache.SetAfterAccess(TokenCacheAfterAccessNotification);
            var authenticationResult =
                await pca.AcquireTokenSilent(new[]{"User.Read", "Calendars.Read"}, accounts.FirstOrDefault()).ExecuteAsync();
            
            _credentials.SetGlobalCredentials(authenticationResult, _tokenCache, SerializedTokenCacheFormat);
        }
        catch (MsalUiRequiredException)
        {
            await AuthenticateAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other failure is only logged; the credentials keep their old values and nothing
            // is rethrown.
            ApplicationLog.WriteError(ex);
        }
    }

    private void TokenCacheBeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        if (_tokenCache == null)
            return;

        try
        {
            // MsalV3 is tried first; if it fails, the ADAL v3 format is tried. If both fail, the
            // errors are logged and the cache stays empty.
            args.TokenCache.DeserializeMsalV3(_tokenCache);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            try
            {
                args.TokenCache.DeserializeAdalV3(_tokenCache);
            }
            catch (Exception ex2)
            {
                ApplicationLog.WriteError(ex2);
            }
        }
    }

    private void TokenCacheAfterAccessNotification(TokenCacheNotificationArgs args)
    {
        // Skipping unchanged state keeps the bytes that were already loaded.
        if (!args.HasStateChanged)
            return;

        _tokenCache = args.TokenCache.SerializeMsalV3();
    }
}
