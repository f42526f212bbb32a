/*
 * Declares three plain enumerations; each member's value follows declaration order, starting from
 * zero.
 */
namespace Teltalin.Core;

public enum ApiStatus
{
    Ok,
    NotFound,
    Conflict,
    Failed,
    NoConnection
}

public enum AppState
{
    Starting,
    Ready,
    NotRegistered,
    Offline
}

public enum NotifyKind
{
    Info,
    Success,
    Warning,
    Error
}
