// Stand-in for Itminus.FSharpExtensions, which no registry here serves: maps the error of a result.
using Microsoft.FSharp.Core;

namespace Itminus.FSharpExtensions;

public static class FSharpResultExtensions
{
    public static FSharpResult<T, TErr2> SelectError<T, TErr, TErr2>(this FSharpResult<T, TErr> result, Func<TErr, TErr2> selector)
        => result.IsError
            ? FSharpResult<T, TErr2>.NewError(selector(result.ErrorValue))
            : FSharpResult<T, TErr2>.NewOk(result.ResultValue);
}
