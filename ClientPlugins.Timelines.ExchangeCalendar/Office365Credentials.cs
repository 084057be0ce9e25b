/*
 * Holds an access token, its expiry, the account name and a serialized token cache. These values
 * are filled either from a fresh authentication result or from values stored on a timeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials
{
    /// <summary>
    /// The cache format is not set here and stays null.
    /// </summary>
    public Office365Credentials(
        DateTimeOffset validUntilUtc,
        string accessToken,
        string email,
        byte[] serializedTokenCache)
    {
        ValidUntilUtc = validUntilUtc;
        AccessToken = accessToken;
        Email = email;
        SerializedTokenCache = serializedTokenCache;
    }

    /// <summary>
    /// All values stay default until one of the Set methods is called.
    /// </summary>
    public Office365Credentials() { }
    
    internal DateTimeOffset ValidUntilUtc { get; private set; }
    internal string AccessToken { get; private set; }
    internal string Email { get; private set; }
    internal byte[] SerializedTokenCache { get; private set; }
    internal string SerializedTokenCacheFormat { get; private set; }

    public void SetGlobalCredentials(
        AuthenticationResult authResult, 
        byte[] serializedTokenCache, 
        string serializedTokenCacheFormat)
    {
        // The expiry is normalized to UTC to match the property name.
        ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
        Email = authResult.Account.Username;
        
        SerializedTokenCacheFormat = serializedTokenCacheFormat;
        
        SerializedTokenCache = serializedTokenCache;
        AccessToken = authResult.AccessToken;
    }

    public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
    {
        try
        {
            // An unparseable string yields DateTimeOffset.MinValue, the earliest possible expiry,
            // instead of throwing.
            ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);    
        }
        catch (FormatException)
        {
            ValidUntilUtc = DateTimeOffset.MinValue;
        }
        
        // Email is not restored on this path and keeps any earlier value.
        AccessToken = timeline.AccessToken;
        // Each stored element is cast to a byte to rebuild the cache array.
        SerializedTokenCache = timeline.SerializedTokenCache.Select(x => (byte)x).ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;  
    }
}
