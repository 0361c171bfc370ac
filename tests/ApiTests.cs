/*
 * Runs the host's own Program in memory and drives the trace and recipe API over HTTP. Each test
 * gets its own instance and thus a new SQLite file, so ids start over and the seeded recipe, items
 * and process values get the known ids 1 and 2. A test API key is configured and sent with every
 * request. Replies are read as JSON with camel-case names, and a refusal carries errorCode and
 * errorMessage.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace MeldeRo.Traces.Tests;

/// <summary>Each test runs the host's own Program over a fresh SQLite file, called with a test key.</summary>
public class ApiTests
{
    /// <summary>
    /// The ApiKeys:test-key setting maps the key test-key to the account tester, which the API key
    /// handler reads; the Guid file name keeps each test's database apart.
    /// </summary>
    private readonly HttpClient _client = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
        .UseSetting("ConnectionStrings:Traces", $"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}")
        .UseSetting("ApiKeys:test-key", "tester")).CreateClient();

    public ApiTests() => _client.DefaultRequestHeaders.Add("X-Api-Key", "test-key");

    /// <summary>
    /// The body is parsed whatever the status code, so a refusal is read from its errorCode.
    /// </summary>
    private async Task<JsonElement> Post(string action, object body)
        => await (await _client.PostAsJsonAsync("/api/" + action, body)).Content.ReadFromJsonAsync<JsonElement>();

    private Task<JsonElement> Trace(string action, object body) => Post("traces/TraceInfo/" + action, body);

    private Task<JsonElement> Recipe(string action, object body) => Post("recipes/BomRecipes/" + action, body);

    private Task<JsonElement> Get(string action) => _client.GetFromJsonAsync<JsonElement>("/api/" + action);

    /// <summary>
    /// Null on a successful reply.
    /// </summary>
    private static string? ErrorCode(JsonElement resp) => resp.GetProperty("errorCode").GetString();

    private static JsonElement Data(JsonElement resp, string name) => resp.GetProperty("data").GetProperty(name);

    /// <summary>
    /// Joins one property of each element with commas; JsonElement.ToString gives a string's value
    /// and the raw text of numbers, objects and arrays, and an empty array gives an empty string.
    /// </summary>
    private static string Values(JsonElement items, string name) => string.Join(",", items.EnumerateArray().Select(i => i.GetProperty(name).ToString()));

    /// <summary>Recipe R1 (M1, M2); a trace on it with PIN1, a BOM item and a process value "T" at S1/A1 and at S2/A2.</summary>
    private async Task<string> SeedAsync()
    {
        await Recipe("Add", new { code = "R1" });
        // In the fresh database the recipe has id 1, and M1 and M2 get item ids 1 and 2.
        await Recipe("AddItem", new { bomRecipeId = 1, code = "M1" });
        await Recipe("AddItem", new { bomRecipeId = 1, code = "M2" });
        var id = Data(await Trace("AddTraceInfoMain", new { productCode = "P", bomCode = "R1", productLineCode = "L" }), "id").GetString()!;
        // The PIN must be bound before AddProcItem, which finds the trace by PIN.
        await Trace("BindPin", new { traceInfoId = id, pin = "PIN1" });
        // The loop gives BOM items 1 (M1 at S1/A1) and 2 (M2 at S2/A2), and process values 1 and 2
        // with key T at the same places.
        foreach (var (s, a, m) in new[] { ("S1", "A1", "M1"), ("S2", "A2", "M2") })
        {
            await Trace("AddBomItem", new { traceInfoId = id, stationCode = s, activityCode = a, bomItemCode = m, sku = "K", consumption = 1 });
            await Trace("AddProcItem", new { pin = "PIN1", station = s, activityCode = a, key = "T", value = 1, deleteExisting = false });
        }
        return id;
    }

    [Fact]
    public async Task Recipes_ArePagedFoundAndTheirItemsRemoved()
    {
        await SeedAsync();
        await Recipe("Add", new { code = "R2" });
        // Page 2 with size 1 over R1 and R2, ordered by id, holds R2 alone while the total counts
        // both.
        var page = await Get("recipes/BomRecipes/Pages?current=2&pageSize=1");
        Assert.Equal(("R2", 2), (Values(page.GetProperty("data"), "code"), page.GetProperty("total").GetInt32()));
        // Without paging arguments, the reply is expected on page 1 with size 10.
        page = await Get("recipes/BomRecipes/Pages");
        Assert.Equal((1, 10), (page.GetProperty("current").GetInt32(), page.GetProperty("pageSize").GetInt32()));

        Assert.Equal("M1,M2", Values(Data(await Get("recipes/BomRecipes/Find?id=1"), "items"), "code"));
        // Item id 1 is M1, so only M2 remains.
        Assert.Equal("M2", Values(Data(await Recipe("RemoveBomItem", new { bomRecipeId = 1, itemId = 1 }), "items"), "code"));
    }

    [Fact]
    public async Task Recipes_RefuseDuplicatesAndMissingOnes()
    {
        await SeedAsync();
        Assert.Equal("409", ErrorCode(await Recipe("Add", new { code = "R1" })));
        Assert.Equal("409", ErrorCode(await Recipe("AddItem", new { bomRecipeId = 1, code = "M1" })));
        // Recipe 9 does not exist, so the item is refused with 404 before any duplicate check.
        Assert.Equal("404", ErrorCode(await Recipe("AddItem", new { bomRecipeId = 9, code = "M3" })));
        Assert.Equal("404", ErrorCode(await Recipe("RemoveBomItem", new { bomRecipeId = 1, itemId = 9 })));
        Assert.Equal("指定ID的BOM不存在：9", (await Get("recipes/BomRecipes/Find?id=9")).GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task Traces_AreFoundFilteredByStationAndActivityAndPaged()
    {
        var id = await SeedAsync();
        var all = await Get($"traces/TraceInfo/Find?id={id}");
        Assert.Equal(("M1,M2", "S1,S2"), (Values(Data(all, "bomItems"), "bomItemCode"), Values(Data(all, "procItems"), "station")));
        var s2 = await Get("traces/TraceInfo/FindByPin?pin=PIN1&stationCode=S2");
        Assert.Equal(("M2", "S2"), (Values(Data(s2, "bomItems"), "bomItemCode"), Values(Data(s2, "procItems"), "station")));
        // Station and activity are ANDed: no item is at S1/A2 nor at S2/A1.
        foreach (var none in new[] { await Get($"traces/TraceInfo/Find?id={id}&stationCode=S1&activityCode=A2"), await Get("traces/TraceInfo/FindByPin?pin=PIN1&stationCode=S2&activityCode=A1") })
            Assert.Equal("", Values(Data(none, "bomItems"), "id") + Values(Data(none, "procItems"), "id"));
        // Expects the not-found format filled with the key in its PIN= form.
        Assert.Equal("指定的追溯信息不存在：PIN=X", (await Get("traces/TraceInfo/FindByPin?pin=X")).GetProperty("errorMessage").GetString());
        Assert.Equal("404", ErrorCode(await Get($"traces/TraceInfo/Find?id={Guid.NewGuid()}")));

        await Trace("AddTraceInfoMain", new { productCode = "P", bomCode = "R1", productLineCode = "L" });
        var page = await Get("traces/TraceInfo/Pages");
        // The second trace has no PIN, which makes the total 2 on the default page.
        Assert.Equal((2, 1, 10), (page.GetProperty("total").GetInt32(), page.GetProperty("current").GetInt32(), page.GetProperty("pageSize").GetInt32()));
        Assert.Equal(id, Values((await Get("traces/TraceInfo/Pages?pin=PIN1")).GetProperty("data"), "id"));
        Assert.Equal("PIN1", Values((await Get($"traces/TraceInfo/Pages?id={id}")).GetProperty("data"), "pin"));
    }

    [Fact]
    public async Task Traces_NeedTheirBomAndTakeOnlyItsMaterials()
    {
        var id = await SeedAsync();
        Assert.Equal("404", ErrorCode(await Trace("AddTraceInfoMain", new { productCode = "P", bomCode = "R9", productLineCode = "L" })));
        // M1 belongs to R1, so it is taken again at a new station S3 with no duplicate check.
        var added = await Trace("AddBomItemUsingPIN", new { pin = "PIN1", stationCode = "S3", activityCode = "A3", bomItemCode = "M1", sku = "K", consumption = 2 });
        Assert.Equal("S1,S2,S3", Values(Data(added, "bomItems"), "station"));
        Assert.Equal("400", ErrorCode(await Trace("AddBomItem", new { traceInfoId = id, stationCode = "S", activityCode = "A", bomItemCode = "M9", sku = "K", consumption = 1 })));
        // An unknown trace gets 404, not 400, because the recipe check needs a loaded trace.
        Assert.Equal("404", ErrorCode(await Trace("AddBomItem", new { traceInfoId = Guid.NewGuid(), stationCode = "S", activityCode = "A", bomItemCode = "M1", sku = "K", consumption = 1 })));
    }

    [Fact]
    public async Task Traces_BomItemsAreUpdatedAndRemoved()
    {
        var id = await SeedAsync();
        var updated = Data(await Trace("UpdateBomItem", new { pin = "PIN1", stationCode = "S2", activityCode = "A2", bomItemCode = "M2", sku = "K2", consumption = 4 }), "bomItems");
        // Only the S2/A2/M2 item changes: the first keeps SKU K, and the second gets K2 and
        // consumption 4.
        Assert.Equal(("K,K2", 4m), (Values(updated, "sku"), updated[1].GetProperty("consumption").GetDecimal()));
        // S1/A1 holds M1, so no item matches M2 there.
        Assert.Equal("404", ErrorCode(await Trace("UpdateBomItem", new { pin = "PIN1", stationCode = "S1", activityCode = "A1", bomItemCode = "M2", sku = "K", consumption = 1 })));

        Assert.Equal("M2", Values(Data(await Trace("RemoveBomItem", new { traceInfoId = id, bomItemId = 1 }), "bomItems"), "bomItemCode"));
        Assert.Equal("404", ErrorCode(await Trace("RemoveBomItem", new { traceInfoId = id, bomItemId = 1 })));
    }

    [Fact]
    public async Task Traces_ProcessValuesAreReplacedUpdatedAndRemoved()
    {
        var id = await SeedAsync();
        // No value has key U yet, so the flag removes nothing and the new value gets id 3.
        var added = await Trace("AddProcItem", new { pin = "PIN1", station = "S1", activityCode = "A1", key = "U", value = "x", deleteExisting = true });
        Assert.Equal("1,1,x", Values(Data(added, "procItems"), "value"));
        // The flag removes T at S1/A1 (id 1) and adds the new one as id 4, leaving 1 at S2, then x
        // and the object.
        var replaced = await Trace("AddProcItem", new { pin = "PIN1", station = "S1", activityCode = "A1", key = "T", value = new { v = 2 }, deleteExisting = true });
        Assert.Equal("""1,x,{"v":2}""", Values(Data(replaced, "procItems"), "value"));

        // Value 2 is T at S2; updating keeps its place and sets it to the array [3].
        var updated = await Trace("UpdateProcItem", new { traceInfoId = id, procItemId = 2, value = new[] { 3 } });
        Assert.Equal("""[3],x,{"v":2}""", Values(Data(updated, "procItems"), "value"));
        // Removing id 2 leaves values 3 and 4.
        Assert.Equal("3,4", Values(Data(await Trace("RemoveProcItem", new { traceInfoId = id, procItemId = 2 }), "procItems"), "id"));
        Assert.Equal("404", ErrorCode(await Trace("RemoveProcItem", new { traceInfoId = id, procItemId = 2 })));
        Assert.Equal("404", ErrorCode(await Trace("UpdateProcItem", new { traceInfoId = id, procItemId = 2, value = 1 })));
    }

    [Fact]
    public async Task Traces_PinsAreBoundOnceAndForcedButNeverShared()
    {
        var id = await SeedAsync();
        var other = Data(await Trace("AddTraceInfoMain", new { productCode = "P", bomCode = "R1", productLineCode = "L" }), "id").GetString();
        // The trace already holds PIN1, so a non-forced bind is refused.
        Assert.Equal("409", ErrorCode(await Trace("BindPin", new { traceInfoId = id, pin = "PIN2" })));
        // PIN1 belongs to the first trace, so the other one cannot take it.
        Assert.Equal("409", ErrorCode(await Trace("BindPin", new { traceInfoId = other, pin = "PIN1" })));
        Assert.Equal("PIN2", Data(await Trace("BindPin", new { traceInfoId = other, pin = "PIN2" }), "pin").GetString());
        // Forcing does not override the taken check: PIN2 now belongs to the other trace.
        Assert.Equal("409", ErrorCode(await Trace("ForceUpdatePin", new { traceInfoId = id, pin = "PIN2" })));
        Assert.Equal("PIN3", Data(await Trace("ForceUpdatePin", new { traceInfoId = id, pin = "PIN3" }), "pin").GetString());
    }

    [Fact]
    public async Task Host_RefusesCallersWithoutKeyAndServesTheFrontEndFiles()
    {
        _client.DefaultRequestHeaders.Remove("X-Api-Key");
        // Without a key and without a cookie no scheme authenticates, so the call is answered 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("/api/traces/TraceInfo/Pages")).StatusCode);
        _client.DefaultRequestHeaders.Add("X-Api-Key", "wrong");
        // An unknown key is treated like no key.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("/api/recipes/BomRecipes/Pages")).StatusCode);
        // The front-end file is expected as HTML even with the wrong key.
        Assert.Equal("text/html", (await _client.GetAsync("/mfe.stdunit.traces/index.html")).Content.Headers.ContentType?.MediaType);
    }
}
