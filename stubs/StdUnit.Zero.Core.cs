// Stand-in for the maker's StdUnit.Zero framework, which is not to be had here: the conversions
// into its reply types, written from their callers.
using Microsoft.FSharp.Core;
using StdUnit.Zero.Shared;

namespace StdUnit.Zero.Core;

public static class RespExtensions
{
    public static Resp<T> ToSuccessfulResp<T>(this T data) => new(true, data, null, null);

    public static Resp<T> ToResp<T>(this FSharpResult<T, ErrorInfo> result) => result;

    public static PagedResp<T> ToPagedResp<T>(this PagedList<T> page)
        => new(true, page.Items, page.Total, page.Current, page.PageSize);
}
