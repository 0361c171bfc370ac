/*
 * Exposes BOM recipe endpoints under the recipes area to authorized callers. Paged listing and
 * lookup by id go through the query handler, while adding a recipe, adding an item and removing an
 * item go through the business service. Each mutating action returns that service's result with
 * its error side converted to ErrorInfo.
 */
using MeldeRo.Traces.Core;
using MeldeRo.Traces.Shared.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using MeldeRo.Traces.DAL.Impl;
using Itminus.FSharpExtensions;
using StdUnit.Zero.Core;
using StdUnit.Zero.Shared;

namespace MeldeRo.Traces.WebApi.Controllers;

[ApiController]
[Route("api/[area]/[controller]/[action]")]
[Area("recipes")]
[Authorize]
public class BomRecipesController : ControllerBase {
    readonly IStringLocalizer<BomRecipesController> _localizer;
    readonly IBomRecipeQryHandler _qryHandler;
    readonly IBomRecipeBiz _bomRecipeBiz;

    public BomRecipesController(
        IStringLocalizer<BomRecipesController> localizer,
        IBomRecipeQryHandler qryHandler,
        IBomRecipeBiz bomRecipeBiz
    )
    {
        _localizer = localizer;
        _qryHandler = qryHandler;
        _bomRecipeBiz = bomRecipeBiz;
    }

    [HttpGet]
    public async Task<PagedResp<BomRecipeShortInfo>> Pages([FromQuery]QryBomRecipeShortInfoList input) {
        // A Current or PageSize of zero is treated as unset, so a request with neither set yields
        // page 1 with 10 items. Nonzero values, including negatives, pass through unchanged.
        input = input.Current == 0 ? input with { Current = 1 } : input;
        input = input.PageSize == 0 ? input with { PageSize = 10 } : input;

        var result = await _qryHandler.QueryAsync(input);

        return result.ToPagedResp();
    }

    [HttpGet]
    public async Task<Resp<BomRecipe>> FindAsync(int id) {
        var recipe = await _qryHandler.QueryAsync(id);
        // A missing recipe yields an error response coded "404" with a localized message that
        // includes the requested id.
        if (recipe is null)
            return ErrorInfo.MakeNew("404", _localizer[RecipeLocalizationDefines.指定ID的BOM不存在, id]);

        return recipe.ToSuccessfulResp();
    }

    [HttpPost]
    public async Task<Resp<BomRecipe>> AddAsync(Input_BomRecipe_AddMain input)
    {
        var r = await _bomRecipeBiz.AddBomRecipeAsync(input);

        return r.SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    public async Task<Resp<BomRecipe>> AddItemAsync(Input_BomRecipe_AddItem input)
    {
        var r = await _bomRecipeBiz.AddBomRecipeItemAsync(input);

        return r.SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    public async Task<Resp<BomRecipe>> RemoveBomItem(Input_BomRecipe_RemoveItem input)
    {
        var r = await _bomRecipeBiz.RemoveBomRecipeItemAsync(input);

        return r.SelectError(e => e.ToErrorInfo());
    }
}
