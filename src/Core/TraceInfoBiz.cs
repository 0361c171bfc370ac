/*
 * Carries out the trace operations. Each change resolves the trace by Guid or by PIN through the
 * query handler, which loads both item lists. The trace then goes, with a check-and-change
 * callback, to BizError.ChangeAsync, which saves once or returns the callback's error without
 * saving. The callback is synchronous, so checks that need the database (whether a PIN is taken,
 * or a material belongs to the recipe) run before it and are captured. The not-found message names
 * the key as id=… or PIN=…, so a caller sees which one failed.
 */
using MeldeRo.Traces.DAL.Impl;
using MeldeRo.Traces.Shared.Queries;
using Microsoft.EntityFrameworkCore;
using Microsoft.FSharp.Core;
using StdUnit.Zero.Shared;

namespace MeldeRo.Traces.Core;

public class TraceInfoBiz : ITraceInfoBiz
{
    private readonly TracesDbContext _db;
    private readonly ITraceInfoQryHandler _qryHandler;

    public TraceInfoBiz(TracesDbContext db, ITraceInfoQryHandler qryHandler)
    {
        _db = db;
        _qryHandler = qryHandler;
    }

    public async Task<FSharpResult<TraceInfo, ErrorInfo>> AddTraceInfoMainAsync(Input_TraceInfo_AddMain input)
    {
        // Only the BOM code is checked; a missing recipe gives 404 and nothing is stored.
        if (!await _db.BomRecipes.AnyAsync(r => r.Code == input.BomCode))
            return FSharpResult<TraceInfo, ErrorInfo>.NewError(ErrorInfo.MakeNew("404", $"指定编码的BOM不存在：{input.BomCode}"));

        // The id is made here rather than by the database, and the PIN stays null until bound.
        var info = new TraceInfo { Id = Guid.NewGuid(), ProductCode = input.ProductCode, BomCode = input.BomCode, ProductLineCode = input.ProductLineCode };
        _db.TraceInfos.Add(info);
        await _db.SaveChangesAsync();
        return FSharpResult<TraceInfo, ErrorInfo>.NewOk(info);
    }

    /// <summary>
    /// The key string fills the not-found message, for example id= followed by the Guid.
    /// </summary>
    public async Task<FSharpResult<TraceInfo, BizError>> AddBomItemAsync(Input_TraceInfo_AddBomItem input)
        => await AddBomItemAsync(await FindAsync(input.TraceInfoId), $"id={input.TraceInfoId}",
            new BomItem { Station = input.StationCode, ActivityCode = input.ActivityCode, BomItemCode = input.BomItemCode, SKU = input.SKU, Consumption = input.Consumption });

    public async Task<FSharpResult<TraceInfo, BizError>> AddBomItemAsync(Input_TraceInfo_AddBomItem_UsingPIN input)
        => await AddBomItemAsync(await FindAsync(input.PIN), $"PIN={input.PIN}",
            new BomItem { Station = input.StationCode, ActivityCode = input.ActivityCode, BomItemCode = input.BomItemCode, SKU = input.SKU, Consumption = input.Consumption });

    /// <summary>
    /// Zero removed means no item with that id on this trace, reported as 404; a removed item is
    /// deleted on save.
    /// </summary>
    public async Task<FSharpResult<TraceInfo, BizError>> RemoveBomItemAsync(Input_TraceInfo_RemoveBomItem input)
        => await ChangeAsync(input.TraceInfoId, t =>
            t.BomItems.RemoveAll(i => i.Id == input.BomItemId) == 0 ? ItemNotFound("物料", input.BomItemId) : null);

    public async Task<FSharpResult<TraceInfo, BizError>> UpdateBomItemAsync(Input_TraceInfo_UpdateBomItem_UsingPIN input)
        => await ChangeAsync(input.PIN, t =>
        {
            // The first item matching station, activity and material code is changed; an item of
            // the same material at another station is not.
            var item = t.BomItems.FirstOrDefault(i => i.Station == input.StationCode && i.ActivityCode == input.ActivityCode && i.BomItemCode == input.BomItemCode);
            if (item is null)
                return ItemNotFound("物料", input.BomItemCode);
            item.SKU = input.SKU;
            item.Consumption = input.Consumption;
            return null;
        });

