// Stand-in calendar server on 127.0.0.1 for the three calendar services the plugins call: the
// Office 365 Graph calendar view, Exchange Web Services FindItem with a CalendarView, and the Google
// Calendar colours, calendar list and events. Events come from a JSON data file; only events that
// overlap the requested window are answered, and a wrong token or password gets 401.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CalendarServer;

public sealed class CalendarServer : IDisposable
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

    private readonly JsonNode _data;
    private readonly HttpListener _listener = new();

    public CalendarServer(string dataFile, int port)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// The settings that point the plugins at this server.
    /// </summary>
    public Dictionary<string, string> Settings => new()
    {
        ["GRAPH_BASE_URL"] = BaseUrl + "graph/v1.0/",
        ["EWS_URL"] = BaseUrl + "ews/Exchange.asmx",
        ["GOOGLE_CALENDAR_BASE_URL"] = BaseUrl + "calendar/v3/"
    };

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            try
            {
                var (status, contentType, body) = Answer(context.Request);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 400;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(e.Message));
            }
            context.Response.Close();
        }
    }

    private (int, string, string) Answer(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        var query = request.QueryString;
        var authorization = request.Headers["Authorization"] ?? "";
        if (path == "/graph/v1.0/me/calendarview")
        {
            if (!HasToken(_data["graph"]!, authorization)) return Unauthorized();
            // Microsoft Graph pages calendarview results through @odata.nextLink, but this stub
            // returns every overlapping event in one reply and never adds a link.
            var value = new JsonArray(ExchangeEvents(ParseTime(query["startDateTime"]), ParseTime(query["endDateTime"]))
                .Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = (string)e["id"],
                    ["subject"] = (string)e["subject"],
                    ["isAllDay"] = (bool?)e["isAllDay"] ?? false,
                    ["start"] = new JsonObject { ["dateTime"] = FormatGraph(ParseTime((string)e["start"])), ["timeZone"] = "UTC" },
                    ["end"] = new JsonObject { ["dateTime"] = FormatGraph(ParseTime((string)e["end"])), ["timeZone"] = "UTC" },
                    ["location"] = new JsonObject { ["displayName"] = (string)e["location"] ?? "" },
                    ["categories"] = e["categories"]?.DeepClone() ?? new JsonArray()
                }).ToArray());
            return (200, "application/json", new JsonObject { ["value"] = value }.ToJsonString());
        }

        if (path == "/ews/Exchange.asmx")
        {
            if (!HasPassword(authorization)) return Unauthorized();
            // Only the CalendarView dates are read here. The folder, traversal and item shape are
            // ignored, unlike in Exchange, so every exchangeEvents entry in the window is returned
            // for any folder.
            var view = XDocument.Load(request.InputStream).Descendants(Messages + "CalendarView").Single();
            var items = ExchangeEvents(ParseTime((string)view.Attribute("StartDate")), ParseTime((string)view.Attribute("EndDate")))
                .Select(e => new XElement(Types + "CalendarItem",
                    new XElement(Types + "ItemId", new XAttribute("Id", (string)e["id"]!)),
                    new XElement(Types + "Subject", (string)e["subject"]),
                    new XElement(Types + "Start", FormatUtc(ParseTime((string)e["start"]))),
                    new XElement(Types + "End", FormatUtc(ParseTime((string)e["end"]))),
                    new XElement(Types + "IsAllDayEvent", ((bool?)e["isAllDay"] ?? false) ? "true" : "false"),
                    new XElement(Types + "Location", (string)e["location"] ?? ""),
                    new XElement(Types + "Categories", e["categories"]?.AsArray().Select(c => new XElement(Types + "String", (string)c)))));
            var response = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Messages + "FindItemResponse", new XElement(Messages + "ResponseMessages",
                    new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                        new XElement(Messages + "ResponseCode", "NoError"),
                        new XElement(Messages + "RootFolder", new XElement(Types + "Items", items)))))));
            return (200, "text/xml", response.ToString());
        }

        if (path.StartsWith("/calendar/v3/"))
        {
            var google = _data["google"]!;
            if (!HasToken(google, authorization)) return Unauthorized();
            var calendars = google["calendars"]!.AsArray();
            var resource = path["/calendar/v3/".Length..];
            if (resource == "colors")
                return Json(new JsonObject { ["kind"] = "calendar#colors", ["calendar"] = google["colors"]!.DeepClone() });
            if (resource == "users/me/calendarList")
                return Json(new JsonObject
                {
                    ["items"] = new JsonArray(calendars.Select(c => (JsonNode)new JsonObject
                    {
                        ["id"] = (string)c!["id"], ["summary"] = (string)c["summary"], ["description"] = (string)c["description"],
                        ["colorId"] = (string)c["colorId"], ["backgroundColor"] = (string)c["backgroundColor"]
                    }).ToArray())
                });
            var parts = resource.Split('/');
            // Google pages long event lists with nextPageToken and expands recurring events when
            // singleEvents is set. This stub ignores pageToken and singleEvents and returns every
            // overlapping event in one page.
            if (parts.Length == 3 && parts[0] == "calendars" && parts[2] == "events")
            {
                // An unknown calendar id makes Single throw, so the stub answers 400 with the
                // exception text, where Google answers 404.
                var calendar = calendars.Single(c => (string)c!["id"] == Uri.UnescapeDataString(parts[1]))!;
                var from = ParseTime(query["timeMin"]);
                var to = ParseTime(query["timeMax"]);
                return Json(new JsonObject
                {
                    ["items"] = new JsonArray(calendar["events"]!.AsArray()
                        .Where(e => Overlaps(e!, from, to)).Select(e => e!.DeepClone()).ToArray())
                });
            }
        }

        return (404, "text/plain", "not found");
    }

    private IEnumerable<JsonNode> ExchangeEvents(DateTime from, DateTime to) =>
        _data["exchangeEvents"]!.AsArray().Where(e => Overlaps(e!, from, to))!;

    private static bool Overlaps(JsonNode calendarEvent, DateTime from, DateTime to) =>
        EventTime(calendarEvent["start"]!) < to && EventTime(calendarEvent["end"]!) > from;

    /// <summary>
    /// An event time is a text, or Google's {"dateTime": ...} or {"date": ...}.
    /// </summary>
    private static DateTime EventTime(JsonNode time) =>
        ParseTime(time is JsonValue ? (string)time : (string)time["dateTime"] ?? (string)time["date"]);

    private static DateTime ParseTime(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static string FormatGraph(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    private static string FormatUtc(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private static bool HasToken(JsonNode service, string authorization) =>
        service["tokens"]!.AsArray().Any(t => authorization == "Bearer " + (string)t);

    private bool HasPassword(string authorization)
    {
        if (!authorization.StartsWith("Basic ")) return false;
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization["Basic ".Length..])).Split(':', 2);
        return pair.Length == 2 && (string)_data["ews"]!["users"]![pair[0]] == pair[1];
    }

    private static (int, string, string) Unauthorized() => (401, "text/plain", "401 Unauthorized");

    private static (int, string, string) Json(JsonNode node) => (200, "application/json", node.ToJsonString());

    public void Dispose() => _listener.Close();
}
