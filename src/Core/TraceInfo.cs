/*
 * Models the trace of one product unit: its Guid id, an optional PIN, the product, BOM and line
 * codes, the materials it consumed and the process values measured. Each item is tagged by station
 * and activity code. Each input record carries one operation, and ITraceInfoBiz lists those
 * operations: creating a trace and changing its items or PIN by id or by PIN.
 */
using System.Text.Json;
using Microsoft.FSharp.Core;
using StdUnit.Zero.Shared;

namespace MeldeRo.Traces.Core;

public class TraceInfo
{
    public Guid Id { get; set; }
    /// <summary>Null until a PIN is bound.</summary>
    public string? PIN { get; set; }
    public string ProductCode { get; set; } = "";
    /// <summary>
    /// Must name an existing recipe code when the trace is created; materials added later are
    /// checked against that recipe's items.
    /// </summary>
    public string BomCode { get; set; } = "";
    public string ProductLineCode { get; set; } = "";
    public List<BomItem> BomItems { get; set; } = [];
    public List<ProcItem> ProcItems { get; set; } = [];
}

/// <summary>A material that the product unit consumed.</summary>
public class BomItem
{
    public int Id { get; set; }
    public string Station { get; set; } = "";
    public string ActivityCode { get; set; } = "";
    /// <summary>
    /// Matched against BomRecipeItem.Code when a material is added.
    /// </summary>
    public string BomItemCode { get; set; } = "";
    public string SKU { get; set; } = "";
    public decimal Consumption { get; set; }
}

/// <summary>A process value measured at a station.</summary>
public class ProcItem
{
    public int Id { get; set; }
    public string Station { get; set; } = "";
    public string ActivityCode { get; set; } = "";
    public string Key { get; set; } = "";
    /// <summary>
    /// Any JSON value, such as the number 1, the string x, an object or an array, kept as given.
    /// </summary>
    public JsonElement Value { get; set; }
}

public record Input_TraceInfo_AddMain(string ProductCode, string BomCode, string ProductLineCode);

public record Input_TraceInfo_AddBomItem(Guid TraceInfoId, string StationCode, string ActivityCode, string BomItemCode, string SKU, decimal Consumption);

public record Input_TraceInfo_AddBomItem_UsingPIN(string PIN, string StationCode, string ActivityCode, string BomItemCode, string SKU, decimal Consumption);

/// <summary>
/// Station, activity and material code find the item; only SKU and Consumption are changed.
/// </summary>
public record Input_TraceInfo_UpdateBomItem_UsingPIN(string PIN, string StationCode, string ActivityCode, string BomItemCode, string SKU, decimal Consumption);

public record Input_TraceInfo_RemoveBomItem(Guid TraceInfoId, int BomItemId);

/// <summary>
/// When DeleteExisting is true, values with the same station, activity and key are removed before
/// the new one is added.
/// </summary>
public record Input_TraceInfo_AddProcItem(string PIN, string Station, string ActivityCode, string Key, JsonElement Value, bool DeleteExisting);

public record Input_TraceInfo_RemoveProcItem(Guid TraceInfoId, int ProcItemId);

public record Input_TraceInfo_UpdateProcItem(Guid TraceInfoId, int ProcItemId, JsonElement Value);

/// <summary>
/// Binding refuses a trace that already has a PIN, while the forced form replaces it.
/// </summary>
public record Input_TraceInfo_BindPIN(Guid TraceInfoId, string PIN);

public record Input_TraceInfo_ForceUpdatePIN(Guid TraceInfoId, string PIN);

public static class TraceInfoLocalizationDefines
{
    public const string 指定的追溯信息不存在 = "指定的追溯信息不存在：{0}";
}

public interface ITraceInfoBiz
{
    /// <summary>
    /// Unlike the other operations, creation reports its refusal as an ErrorInfo.
    /// </summary>
    Task<FSharpResult<TraceInfo, ErrorInfo>> AddTraceInfoMainAsync(Input_TraceInfo_AddMain input);

    Task<FSharpResult<TraceInfo, BizError>> AddBomItemAsync(Input_TraceInfo_AddBomItem input);

    Task<FSharpResult<TraceInfo, BizError>> AddBomItemAsync(Input_TraceInfo_AddBomItem_UsingPIN input);

    Task<FSharpResult<TraceInfo, BizError>> RemoveBomItemAsync(Input_TraceInfo_RemoveBomItem input);

    Task<FSharpResult<TraceInfo, BizError>> UpdateBomItemAsync(Input_TraceInfo_UpdateBomItem_UsingPIN input);

    Task<FSharpResult<TraceInfo, BizError>> AddProcItemAsync(Input_TraceInfo_AddProcItem input);

    Task<FSharpResult<TraceInfo, BizError>> RemoveProcItemAsync(Input_TraceInfo_RemoveProcItem input);

    Task<FSharpResult<TraceInfo, BizError>> UpdateProcItemAsync(Input_TraceInfo_UpdateProcItem input);

    Task<FSharpResult<TraceInfo, BizError>> BindPinAsync(Input_TraceInfo_BindPIN input);

    Task<FSharpResult<TraceInfo, BizError>> BindPinAsync(Input_TraceInfo_ForceUpdatePIN input);
}
