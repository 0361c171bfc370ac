/*
 * Query inputs and short result rows shared by the data layer and its callers; a short trace row's
 * PIN is null until bound.
 */
namespace MeldeRo.Traces.Shared.Queries;

public record QryTraceInfoList(int PageIndex, int PageSize, Guid? Id, string? PIN);

public record QryTraceInfoDetailsById(Guid Id);

public record QryTraceInfoDetailsWithPIN(string PIN);

public record TraceInfoShortInfo(Guid Id, string? PIN, string ProductCode, string BomCode, string ProductLineCode);

public record QryBomRecipeShortInfoList(int Current, int PageSize);

public record BomRecipeShortInfo(int Id, string Code);
