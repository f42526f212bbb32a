using System.Net.Http;
using System.Net.Http.Json;
using Teltalin.Core;

namespace Teltalin.Core;

public enum ApiStatus
{
    Ok,
    Unauthorized,
    Offline,
    Error,
}

public sealed record ApiResult<T>(ApiStatus Status, T? Value, string? Message)
{
    /// <summary>
    /// True only for Ok; Unauthorized, Offline and Error all count as failure.
    /// </summary>
    public bool Ok => Status == ApiStatus.Ok;
}