    public async Task<FSharpResult<TraceInfo, BizError>> AddProcItemAsync(Input_TraceInfo_AddProcItem input)
        => await ChangeAsync(input.PIN, t =>
        {
            // Deleting first lets a caller replace a value; without the flag the new value is
            // simply added next to any earlier ones with the same key.
            if (input.DeleteExisting)
                t.ProcItems.RemoveAll(i => i.Station == input.Station && i.ActivityCode == input.ActivityCode && i.Key == input.Key);
            t.ProcItems.Add(new ProcItem { Station = input.Station, ActivityCode = input.ActivityCode, Key = input.Key, Value = input.Value });
            return null;
        });

    public async Task<FSharpResult<TraceInfo, BizError>> RemoveProcItemAsync(Input_TraceInfo_RemoveProcItem input)
        => await ChangeAsync(input.TraceInfoId, t =>
            t.ProcItems.RemoveAll(i => i.Id == input.ProcItemId) == 0 ? ItemNotFound("过程数据", input.ProcItemId) : null);

    public async Task<FSharpResult<TraceInfo, BizError>> UpdateProcItemAsync(Input_TraceInfo_UpdateProcItem input)
        => await ChangeAsync(input.TraceInfoId, t =>
        {
            var item = t.ProcItems.FirstOrDefault(i => i.Id == input.ProcItemId);
            if (item is null)
                return ItemNotFound("过程数据", input.ProcItemId);
            item.Value = input.Value;
            return null;
        });

    public Task<FSharpResult<TraceInfo, BizError>> BindPinAsync(Input_TraceInfo_BindPIN input)
        => BindPinAsync(input.TraceInfoId, input.PIN, force: false);

    public Task<FSharpResult<TraceInfo, BizError>> BindPinAsync(Input_TraceInfo_ForceUpdatePIN input)
        => BindPinAsync(input.TraceInfoId, input.PIN, force: true);

    /// <summary>Only a forced bind replaces a PIN already bound; no PIN is bound to two traces.</summary>
    private async Task<FSharpResult<TraceInfo, BizError>> BindPinAsync(Guid id, string pin, bool force)
    {
        // Computed before the trace is loaded; the trace itself is excluded, so its own PIN never
        // counts as taken.
        var taken = await _db.TraceInfos.AnyAsync(t => t.PIN == pin && t.Id != id);
        return await ChangeAsync(id, t =>
        {
            // The already-bound check comes first: a trace with a PIN is refused with this 409
            // even when the new PIN is also taken.
            if (t.PIN is not null && !force)
                return new BizError("409", $"追溯信息已绑定PIN：{t.PIN}");
            if (taken)
                return new BizError("409", $"PIN已被其他追溯信息占用：{pin}");
            t.PIN = pin;
            return null;
        });
    }

    /// <summary>The material must be an item of the trace's BOM recipe.</summary>
    private async Task<FSharpResult<TraceInfo, BizError>> AddBomItemAsync(TraceInfo? info, string key, BomItem item)
    {
        // When the trace is missing the query is skipped and ChangeAsync answers 404 before the
        // callback runs, so a missing trace never gets the 400.
        var inRecipe = info is not null
            && await _db.BomRecipes.AnyAsync(r => r.Code == info.BomCode && r.Items.Any(i => i.Code == item.BomItemCode));
        return await ChangeAsync(info, key, t =>
        {
            // A material absent from the recipe gives 400; the same material may be added again at
            // another station.
            if (!inRecipe)
                return new BizError("400", $"物料不属于BOM：{item.BomItemCode}");
            t.BomItems.Add(item);
            return null;
        });
    }

    private Task<TraceInfo?> FindAsync(Guid id) => _qryHandler.QueryAsync(new QryTraceInfoDetailsById(id));

    private Task<TraceInfo?> FindAsync(string pin) => _qryHandler.QueryAsync(new QryTraceInfoDetailsWithPIN(pin));

    private async Task<FSharpResult<TraceInfo, BizError>> ChangeAsync(Guid id, Func<TraceInfo, BizError?> change)
        => await ChangeAsync(await FindAsync(id), $"id={id}", change);

    private async Task<FSharpResult<TraceInfo, BizError>> ChangeAsync(string pin, Func<TraceInfo, BizError?> change)
        => await ChangeAsync(await FindAsync(pin), $"PIN={pin}", change);

    private Task<FSharpResult<TraceInfo, BizError>> ChangeAsync(TraceInfo? info, string key, Func<TraceInfo, BizError?> change)
        => BizError.ChangeAsync(_db, info, string.Format(TraceInfoLocalizationDefines.指定的追溯信息不存在, key), change);

    /// <summary>
    /// Builds the 404 for an item missing from a loaded trace, with the item label and id in the
    /// message.
    /// </summary>
    private static BizError ItemNotFound(string what, object id) => new("404", $"指定的{what}不存在：{id}");
}
