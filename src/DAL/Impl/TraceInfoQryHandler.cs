/*
 * Reads traces: a filtered page of short rows, or one trace with both item lists by id or by PIN,
 * which is null when none matches.
 */
using MeldeRo.Traces.Core;
using MeldeRo.Traces.Shared.Queries;
using Microsoft.EntityFrameworkCore;
using StdUnit.Zero.Shared;

namespace MeldeRo.Traces.DAL.Impl;

public interface ITraceInfoQryHandler
{
    Task<PagedList<TraceInfoShortInfo>> QueryAsync(QryTraceInfoList qry);

    Task<TraceInfo?> QueryAsync(QryTraceInfoDetailsById qry);

    Task<TraceInfo?> QueryAsync(QryTraceInfoDetailsWithPIN qry);
}

public class TraceInfoQryHandler : ITraceInfoQryHandler
{
    private readonly TracesDbContext _db;

    public TraceInfoQryHandler(TracesDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// A null filter is skipped and both filters must hold when given; rows are ordered by id, and
    /// PageIndex is counted from 1.
    /// </summary>
    public Task<PagedList<TraceInfoShortInfo>> QueryAsync(QryTraceInfoList qry)
        => _db.TraceInfos
            .Where(t => qry.Id == null || t.Id == qry.Id)
            .Where(t => qry.PIN == null || t.PIN == qry.PIN)
            .OrderBy(t => t.Id)
            .Select(t => new TraceInfoShortInfo(t.Id, t.PIN, t.ProductCode, t.BomCode, t.ProductLineCode))
            .ToPagedListAsync(qry.PageIndex, qry.PageSize);

    public Task<TraceInfo?> QueryAsync(QryTraceInfoDetailsById qry)
        => Details.FirstOrDefaultAsync(t => t.Id == qry.Id);

    /// <summary>
    /// Takes the first trace with that PIN; BindPin refuses a PIN another trace holds.
    /// </summary>
    public Task<TraceInfo?> QueryAsync(QryTraceInfoDetailsWithPIN qry)
        => Details.FirstOrDefaultAsync(t => t.PIN == qry.PIN);

    /// <summary>
    /// Both Includes are needed so callers see and can edit the full lists.
    /// </summary>
    private IQueryable<TraceInfo> Details => _db.TraceInfos.Include(t => t.BomItems).Include(t => t.ProcItems);
}
