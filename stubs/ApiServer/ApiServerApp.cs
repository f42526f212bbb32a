// Stand-in for the Teltalin attendance API and file host, for local runs and the tests.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Teltalin.ApiServer;

/// <summary>
/// Builds the server. In a test:
/// <code>
/// var app = ApiServerApp.Create(["--urls", "http://127.0.0.1:0", "--UpdateDir", dir]);
/// await app.StartAsync();
/// var url = ApiServerApp.BaseUrl(app);   // e.g. http://127.0.0.1:41234
/// var state = ApiServerApp.State(app);   // what the client sent
/// </code>
/// </summary>
public static class ApiServerApp
{
    // A 1×1 transparent PNG: the logo is only a placeholder.
    private static readonly byte[] BlankPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

    /// <summary>A test that stops and starts the server again hands in the state it had.</summary>
    public static WebApplication Create(string[] args, ApiState? state = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Warnings only, so test output stays readable.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        state ??= new ApiState(Seed.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        builder.Services.AddSingleton(state);
        // --UpdateDir <folder>; empty or absent serves nothing under files/update.
        var updateDir = builder.Configuration["UpdateDir"] is { Length: > 0 } dir ? Path.GetFullPath(dir) : null;

        var app = builder.Build();
        app.MapGet("validate", () => Reply.Ok());
        app.MapPost("employees/get-employee-by-deviceuid", (DeviceBody b) => state.Status(b.DeviceUid));
        app.MapPost("devices/register-device", (RegisterBody b) => state.Register(b));
        app.MapPost("attendances/check-in", (CheckBody b) => state.Check(b, checkIn: true));
        app.MapPost("attendances/check-out", (CheckBody b) => state.Check(b, checkIn: false));
        app.MapGet("projects/get-employee-projects", (string? employeeId) => state.Projects(employeeId));
        app.MapGet("attendances/get-range-attendance",
            (string? employeeId, string? start, string? end) => state.RangeAttendance(employeeId, start, end));
        app.MapGet("attendances/get-employee-stats",
            (string? employeeId, string? start, string? end) => state.Stats(employeeId, start, end));
        app.MapGet("absences/absences-for-employee",
            (string? employeeId, string? start, string? end) => state.AbsencesOf(employeeId, start, end));
        app.MapPost("absences/create-absence", (AbsenceBody b) => state.SaveAbsence(b, create: true));
        app.MapPost("absences/update-own-absence", (AbsenceBody b) => state.SaveAbsence(b, create: false));
        app.MapDelete("absences/delete-own-absence",
            (string? absenceId, string? employeeId) => state.DeleteAbsence(absenceId, employeeId));
        app.MapGet("files/branding/{**logoPath}", () => Results.Bytes(BlankPng, "image/png"));
        app.MapGet("files/update/{name}", (string name) => UpdateFile(updateDir, name));
        return app;
    }

    /// <summary>The bound address after StartAsync (the real port when started on port 0),
    /// without a trailing slash.</summary>
    public static string BaseUrl(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.First().TrimEnd('/');

    public static ApiState State(WebApplication app) => app.Services.GetRequiredService<ApiState>();

    /// <summary>Only a file directly in the folder, matched case-insensitively as on the
    /// Windows host; the query (?t=, ?v=) only defeats caches and is ignored.</summary>
    private static IResult UpdateFile(string? dir, string name)
    {
        var path = dir is null || !Directory.Exists(dir)
            ? null
            : Directory.EnumerateFiles(dir)
                .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
        if (path is null) return Reply.Error(404, "Súbor sa nenašiel.");
        return Results.File(path, name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
            ? "text/plain; charset=utf-8"
            : "application/octet-stream");
    }
}

/// <summary>The server's answers: {} on success, {"error": "..."} with a status otherwise.</summary>
internal static class Reply
{
    public static IResult Ok() => Results.Json(new { });

    public static IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);

    public static IResult NoEmployee() => Error(404, "Zamestnanec sa nenašiel.");

    public static IResult NotFoundAbsence() => Error(404, "Žiadosť sa nenašla.");

    public static IResult BadRange() => Error(400, "Neplatný rozsah dátumov.");
}
