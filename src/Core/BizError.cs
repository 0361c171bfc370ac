using Microsoft.EntityFrameworkCore;
using Microsoft.FSharp.Core;
using StdUnit.Zero.Shared;

namespace MeldeRo.Traces.Core;

/// <summary>A refusal of the business layer: a code ("404" for what is missing) and a message.</summary>
public record BizError(string Code, string Message)
{
    public ErrorInfo ToErrorInfo() => ErrorInfo.MakeNew(Code, Message);

    /// <summary>
    /// Applies a change to an entity that must exist ("404" otherwise) and saves it. The change
    /// returns an error to refuse, or null; the entity comes back as it now stands.
    /// </summary>
    internal static async Task<FSharpResult<T, BizError>> ChangeAsync<T>(DbContext db, T? entity, string notFoundMessage, Func<T, BizError?> change)
    {
        var error = entity is null ? new BizError("404", notFoundMessage) : change(entity);
        if (error is not null)
            return FSharpResult<T, BizError>.NewError(error);

        await db.SaveChangesAsync();
        return FSharpResult<T, BizError>.NewOk(entity!);
    }
}
