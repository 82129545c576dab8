// Stand-in for Google.Apis.Calendar.v3, which NuGet here does not serve: the calendar service with
// only the requests and data the Google Calendar plugin calls, on the served Google.Apis client,
// so requests go out through its authenticated HTTP client to the address GOOGLE_CALENDAR_BASE_URL
// names (default the real service).
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            Colors = new ColorsResource(this);
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public override string Name => "calendar";
        /// <summary>
        /// Read from GOOGLE_CALENDAR_BASE_URL on each access, whereas the real CalendarService uses
        /// the initializer's base URI override or the fixed Google address.
        /// </summary>
        public override string BaseUri =>
            Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL") ?? "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => Array.Empty<string>();

        public ColorsResource Colors { get; }
        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }
    }

    /// <summary>
    /// A GET of one resource path of the service.
    /// </summary>
    public class CalendarGetRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        public CalendarGetRequest(IClientService service, string restPath) : base(service)
        {
            RestPath = restPath;
            InitParameters();
        }

        public override string MethodName => RestPath;
        public override string RestPath { get; }
        public override string HttpMethod => "GET";
    }

    public class ColorsResource(IClientService service)
    {
        public CalendarGetRequest<Colors> Get() => new(service, "colors");
    }

    public class CalendarListResource(IClientService service)
    {
        public CalendarGetRequest<Data.CalendarList> List() => new(service, "users/me/calendarList");
    }

    public class EventsResource(IClientService service)
    {
        public ListRequest List(string calendarId) => new(service, calendarId);

        public class ListRequest : CalendarGetRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service, "calendars/{calendarId}/events") =>
                CalendarId = calendarId;

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public DateTime? TimeMin { get; set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public DateTime? TimeMax { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            /// <summary>
            /// Registers only these four query parameters, whereas the real ListRequest also
            /// declares others such as maxResults, orderBy and q.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
                foreach (var name in new[] { "timeMin", "timeMax", "singleEvents", "pageToken" })
                    RequestParameters.Add(name, new Parameter { Name = name, IsRequired = false, ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class ColorDefinition
    {
        public string Background { get; set; }
        public string Foreground { get; set; }
    }

    public class Colors
    {
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string ColorId { get; set; }
        public string BackgroundColor { get; set; }
    }

    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class EventDateTime
    {
        /// <summary>
        /// The date of an all-day event, "yyyy-MM-dd".
        /// </summary>
        public string Date { get; set; }
        public DateTime? DateTime { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
        public string NextPageToken { get; set; }
    }
}
