/*
 * Timeline subtype that keeps its calendar list and category flag in the base Properties
 * dictionary, read through GetPropertyValueOrDefault and written back by key.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public partial class OutlookCalendarTimeline : Timeline
	{
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                var result = this.GetPropertyValueOrDefault<List<OutlookCalendar>>(PropertyName_OutlookCalendars);
                if (result == null)
                {
                    // When nothing is stored, the new empty list is also written into Properties,
                    // so later edits to the returned list are kept with the timeline.
                    result = OutlookCalendars = new List<OutlookCalendar>();
                }
                return result;
            }
            set
            {
                this.Properties[PropertyName_OutlookCalendars] = value;
            }
        }
        public bool UseCategories
        {
            get
            {
                bool? result = this.GetPropertyValueOrDefault<bool?>(PropertyName_UseCategories);
                if (result == null)
                {
                    // A missing value is stored as false, so the getter returns a definite bool
                    // and the key is present afterwards.
                    result = UseCategories = false;
                }
                return (bool)result;
            }
            set
            {
                this.Properties[PropertyName_UseCategories] = value;
            }
        }
        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
