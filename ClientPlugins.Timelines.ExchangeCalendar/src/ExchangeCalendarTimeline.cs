/*
 * Exposes typed accessors over the timeline's Properties dictionary. Each getter returns the
 * type's default when the key is absent, and each setter writes under a fixed key.
 * ExchangeCalendarId and AccessToken are the values the importer checks to choose its calendar
 * source.
 */
using System;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    public int Color
    {
        get => base.GetPropertyValueOrDefault<int>(nameof(Color));
        set => this.Properties["Color"] = value;
    }

    public string AccessToken
    {
        get => this.GetPropertyValueOrDefault<string>(nameof (AccessToken));
        set => this.Properties["AccessToken"] = value;
    }

    public int[] SerializedTokenCache
    {
        get => this.GetPropertyValueOrDefault<int[]>(nameof (SerializedTokenCache));
        set => this.Properties["SerializedTokenCache"] = value;
    }

    public string ValidUntilUtc
    {
        get => this.GetPropertyValueOrDefault<string>(nameof (ValidUntilUtc));
        set => this.Properties["ValidUntilUtc"] = value;
    }

    public string SerializedTokenCacheFormat
    {
        // The stored key is TokenCacheJsonFormat, which differs from the property's name.
        get => this.GetPropertyValueOrDefault<string>("TokenCacheJsonFormat");
        set => this.Properties["TokenCacheJsonFormat"] = value;
    }

    public string ExchangeCalendarId
    {
        get => this.GetPropertyValueOrDefault<string>("ExchangeCalendarId");
        set => this.Properties["ExchangeCalendarId"] = value;
    }

    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
