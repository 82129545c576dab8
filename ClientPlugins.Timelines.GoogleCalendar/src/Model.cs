/*
 * Data classes that carry calendars and their events to the importer;
 * CalendarEvent.FromGoogleEvent maps one Google Calendar API event into this shape.
 */
using System;
using System.Globalization;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public bool IsAllDay { get; set; }

        /// <summary>
        /// An event counts as all-day when its start has no date-time. Each end is then parsed from
        /// its date-only string in yyyy-MM-dd form with the invariant culture, which gives midnight
        /// of that day. IsAllDay checks only the start, and the end is read from its own fields
        /// separately.
        /// </summary>
        public static CalendarEvent FromGoogleEvent(Event googleEvent)
        {
            return new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                Location = googleEvent.Location,
                IsAllDay = googleEvent.Start.DateTime == null,
                StartTime = googleEvent.Start.DateTime == null ? DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : googleEvent.Start.DateTime.Value,
                EndTime = googleEvent.End.DateTime == null ? DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : googleEvent.End.DateTime.Value,
            };
        }
    }
}
