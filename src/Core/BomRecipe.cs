/*
 * Holds BOM recipes, each a code with its material items, and the business service that creates a
 * recipe and adds or removes items. An item change loads the recipe with its items through the
 * query handler and passes it, with a check-and-change callback, to BizError.ChangeAsync. That
 * call saves once, or returns the callback's error without saving. Duplicates are refused with
 * 409, and missing recipes or items with 404.
 */
using MeldeRo.Traces.DAL.Impl;
using Microsoft.EntityFrameworkCore;
using Microsoft.FSharp.Core;

namespace MeldeRo.Traces.Core;

public class BomRecipe
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public List<BomRecipeItem> Items { get; set; } = [];
}

public class BomRecipeItem
{
    /// <summary>
    /// Set by the database on save; in a fresh database the first items get 1 and 2 in order of
    /// insertion.
    /// </summary>
    public int Id { get; set; }
    /// <summary>The material code, which traces record as BomItemCode.</summary>
    public string Code { get; set; } = "";
}

public record Input_BomRecipe_AddMain(string Code);

public record Input_BomRecipe_AddItem(int BomRecipeId, string Code);

public record Input_BomRecipe_RemoveItem(int BomRecipeId, int ItemId);

public static class RecipeLocalizationDefines
{
    /// <summary>
    /// The single placeholder takes the recipe id, so id 9 yields a message ending in 9.
    /// </summary>
    public const string 指定ID的BOM不存在 = "指定ID的BOM不存在：{0}";
}

public interface IBomRecipeBiz
{
    Task<FSharpResult<BomRecipe, BizError>> AddBomRecipeAsync(Input_BomRecipe_AddMain input);

    Task<FSharpResult<BomRecipe, BizError>> AddBomRecipeItemAsync(Input_BomRecipe_AddItem input);

    Task<FSharpResult<BomRecipe, BizError>> RemoveBomRecipeItemAsync(Input_BomRecipe_RemoveItem input);
}

public class BomRecipeBiz : IBomRecipeBiz
{
    private readonly TracesDbContext _db;
    private readonly IBomRecipeQryHandler _qryHandler;

    public BomRecipeBiz(TracesDbContext db, IBomRecipeQryHandler qryHandler)
    {
        _db = db;
        _qryHandler = qryHandler;
    }

    public async Task<FSharpResult<BomRecipe, BizError>> AddBomRecipeAsync(Input_BomRecipe_AddMain input)
    {
        // An existing code returns 409 before anything is added.
        if (await _db.BomRecipes.AnyAsync(r => r.Code == input.Code))
            return FSharpResult<BomRecipe, BizError>.NewError(new BizError("409", $"BOM编码已存在：{input.Code}"));

        var recipe = new BomRecipe { Code = input.Code };
        _db.BomRecipes.Add(recipe);
        await _db.SaveChangesAsync();
        return FSharpResult<BomRecipe, BizError>.NewOk(recipe);
    }

    public async Task<FSharpResult<BomRecipe, BizError>> AddBomRecipeItemAsync(Input_BomRecipe_AddItem input)
        => await ChangeAsync(input.BomRecipeId, r =>
        {
            // Only this recipe's own items are checked, so the same material may sit in several
            // recipes.
            if (r.Items.Any(i => i.Code == input.Code))
                return new BizError("409", $"BOM中已有该物料：{input.Code}");
            r.Items.Add(new BomRecipeItem { Code = input.Code });
            return null;
        });

    /// <summary>
    /// RemoveAll returns the count removed; zero gives 404, otherwise the item leaves the tracked
    /// list and the save deletes it.
    /// </summary>
    public async Task<FSharpResult<BomRecipe, BizError>> RemoveBomRecipeItemAsync(Input_BomRecipe_RemoveItem input)
        => await ChangeAsync(input.BomRecipeId, r =>
            r.Items.RemoveAll(i => i.Id == input.ItemId) == 0 ? new BizError("404", $"BOM中不存在该物料：{input.ItemId}") : null);

    /// <summary>
    /// A missing recipe comes back null, which ChangeAsync turns into 404 without calling the
    /// change.
    /// </summary>
    private async Task<FSharpResult<BomRecipe, BizError>> ChangeAsync(int id, Func<BomRecipe, BizError?> change)
        => await BizError.ChangeAsync(_db, await _qryHandler.QueryAsync(id), string.Format(RecipeLocalizationDefines.指定ID的BOM不存在, id), change);
}
