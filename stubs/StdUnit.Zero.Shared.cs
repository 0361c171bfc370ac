// Stand-in for the maker's StdUnit.Zero framework, which is not to be had here: the reply types
// that the controllers return, written from their callers.
using Microsoft.FSharp.Core;

namespace StdUnit.Zero.Shared;

public record ErrorInfo(string Code, string Message)
{
    public static ErrorInfo MakeNew(string code, string message) => new(code, message);
}

public record Resp<T>(bool Success, T? Data, string? ErrorCode, string? ErrorMessage)
{
    public static implicit operator Resp<T>(ErrorInfo error) => new(false, default, error.Code, error.Message);

    public static implicit operator Resp<T>(FSharpResult<T, ErrorInfo> result)
        => result.IsError ? result.ErrorValue : new Resp<T>(true, result.ResultValue, null, null);
}

/// <summary>A page of items, with the total count and the page asked for.</summary>
public record PagedList<T>(IReadOnlyList<T> Items, int Total, int Current, int PageSize);

public record PagedResp<T>(bool Success, IReadOnlyList<T> Data, int Total, int Current, int PageSize);
