/*
 * Reads recipes: a page of id and code pairs, or one recipe with its items, which is null when
 * absent.
 */
using MeldeRo.Traces.Core;
using MeldeRo.Traces.Shared.Queries;
using Microsoft.EntityFrameworkCore;
using StdUnit.Zero.Shared;

namespace MeldeRo.Traces.DAL.Impl;

public interface IBomRecipeQryHandler
{
    Task<PagedList<BomRecipeShortInfo>> QueryAsync(QryBomRecipeShortInfoList qry);

    Task<BomRecipe?> QueryAsync(int id);
}

public class BomRecipeQryHandler : IBomRecipeQryHandler
{
    private readonly TracesDbContext _db;

    public BomRecipeQryHandler(TracesDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Ordering by id keeps pages stable; with R1 and R2, page 2 of size 1 holds R2 with total 2.
    /// </summary>
    public Task<PagedList<BomRecipeShortInfo>> QueryAsync(QryBomRecipeShortInfoList qry)
        => _db.BomRecipes
            .OrderBy(r => r.Id)
            .Select(r => new BomRecipeShortInfo(r.Id, r.Code))
            .ToPagedListAsync(qry.Current, qry.PageSize);

    /// <summary>
    /// Including Items lets change callbacks check and edit the full list.
    /// </summary>
    public Task<BomRecipe?> QueryAsync(int id)
        => _db.BomRecipes.Include(r => r.Items).FirstOrDefaultAsync(r => r.Id == id);
}
