/*
 * An ASP.NET Core API controller for trace records: GET actions read records and pages through the
 * query handler, and POST actions add, update or remove material (BOM) items, process items and
 * PIN bindings through the business service. Each POST action follows the same order. It reads the
 * caller's id, logs the request, awaits the business call, logs either the error or the resulting
 * record's ids, and then converts the result into a response. The controller holds no state of its
 * own beyond the four injected services.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using MeldeRo.Traces.Core;
using MeldeRo.Traces.DAL.Impl;
using MeldeRo.Traces.Shared.Queries;
using Itminus.FSharpExtensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using StdUnit.Zero.Core;
using StdUnit.Zero.Shared;

namespace MeldeRo.Traces.WebApi.Controllers;

/// <summary>
/// The [area] and [controller] tokens resolve to "traces" and "TraceInfo", so Pages is served at
/// api/traces/TraceInfo/Pages. Every action here requires the named authorization policy.
/// </summary>
[ApiController]
[Route("api/[area]/[controller]/[action]")]
[Area("traces")]
[Authorize("Policy_CookieAuth_Or_ApiKeyAuth")]
public class TraceInfoController : ControllerBase
{
    private readonly IStringLocalizer<TraceInfoController> _localizer;
    /// <summary>
    /// Read side: used only by Pages, Find and FindByPin.
    /// </summary>
    private readonly ITraceInfoQryHandler _qryHandler;
    /// <summary>
    /// Write side: used by every POST action.
    /// </summary>
    private readonly ITraceInfoBiz _traceBiz;
    private readonly ILogger<TraceInfoController> _logger;

    public TraceInfoController(
        IStringLocalizer<TraceInfoController> localizer,
        ITraceInfoQryHandler qryHandler,
        ITraceInfoBiz traceInfoBiz,
        ILogger<TraceInfoController> logger
    )
    {
        this._localizer = localizer;
        this._qryHandler = qryHandler;
        this._traceBiz = traceInfoBiz;
        this._logger = logger;
    }

    /// <summary>
    /// Query-string values that are absent bind to 0 for the int parameters. The id and pin values
    /// are passed through to the query unchanged.
    /// </summary>
    [HttpGet]
    public async Task<PagedResp<TraceInfoShortInfo>> Pages(int current, int pageSize, Guid? id, string? pin)
    {
        // The with-expression overrides the paging values set by the constructor, replacing only
        // zeros. For example, current=0 and pageSize=0 give PageIndex 1 and PageSize 10, while
        // current=3 and pageSize=20 stay as given. Negative values are not replaced.
        var pagedInfos = await this._qryHandler.QueryAsync(
            new QryTraceInfoList(current, pageSize, id, pin) with
            {
                PageIndex = current == 0 ? 1 : current,
                PageSize = pageSize == 0 ? 10 : pageSize,
            }
        );

        return pagedInfos.ToPagedResp();
    }

    [HttpGet]
    public async Task<Resp<TraceInfo>> Find(Guid id, string? stationCode, string? activityCode)
    {

        // When no record matches, the query returns null. The action then returns an ErrorInfo
        // whose code is the string "404", with a localized message that carries the id.
        var info = await this._qryHandler.QueryAsync(new QryTraceInfoDetailsById(id));
        if (info == null)
        {
            return ErrorInfo.MakeNew(
                code: "404",
                message: this._localizer[TraceInfoLocalizationDefines.指定的追溯信息不存在, $"id={id}"]
            );
        }


        // Both lists on the returned record are replaced by filtered copies. A null or empty
        // stationCode or activityCode disables that filter, and the two filters must both pass.
        // For example, stationCode "S1" with no activityCode keeps every item at S1, whatever its
        // activity. The string comparisons are ordinal and case-sensitive.
        info.BomItems = info.BomItems
            .Where(bi => string.IsNullOrEmpty(stationCode) || bi.Station == stationCode)
            .Where(bi => string.IsNullOrEmpty(activityCode) || bi.ActivityCode == activityCode)
            .ToList();
        info.ProcItems = info.ProcItems
            .Where(pi => string.IsNullOrEmpty(stationCode) || pi.Station == stationCode)
            .Where(pi => string.IsNullOrEmpty(activityCode) || pi.ActivityCode == activityCode)
            .ToList();

        return info.ToSuccessfulResp();
    }

    [HttpGet]
    public async Task<Resp<TraceInfo>> FindByPin(string pin, string? stationCode, string? activityCode)
    {
        // Works the same as Find, but looks the record up by PIN, and the not-found message
        // carries the PIN instead of the id.
        var info = await this._qryHandler.QueryAsync(new QryTraceInfoDetailsWithPIN(pin));
        if (info == null)
        {
            return ErrorInfo.MakeNew(
                code: "404",
                message: this._localizer[TraceInfoLocalizationDefines.指定的追溯信息不存在, $"PIN={pin}"]
            );
        }

        info.BomItems = info.BomItems
            .Where(bi => string.IsNullOrEmpty(stationCode) || bi.Station == stationCode)
            .Where(bi => string.IsNullOrEmpty(activityCode) || bi.ActivityCode == activityCode)
            .ToList();
        info.ProcItems = info.ProcItems
            .Where(pi => string.IsNullOrEmpty(stationCode) || pi.Station == stationCode)
            .Where(pi => string.IsNullOrEmpty(activityCode) || pi.ActivityCode == activityCode)
            .ToList();

        return info.ToSuccessfulResp();
    }

    /// <summary>
    /// Returns null when there is no user or no NameIdentifier claim. The value is only written to
    /// the logs and is never passed to the business service.
    /// </summary>
    private string? GetUserId()
        => this.HttpContext.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value;


    [HttpPost]
    public async Task<Resp<TraceInfo>> AddTraceInfoMain(Input_TraceInfo_AddMain input)
    {
        var accountId = this.GetUserId();
        _logger.LogInformation("【创建追溯主信息】收到客户端请求：当前用户={account}；产品码={product}；BOM码={bom};产线编码={prodLine}", accountId, input.ProductCode, input.BomCode, input.ProductLineCode);

        // The result exposes IsError, ErrorValue and ResultValue. Only the branch that matches
        // IsError reads its value.
        var result = await this._traceBiz.AddTraceInfoMainAsync(input);
        if (result.IsError)
        {
            // Here the whole error value is logged. The other POST actions log the error's Code
            // and Message separately.
            _logger.LogError("【创建追溯主信息】处理客户端请求失败：{err}", result.ErrorValue);
        }
        else
        {
            var info = result.ResultValue;
            _logger.LogInformation("【创建追溯主信息】处理客户端请求成功：追溯Id={id}", info.Id);
        }

        // Unlike the other POST actions, this result goes straight through ToResp without mapping
        // its error via ToErrorInfo.
        return result.ToResp();
    }

    [HttpPost]
    public async Task<Resp<TraceInfo>> AddBomItem(Input_TraceInfo_AddBomItem input)
    {
        var accountId = this.GetUserId();
        _logger.LogInformation("【追溯物料】收到客户端请求：当前用户={account}；追溯Id={traceId}, 工站={stationCode}，活动={activityCode}，BomItemCode={bomItemCode}, Sku={sku}, 消耗量={consumption}", accountId, input.TraceInfoId, input.StationCode, input.ActivityCode, input.BomItemCode, input.SKU, input.Consumption);

        // The input is keyed by TraceInfoId. The PIN-keyed variant below calls a method of the
        // same name with a different input type.
        var result = await this._traceBiz.AddBomItemAsync(input);
        if (result.IsError)
        {
            var e = result.ErrorValue;
            _logger.LogError("【追溯物料】处理客户端请求失败：{errCode},{errMsg}", e.Code, e.Message);
        }
        else
        {
            var info = result.ResultValue;
            _logger.LogInformation("【追溯物料】处理客户端请求成功：追溯Id={id}", info.Id);
        }

        // SelectError maps only the error side to ErrorInfo and leaves the success value
        // untouched. The mapped result then converts to the declared Resp<TraceInfo> return type.
        return result
            .SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    public async Task<Resp<TraceInfo>> AddBomItemUsingPIN(Input_TraceInfo_AddBomItem_UsingPIN input)
    {
        var accountId = this.GetUserId();
        _logger.LogInformation("【追溯物料】收到客户端请求：当前用户={account}；PIN={pin}, 工站={stationCode}，活动={activityCode}，BomItemCode={bomItemCode}, Sku={sku}, 消耗量={consumption}", accountId, input.PIN, input.StationCode, input.ActivityCode, input.BomItemCode, input.SKU, input.Consumption);

        // Overload resolution on Input_TraceInfo_AddBomItem_UsingPIN selects the PIN-keyed
        // AddBomItemAsync.
        var result = await this._traceBiz.AddBomItemAsync(input);
        if (result.IsError)
        {
            var e = result.ErrorValue;
            _logger.LogError("【追溯物料】处理客户端请求失败：{errCode},{errMsg}", e.Code, e.Message);
        }
        else
        {
            var info = result.ResultValue;
            // The success log includes the PIN, so entries can be matched to requests that only
            // carried a PIN.
            _logger.LogInformation("【追溯物料】处理客户端请求成功：PIN={pin}；追溯Id={id}", info.PIN, info.Id);
        }

        return result
            .SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    public async Task<Resp<TraceInfo>> RemoveBomItem(Input_TraceInfo_RemoveBomItem input)
    {
        var accountId = this.GetUserId();
        _logger.LogInformation("【追溯物料-冲销】收到客户端请求：当前用户={account}；追溯Id={traceId}; BomItemId={bomItemId}", accountId, input.TraceInfoId, input.BomItemId);

        // Removal is addressed by the record id plus the BOM item id, not by station or activity.
        var result = await this._traceBiz.RemoveBomItemAsync(input);
        if (result.IsError)
        {
            var e = result.ErrorValue;
            _logger.LogError("【追溯物料-冲销】处理客户端请求失败：{errCode},{errMsg}", e.Code, e.Message);
        }
        else
        {
            var info = result.ResultValue;
            _logger.LogInformation("【追溯物料-冲销】处理客户端请求成功：PIN={pin}；追溯Id={id}", info.PIN, info.Id);
        }

        return result
            .SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    public async Task<Resp<TraceInfo>> UpdateBomItem(Input_TraceInfo_UpdateBomItem_UsingPIN input)
    {
        var accountId = this.GetUserId();
        _logger.LogInformation("【追溯物料-更新】收到客户端请求：当前用户={account}；PIN={pin}, 工站={stationCode}，活动={activityCode}，BomItemCode={bomItemCode}, Sku={sku}, 消耗量={consumption}", accountId, input.PIN, input.StationCode, input.ActivityCode, input.BomItemCode, input.SKU, input.Consumption);

        // The update input is keyed by PIN and carries the same item fields as AddBomItemUsingPIN.
        var result = await this._traceBiz.UpdateBomItemAsync(input);
        if (result.IsError)
        {
            var e = result.ErrorValue;
            _logger.LogError("【追溯物料-更新】处理客户端请求失败：{errCode},{errMsg}", e.Code, e.Message);
        }
        else
        {
            var info = result.ResultValue;
            _logger.LogInformation("【追溯物料-更新】处理客户端请求成功：PIN={pin}；追溯Id={id}", info.PIN, info.Id);
        }

        return result
            .SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    public async Task<Resp<TraceInfo>> AddProcItem(Input_TraceInfo_AddProcItem input)
    {
        var accountId = this.GetUserId();
        // DeleteExisting is logged and passed on inside the input. This controller does not act on
        // it.
        _logger.LogInformation("【追溯过程】收到客户端请求：当前用户={account}；PIN={pin}, 工站={stationCode}，活动={activityCode}，Key={key}, Value={value}, 删除老数据={deleteExisting}", accountId, input.PIN, input.Station, input.ActivityCode, input.Key, input.Value.ToString(), input.DeleteExisting);

        var result = await this._traceBiz.AddProcItemAsync(input);
        if (result.IsError)
        {
            var e = result.ErrorValue;
            _logger.LogError("【追溯过程】处理客户端请求失败：{errCode},{errMsg}", e.Code, e.Message);
        }
        else
        {
            var info = result.ResultValue;
            _logger.LogInformation("【追溯过程】处理客户端请求成功：PIN={pin}；追溯Id={id}", info.PIN, info.Id);
        }

        return result
            .SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    public async Task<Resp<TraceInfo>> RemoveProcItem(Input_TraceInfo_RemoveProcItem input)
    {
        var accountId = this.GetUserId();
        _logger.LogInformation("【追溯过程-冲销】收到客户端请求：当前用户={account}；追溯Id={traceId}; ProcItemId={procItemId}", accountId, input.TraceInfoId, input.ProcItemId);

        // Removal is addressed by the record id plus the process item id.
        var result = await this._traceBiz.RemoveProcItemAsync(input);
        if (result.IsError)
        {
            var e = result.ErrorValue;
            _logger.LogError("【追溯过程-冲销】处理客户端请求失败：{errCode},{errMsg}", e.Code, e.Message);
        }
        else
        {
            var info = result.ResultValue;
            _logger.LogInformation("【追溯过程-冲销】处理客户端请求成功：PIN={pin}；追溯Id={id}", info.PIN, info.Id);
        }

        return result
            .SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    public async Task<Resp<TraceInfo>> UpdateProcItem(Input_TraceInfo_UpdateProcItem input)
    {
        var accountId = this.GetUserId();
        _logger.LogInformation("【追溯过程-更新】收到客户端请求：当前用户={account}；追溯Id={traceId}，ProcItemId={procItemId}, Value={value}", accountId, input.TraceInfoId, input.ProcItemId, input.Value.ToString());

        // The update is addressed by the record id plus the process item id, and only the new
        // Value is logged.
        var result = await this._traceBiz.UpdateProcItemAsync(input);
        if (result.IsError)
        {
            var e = result.ErrorValue;
            _logger.LogError("【追溯过程-更新】处理客户端请求失败：{errCode},{errMsg}", e.Code, e.Message);
        }
        else
        {
            var info = result.ResultValue;
            _logger.LogInformation("【追溯过程-更新】处理客户端请求成功：PIN={pin}；追溯Id={id}", info.PIN, info.Id);
        }

        return result
            .SelectError(e => e.ToErrorInfo());
    }

    /// <summary>
    /// Binding from the body is stated explicitly here. The other POST actions get the same body
    /// binding inferred for complex parameters by [ApiController].
    /// </summary>
    [HttpPost]
    public async Task<Resp<TraceInfo>> BindPin([FromBody] Input_TraceInfo_BindPIN input)
    {
        var accountId = this.GetUserId();
        _logger.LogInformation("【追溯过程-绑定PIN】收到客户端请求：当前用户={account}；追溯Id={traceId}，PIN={pin}", accountId, input.TraceInfoId, input.PIN);

        var result = await this._traceBiz.BindPinAsync(input);
        if (result.IsError)
        {
            var e = result.ErrorValue;
            _logger.LogError("【追溯过程-绑定PIN】处理客户端请求失败：{errCode},{errMsg}", e.Code, e.Message);
        }
        else
        {
            var info = result.ResultValue;
            _logger.LogInformation("【追溯过程-绑定PIN】处理客户端请求成功：PIN={pin}；追溯Id={id}", info.PIN, info.Id);
        }

        return result
            .SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    public async Task<Resp<TraceInfo>> ForceUpdatePin([FromBody] Input_TraceInfo_ForceUpdatePIN input)
    {
        var accountId = this.GetUserId();
        _logger.LogInformation("【追溯过程-强绑PIN】收到客户端请求：当前用户={account}；追溯Id={traceId}，PIN={pin}", accountId, input.TraceInfoId, input.PIN);

        // This action calls BindPinAsync, the same method name as BindPin. Overload resolution on
        // Input_TraceInfo_ForceUpdatePIN picks the overload, and only the log labels differ from
        // BindPin.
        var result = await this._traceBiz.BindPinAsync(input);
        if (result.IsError)
        {
            var e = result.ErrorValue;
            _logger.LogError("【追溯过程-强绑PIN】处理客户端请求失败：{errCode},{errMsg}", e.Code, e.Message);
        }
        else
        {
            var info = result.ResultValue;
            _logger.LogInformation("【追溯过程-强绑PIN】处理客户端请求成功：PIN={pin}；追溯Id={id}", info.PIN, info.Id);
        }

        return result
            .SelectError(e => e.ToErrorInfo());
    }
}
