/*
 * Stores a Google Calendar timeline's group color and calendars to show in the base Timeline's
 * Properties dictionary under fixed string keys. Getters read through GetPropertyValueOrDefault
 * and setters write the dictionary entry directly.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>("GroupColorPropertyValue");
            set => this.Properties["GroupColorPropertyValue"] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>("CalendarsToShowPropertyValue");
	        set => this.Properties["CalendarsToShowPropertyValue"] = value;
        }

        /// <summary>
        /// Passes every constructor argument unchanged to the base Timeline.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
