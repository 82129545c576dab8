/*
 * Fetches the calendar items of a time window from Exchange Web Services. GetCalendarItems builds
 * a SOAP FindItem request with a CalendarView and posts it with basic authentication to
 * ServiceUrl. It then maps every CalendarItem element of the reply onto the CalendarItemType and
 * ItemIdType classes declared below. The call blocks the calling thread on the HTTP work and
 * throws when the status is not a success.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>
    /// Reads calendar items through Exchange Web Services: a FindItem with a CalendarView over SOAP,
    /// signed in with basic authentication.
    /// </summary>
    public static class ExchangeCalendarService
    {
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

        /// <summary>
        /// Read on every access, so EWS_URL is honoured even when it is set after start-up; when
        /// the variable is absent, the Office 365 endpoint is used.
        /// </summary>
        public static string ServiceUrl =>
            Environment.GetEnvironmentVariable("EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx";

        public static CalendarItemType[] GetCalendarItems(string userName, string password, DateTime from, DateTime to)
        {
            // Both bounds are converted to UTC and written in XML date-time form, so a local 09:00
            // at UTC+2 goes out as 07:00Z.
            var request = $"""
                <?xml version="1.0" encoding="utf-8"?>
                <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/" xmlns:t="{Types}" xmlns:m="http://schemas.microsoft.com/exchange/services/2006/messages">
                  <soap:Body>
                    <m:FindItem Traversal="Shallow">
                      <m:ItemShape><t:BaseShape>AllProperties</t:BaseShape></m:ItemShape>
                      <m:CalendarView StartDate="{XmlConvert.ToString(from.ToUniversalTime(), XmlDateTimeSerializationMode.Utc)}" EndDate="{XmlConvert.ToString(to.ToUniversalTime(), XmlDateTimeSerializationMode.Utc)}" />
                      <m:ParentFolderIds><t:DistinguishedFolderId Id="calendar" /></m:ParentFolderIds>
                    </m:FindItem>
                  </soap:Body>
                </soap:Envelope>
                """;
            using var client = new HttpClient();
            // The header carries base64 of "userName:password" encoded as UTF-8.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}")));
            // Blocks until the reply arrives. The body is read before the status check so that the
            // server's error text can go into the exception.
            var response = client.PostAsync(ServiceUrl, new StringContent(request, Encoding.UTF8, "text/xml")).GetAwaiter().GetResult();
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Exchange Web Services refused the request: {(int)response.StatusCode} {response.StatusCode} {responseText}");

            // Descendants finds CalendarItem elements at any depth, and a reply with none gives an
            // empty array. A missing ItemId, Subject, Location or Categories becomes null, and a
            // missing IsAllDayEvent becomes false. A missing Start or End makes
            // XmlConvert.ToDateTime fail.
            return XDocument.Parse(responseText).Descendants(Types + "CalendarItem").Select(item => new CalendarItemType
            {
                ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                Subject = (string)item.Element(Types + "Subject"),
                Location = (string)item.Element(Types + "Location"),
                Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray(),
                Start = XmlConvert.ToDateTime((string)item.Element(Types + "Start"), XmlDateTimeSerializationMode.Utc),
                End = XmlConvert.ToDateTime((string)item.Element(Types + "End"), XmlDateTimeSerializationMode.Utc),
                IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false
            }).ToArray();
        }
    }
}

namespace Exchange365WS
{
    /// <summary>
    /// Holds the fields read from one CalendarItem; Start and End are parsed as UTC.
    /// </summary>
    public class CalendarItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string[] Categories { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }
}
