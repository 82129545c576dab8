/*
 * Reads a user's Google Calendar data with read-only access: the calendar list, each chosen
 * calendar's events in a time range, and the calendar color palette. Every call that reaches the
 * service first gets an OAuth user credential for the timeline key through
 * GoogleWebAuthorizationBroker, with tokens kept in the FileDataStore built in the constructor,
 * and then builds a CalendarService from that credential. The color map is fetched once and cached
 * in CalendarColors. The event loader fills that cache before its first use, then looks up each
 * calendar's ColorId in it. Events from all result pages are merged before being converted into
 * CalendarGroup objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// The true flag makes keyPath the full folder path for stored tokens, rather than a folder
        /// under the user's application data.
        /// </summary>
        private readonly FileDataStore _dataStore;
        private readonly string _secret;
        private readonly string _clientId;
        /// <summary>
        /// A null value means the palette has not been fetched yet; GetColors and GetCalendarEvents
        /// test for null before fetching.
        /// </summary>
        private IDictionary<string, ColorDefinition> _colors;

        public IDictionary<string, ColorDefinition> CalendarColors
        {
            get
            {
                return _colors;
            }
            set
            {
                _colors = value;
            }
        }

        public GoogleCalendarService(string keyPath)
        {
            this._secret = KeyProvider.ClientSecret;
            this._clientId = KeyProvider.ClientId;
            _dataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// Does nothing when a palette is already cached, so only the first call makes the network
        /// request.
        /// </summary>
        public async Task GetColors(string timelineKey)
        {
            if (this.CalendarColors == null)
            {
                var credentials = await this.GetCredentialsAsync(timelineKey);
                var initializer = new BaseClientService.Initializer
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = KeyProvider.ApplicationName,
                };
                var service = new CalendarService(initializer);
                var colorsGetRequest = service.Colors.Get();
                var colors = await colorsGetRequest.ExecuteAsync();
                this.CalendarColors = colors.Calendar;
            }
        }

        /// <summary>
        /// The timeline key is the user key under which tokens are stored, so each timeline keeps
        /// its own authorization. Without a stored token the broker asks the user for consent.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                var clientSecrets = new ClientSecrets { ClientId = this._clientId, ClientSecret = this._secret };
                var scopes = new[] { CalendarService.Scope.CalendarReadonly };

                return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, timelineKey, cancellationToken, _dataStore).ConfigureAwait(false);
            }
            catch (ArgumentException ex)
            {
                // The ArgumentException's message is kept, and the configuration error text is
                // appended to it.
                throw new Exception(ex.Message + Resources.Error_ConfigsNotSet);
            }
        }

        /// <summary>
        /// The whole operation runs on the thread pool through Task.Run, and the returned task
        /// completes with one group per selected calendar.
        /// </summary>
        public Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            return Task.Run(async () =>
            {
                if (this.CalendarColors == null)
                {
                    await this.GetColors(timelineKey);
                }

                var credentials = await this.GetCredentialsAsync(timelineKey);
                var initializer = new BaseClientService.Initializer
                {
                    HttpClientInitializer = credentials,
                    ApplicationName = KeyProvider.ApplicationName,
                };

                var service = new CalendarService(initializer);
                var calendarList = await service.CalendarList.List().ExecuteAsync();
                var calendarGroups = new System.Collections.Generic.List<CalendarGroup>();
                // A null calendarIds selects every listed calendar. Otherwise ids the account does
                // not list are ignored: with ids "a" and "b" and a list of "a" and "c", only "a"
                // is loaded.
                var calendars = (calendarIds != null)
                    ? calendarList.Items.Where(c => calendarIds.Contains(c.Id))
                    : calendarList.Items;
                foreach (var calendar in calendars)
                {
                    var result = await this.GetCalendarEvents(service, calendar.Id, from, to);
                    var calendarGroup = new CalendarGroup
                    {
                        Id = calendar.Id,
                        Title = calendar.Summary,
                        Color = this.CalendarColors[calendar.ColorId].Background.ToRgb(),
                        CalendarEvents = result.Items.Select(CalendarEvent.FromGoogleEvent).ToArray()
                    };
                    calendarGroups.Add(calendarGroup);
                }

                return calendarGroups.ToArray();
            });
        }

        public Task<Events> GetCalendarEvents(CalendarService service, string calendarId, DateTime from, DateTime to)
        {
            return Task.Run(async () =>
            {
                var eventsRequest = service.Events.List(calendarId);
                eventsRequest.TimeMin = from;
                eventsRequest.TimeMax = to;
                // SingleEvents expands recurring events into their separate instances within the
                // range.
                eventsRequest.SingleEvents = true;

                var events = await eventsRequest.ExecuteAsync();
                // Later result pages are appended until the service gives no next page token.
                while (events.NextPageToken != null)
                {
                    eventsRequest.PageToken = events.NextPageToken;
                    var page = await eventsRequest.ExecuteAsync();
                    // The first response collects all items, so a page of 250 followed by a page
                    // of 40 returns 290 events.
                    events.Items = events.Items.Concat(page.Items).ToList();
                    events.NextPageToken = page.NextPageToken;
                }
                return events;
            });
        }

        /// <summary>
        /// Every entry is returned with IsChecked set to true.
        /// </summary>
        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var credentials = await this.GetCredentialsAsync(timelineKey);

            var initializer = new BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                ApplicationName = KeyProvider.ApplicationName,
            };

            var service = new CalendarService(initializer);
            var request = service.CalendarList.List();
            var result = await request.ExecuteAsync();
            return result.Items.Select(this.ToGoogleCalendarListItem).ToArray();
        }

        private System.Windows.Media.Color ToColor(int color)
        {
            // The int is read as packed ARGB, so 0xFF336699 gives A 255, R 0x33, G 0x66 and B
            // 0x99, which are copied into a WPF color.
            var drawing = System.Drawing.Color.FromArgb(color);
            return System.Windows.Media.Color.FromArgb(drawing.A, drawing.R, drawing.G, drawing.B);
        }

        private GoogleCalendarListItem ToGoogleCalendarListItem(CalendarListEntry entry)
        {
            return new GoogleCalendarListItem
            {
                IsChecked = true,
                Summary = entry.Summary,
                Id = entry.Id,
                Description = entry.Description?.Replace("\n", " "),
                BackgroundColor = new System.Windows.Media.SolidColorBrush(this.ToColor(entry.BackgroundColor.ToArgb())),
            };
        }
    }
}
