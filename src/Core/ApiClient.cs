/*
 * Wraps calls to the attendance server's JSON API. Each public method builds a relative path and
 * an optional anonymous body, then passes them to SendAsync. SendAsync applies a per-call timeout
 * through a cancellation token, serializes with Formats.Json and turns HTTP status codes, network
 * errors and malformed JSON into an ApiResult with a message the user can read, rather than
 * throwing. The list endpoints receive a wrapper object and use Map to pull the array out while
 * keeping the status and message.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Teltalin.Core;

/// <summary>Výsledok volania API: dáta aj stavový kód (aby sa 404 /
/// 409 dali rozlíšiť). <see cref="Message"/> nesie text servera
/// zrozumiteľný používateľovi.</summary>
public readonly record struct ApiResult<T>(
    ApiStatus Status, T? Value, string? Message = null)
{
    /// <summary>
    /// True only for ApiStatus.Ok, and even then Value can be null when the server returned an
    /// empty body.
    /// </summary>
    public bool Ok => Status == ApiStatus.Ok;
}

public sealed class ApiClient
{
    /// <summary>
    /// Used when a caller passes no timeout; PingAsync uses its own 4-second default instead.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;

    public string BaseUrl { get; }

    public ApiClient(string baseUrl)
    {
        // Trailing slashes are trimmed so that BaseAddress below gets exactly one, which makes
        // relative paths such as "validate" resolve under the base path instead of replacing its
        // last segment.
        BaseUrl = baseUrl.TrimEnd('/');
        // Pooled connections are recycled every 2 minutes, and a connection attempt is bounded to
        // 5 seconds independently of the per-call timeout.
        _http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(5)
        })
        {
            BaseAddress = new Uri(BaseUrl + "/"),
            // Časový limit určuje každé volanie samo.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        // ToString(3) gives three version components, for example 1.4.2, appended to the product
        // name.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Teltalin-Windows/" + typeof(ApiClient).Assembly.GetName().Version?.ToString(3));
    }

    /// <summary>
    /// logoPath is appended as is, without escaping.
    /// </summary>
    public string LogoUrl(string logoPath) => BaseUrl + "/files/branding/" + logoPath;

    /// <summary>
    /// Only success matters; the parsed body is discarded. A success response whose body is not
    /// valid JSON still ends up as Failed via JsonException and returns false.
    /// </summary>
    public async Task<bool> PingAsync(TimeSpan? timeout = null)
    {
        var result = await SendAsync<JsonNode>(HttpMethod.Get, "validate", null,
            timeout ?? TimeSpan.FromSeconds(4));
        return result.Ok;
    }

    public Task<ApiResult<EmployeeStatus>> GetStatusAsync(string deviceId, TimeSpan? timeout = null)
        => SendAsync<EmployeeStatus>(HttpMethod.Post, "employees/get-employee-by-deviceuid",
            new { deviceUid = deviceId }, timeout);

    public Task<ApiResult<JsonNode>> RegisterDeviceAsync(string deviceId, string code, string title)
        => SendAsync<JsonNode>(HttpMethod.Post, "devices/register-device",
            new { title, deviceUid = deviceId, code });

    /// <summary>
    /// A missing location is sent as GeoPoint.Empty, and a blank or whitespace-only note becomes
    /// null. ProjectId, Time and Auto are not sent on check-in.
    /// </summary>
    public Task<ApiResult<JsonNode>> CheckInAsync(CheckRequest r, TimeSpan? timeout = null)
        => SendAsync<JsonNode>(HttpMethod.Post, "attendances/check-in", new
        {
            employeeId = r.EmployeeId,
            type = r.Type,
            location = r.Location ?? GeoPoint.Empty,
            note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note
        }, timeout);

    /// <summary>
    /// Time, when set, is converted to UTC and sent in round-trip "O" format; a null Time sends
    /// null.
    /// </summary>
    public Task<ApiResult<JsonNode>> CheckOutAsync(CheckRequest r, TimeSpan? timeout = null)
        => SendAsync<JsonNode>(HttpMethod.Post, "attendances/check-out", new
        {
            employeeId = r.EmployeeId,
            type = r.Type,
            location = r.Location ?? GeoPoint.Empty,
            note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note,
            projectId = r.ProjectId,
            time = r.Time?.ToUniversalTime().ToString("O")
        }, timeout);

    /// <summary>
    /// The response is an object holding a "projects" array. A null body or a missing or null array
    /// yields an empty list on success.
    /// </summary>
    public async Task<ApiResult<List<Project>>> GetProjectsAsync(string employeeId)
    {
        var result = await SendAsync<JsonNode>(HttpMethod.Get,
            "projects/get-employee-projects?employeeId=" + Esc(employeeId), null);
        return Map(result, n =>
            (n is null ? null : JsonSerializer.Deserialize<List<Project>>(n["projects"], Formats.Json))
            ?? new List<Project>());
    }

    /// <summary>
    /// Same pattern as GetProjectsAsync, but the array sits under "data".
    /// </summary>
    public async Task<ApiResult<List<AttendanceDay>>> GetMonthAttendanceAsync(string employeeId, DateTime month)
    {
        var result = await SendAsync<JsonNode>(HttpMethod.Get,
            "attendances/get-range-attendance?" + MonthQuery(employeeId, month), null);
        return Map(result, n =>
            (n is null ? null : JsonSerializer.Deserialize<List<AttendanceDay>>(n["data"], Formats.Json))
            ?? new List<AttendanceDay>());
    }

    public Task<ApiResult<EmployeeStats>> GetMonthStatsAsync(string employeeId, DateTime month)
        => SendAsync<EmployeeStats>(HttpMethod.Get,
            "attendances/get-employee-stats?" + MonthQuery(employeeId, month), null);

    public Task<ApiResult<List<Absence>>> GetAbsencesAsync(string employeeId, DateTime month)
        => SendAsync<List<Absence>>(HttpMethod.Get,
            "absences/absences-for-employee?" + MonthQuery(employeeId, month), null);

    /// <summary>
    /// A null AbsenceId selects creation; otherwise the same body updates the employee's existing
    /// absence. Start and End are sent as UTC in "O" format.
    /// </summary>
    public Task<ApiResult<JsonNode>> SaveAbsenceAsync(AbsenceRequest r)
        => SendAsync<JsonNode>(HttpMethod.Post,
            r.AbsenceId == null ? "absences/create-absence" : "absences/update-own-absence", new
            {
                employeeId = r.EmployeeId,
                absenceId = r.AbsenceId,
                @event = r.Event,
                start = r.Start.ToUniversalTime().ToString("O"),
                end = r.End.ToUniversalTime().ToString("O"),
                note = r.Note,
                dayType = r.DayType,
                halfDayPeriod = r.HalfDayPeriod
            });

    public Task<ApiResult<JsonNode>> DeleteAbsenceAsync(string employeeId, string absenceId)
        => SendAsync<JsonNode>(HttpMethod.Delete,
            "absences/delete-own-absence?absenceId=" + Esc(absenceId) + "&employeeId=" + Esc(employeeId), null);

    /// <summary>
    /// Covers the whole calendar month with both bounds at midnight and no zone suffix. For a
    /// February in a leap year, start is day 01 and end is day 29, because adding one month and
    /// subtracting one day lands on the last day.
    /// </summary>
    private static string MonthQuery(string employeeId, DateTime month)
    {
        var first = new DateTime(month.Year, month.Month, 1);
        var last = first.AddMonths(1).AddDays(-1);
        return $"employeeId={Esc(employeeId)}&start={first:yyyy-MM-dd'T'00:00:00.000}&end={last:yyyy-MM-dd'T'00:00:00.000}";
    }

    /// <summary>
    /// Percent-encodes reserved characters so ids cannot break the query, e.g. "a&amp;b" becomes
    /// "a%26b".
    /// </summary>
    private static string Esc(string s) => Uri.EscapeDataString(s);

    /// <summary>
    /// On success map receives Value, which may be null, and the message is kept. On failure map is
    /// not called, and the status and message pass through with a default Value.
    /// </summary>
    private static ApiResult<TOut> Map<TIn, TOut>(ApiResult<TIn> r, Func<TIn?, TOut> map)
        => r.Ok
            ? new ApiResult<TOut>(ApiStatus.Ok, map(r.Value), r.Message)
            : new ApiResult<TOut>(r.Status, default, r.Message);

    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, TimeSpan? timeout = null)
    {
        // Because HttpClient.Timeout is infinite, this token alone limits the whole exchange,
        // including reading the body.
        using var cts = new CancellationTokenSource(timeout ?? DefaultTimeout);
        try
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = JsonContent.Create(body, options: Formats.Json);

            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
            // The body is read before the status check so that an error response can still supply
            // the server's message.
            var text = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                // An empty or whitespace body on success gives default(T) instead of a parse
                // error.
                var value = string.IsNullOrWhiteSpace(text)
                    ? default
                    : JsonSerializer.Deserialize<T>(text, Formats.Json);
                return new ApiResult<T>(ApiStatus.Ok, value, ReadMessage(text));
            }

            // 502, 503 and 504 are reported as NoConnection like a network failure. Any other
            // non-success code that is not 404 or 409 becomes Failed.
            var status = response.StatusCode switch
            {
                HttpStatusCode.NotFound => ApiStatus.NotFound,
                HttpStatusCode.Conflict => ApiStatus.Conflict,
                HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
                    => ApiStatus.NoConnection,
                _ => ApiStatus.Failed
            };
            // Without a server message, the numeric code is shown, e.g. 500 gives "Chyba servera
            // (500).".
            return new ApiResult<T>(status, default,
                ReadMessage(text) ?? $"Chyba servera ({(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // A timeout from cts surfaces as OperationCanceledException and is reported as a
            // connection failure too.
            return new ApiResult<T>(ApiStatus.NoConnection, default, "Nepodarilo sa spojiť so serverom.");
        }
        catch (JsonException ex)
        {
            // Reached when a success body does not fit T; the path is logged to identify the
            // endpoint.
            Log.Error("Neplatná odpoveď servera (" + path + ")", ex);
            return new ApiResult<T>(ApiStatus.Failed, default, "Neplatná odpoveď servera.");
        }
    }

    /// <summary>
    /// Returns "error" in preference to "message" when the text is a JSON object. Empty text,
    /// invalid JSON, a non-object root or a non-string value all end in the empty catch or the
    /// fall-through and give null.
    /// </summary>
    private static string? ReadMessage(string text)
    {
        try
        {
            if (JsonNode.Parse(text) is JsonObject obj)
                return (string?)(obj["error"] ?? obj["message"]);
        }
        catch
        {
        }
        return null;
    }
}

/// <summary>Jedna žiadosť o záznam dochádzky.</summary>
public sealed record CheckRequest(
    string EmployeeId,
    string Type = "day")
{
    public GeoPoint? Location { get; init; }
    public string? Note { get; init; }
    public string? ProjectId { get; init; }
    /// <summary>Záznam zapísaný systémom (prihlásenie / obnovenie zo spánku /
    /// odomknutie).</summary>
    public bool Auto { get; init; }
    public DateTime? Time { get; init; }
}

/// <summary>Absencia.</summary>
public sealed record AbsenceRequest(
    string EmployeeId,
    string? AbsenceId,
    string Event,
    DateTime Start,
    DateTime End,
    string? Note,
    string DayType,
    string? HalfDayPeriod
);
