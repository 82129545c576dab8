/*
 * Fetches calendar events for a time range from the Microsoft Graph calendar view endpoint. Before
 * each request it renews the stored credentials if they expire within a minute, by interactive
 * sign-in when no token cache exists or by silent refresh otherwise. When a timeline is given, it
 * copies the renewed credentials onto it and saves it through the messaging client. The request
 * reads the access token only after that step and asks Graph for UTC times. A failed status throws
 * with the response body.
 */
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class Office365CalendarService
	{
		private readonly Office365Authentication _authentication;
		private readonly Office365Credentials _credentials;
		private readonly TimelinesMessageClient _timelinesMessageClient;

		public Office365CalendarService(
			Office365Credentials globCredentials,
			Office365Authentication authentication,
			TimelinesMessageClient timelinesMessageClient)
		{
			_credentials = globCredentials;
			_authentication = authentication;
			_timelinesMessageClient = timelinesMessageClient;
		}

		/// <summary>
		/// The GRAPH_BASE_URL environment variable overrides the default; its value needs a
		/// trailing slash because the path is appended directly.
		/// </summary>
		public static string GraphBaseUrl =>
			Environment.GetEnvironmentVariable("GRAPH_BASE_URL") ?? "https://graph.microsoft.com/v1.0/";

		public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
		{
			await EnsureValidCredentialsAsync(timeline).ConfigureAwait(false);

			var authenticationHeader = new AuthenticationHeaderValue("Bearer", _credentials.AccessToken);

			using var httpClient = new System.Net.Http.HttpClient();
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			httpClient.DefaultRequestHeaders.Add("Prefer", "outlook.timezone=\"UTC\"");
			httpClient.DefaultRequestHeaders.Authorization = authenticationHeader;

			// The bounds are written with a literal Z and are not converted, so callers must pass
			// UTC values.
			var response = await httpClient.GetAsync($"{GraphBaseUrl}me/calendarview?startDateTime={from:yyyy-MM-ddTHH:mm:ssZ}&endDateTime={to:yyyy-MM-ddTHH:mm:ssZ}").ConfigureAwait(false);
			var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				throw new Exception($"{responseString}{Environment.NewLine}Status: {response.StatusCode}{Environment.NewLine}Selected timeline was probably removed or renamed. Please restart ManicTime application and try again.");
			}
			// Only the "value" array of the response body is deserialized into items.
			return JsonConvert.DeserializeObject<Office365CalendarItem[]>(JToken.Parse(responseString)["value"].ToString(), JsonSettings.Default);
		}

		private async Task EnsureValidCredentialsAsync(ExchangeCalendarTimeline timeline)
		{
			// Renews shortly before expiry: if expiry is 10:00:30 and now is 09:59:45, then
			// 10:00:45 is later than the expiry, so it renews.
			if (_credentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(1)))
			{
				if (_credentials.SerializedTokenCache == null)
				{
					await _authentication.AuthenticateAsync().ConfigureAwait(false);
				}
				else
				{
					await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
				}

				if (timeline != null)
				{
					SaveCredentialsToTimeline(timeline);
				}
			}
		}

		private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
		{
			SetCredentialsOnTimeline(timeline);

			// Blocks until the save completes, then keeps the returned timestamp on the timeline
			// for later saves.
			var result = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
			timeline.Timestamp = result.Timestamp;
		}

		internal void SetCredentialsOnTimeline(ExchangeCalendarTimeline timeline)
		{
			timeline.AccessToken = _credentials.AccessToken;
			timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
			// Each cache element is cast to int into a new array.
			timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(x => (int)x).ToArray();
			timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
		}
	}
}
