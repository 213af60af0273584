// Stand-in menu server (see Program.cs): routes, in-memory store and realtime hub.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace TalriVel.Stubs.MenuServer;

public static class MenuServerApp
{
    /// <summary>Builds the server; the caller starts it (tests pass --urls http://127.0.0.1:0).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<MenuStore>();
        builder.Services.AddSingleton<PresenceStore>();
        builder.Services.AddHostedService<PresenceExpiry>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<MenuStore>();

        app.MapGet("api/health", () => Results.Json(new { status = "ok", database = "connected", version = "stub-1.0" }));
        app.MapGet("api/menus", () => Results.Json(store.Menus(includeDeleted: false)));
        app.MapGet("api/menus/sync", () => Results.Json(store.Menus(includeDeleted: true)));
        app.MapPost("api/menus", async (JsonObject body, IHubContext<EntityRealtimeHub> hub) =>
            await Reply(hub, store.SaveMenu(null, body)));
        app.MapPut("api/menus/{id:long}", async (long id, JsonObject body, IHubContext<EntityRealtimeHub> hub) =>
            await Reply(hub, store.SaveMenu(id, body)));
        app.MapDelete("api/menus/{id:long}", async (long id, long? expectedVersion, string? updatedDevice, IHubContext<EntityRealtimeHub> hub) =>
            await Reply(hub, store.DeleteMenu(id, expectedVersion, updatedDevice), noContent: true));
        app.MapGet("api/dishes", () => Results.Json(store.Dishes()));
        app.MapPost("api/dishes", (JsonObject body) => Results.Json(store.SaveDish(body)));
        app.MapGet("api/business-sync", (int? skip, int? take, DateTimeOffset? updatedAfter) =>
            Results.Json(store.BusinessRecords(skip ?? 0, take ?? int.MaxValue, updatedAfter)));
        app.MapPut("api/business-sync", async (JsonObject body, IHubContext<EntityRealtimeHub> hub) =>
            await Reply(hub, store.SaveBusinessRecord(body)));
        app.MapHub<EntityRealtimeHub>("/hubs/entity-realtime");
        return app;
    }

    /// <summary>Answers a write: 409 on a version mismatch, 404 for an unknown id, else the record; then tells every client the new version.</summary>
    private static async Task<IResult> Reply(IHubContext<EntityRealtimeHub> hub, WriteOutcome outcome, bool noContent = false)
    {
        if (outcome.Status == 409) return Results.Conflict(new { message = $"版本不一致：服务器当前版本 {outcome.CurrentVersion}。" });
        if (outcome.Status == 404) return Results.NotFound();
        await hub.Clients.All.SendAsync("EntityVersionChanged", outcome.Change!);
        return noContent ? Results.NoContent() : Results.Json(outcome.Record);
    }
}

public sealed record EntityVersionUpdate(string EntityType, Guid EntityId, long Version, string UpdatedDevice, DateTimeOffset UpdatedAt, bool IsDeleted);

public sealed record WriteOutcome(int Status, JsonObject? Record = null, EntityVersionUpdate? Change = null, long CurrentVersion = 0);

/// <summary>In-memory menus, dishes and business records; one lock keeps versions consistent.</summary>
public sealed class MenuStore
{
    private readonly object _gate = new();
    private readonly SortedDictionary<long, JsonObject> _menus = [];
    private readonly SortedDictionary<long, JsonObject> _dishes = [];
    private readonly List<JsonObject> _business = [];
    private long _nextId = 1;

    public JsonArray Menus(bool includeDeleted)
    {
        lock (_gate) return Copy(_menus.Values.Where(menu => includeDeleted || menu["isDeleted"]?.GetValue<bool>() != true));
    }

    public JsonArray Dishes()
    {
        lock (_gate) return Copy(_dishes.Values);
    }

    public JsonArray BusinessRecords(int skip, int take, DateTimeOffset? updatedAfter)
    {
        lock (_gate)
        {
            return Copy(_business
                .Where(record => updatedAfter is null || record["updatedAt"]!.GetValue<DateTimeOffset>() > updatedAfter)
                .OrderBy(record => record["updatedAt"]!.GetValue<DateTimeOffset>())
                .ThenBy(record => record["id"]!.GetValue<long>())
                .Skip(Math.Max(skip, 0)).Take(Math.Max(take, 0)));
        }
    }

    /// <summary>
    /// Creates (id null) or updates a menu. A create whose clientId is already stored updates that menu,
    /// so a client id stays unique; an update checks expectedVersion when the client sends one.
    /// </summary>
    public WriteOutcome SaveMenu(long? id, JsonObject body)
    {
        lock (_gate)
        {
            var clientId = Text(body, "clientId");
            var existing = id is { } key
                ? _menus.GetValueOrDefault(key)
                : _menus.Values.FirstOrDefault(menu => clientId is not null && Text(menu, "clientId") == clientId);
            if (id is not null && existing is null) return new WriteOutcome(404);
            var version = existing?["menuVersion"]?.GetValue<long>() ?? 0;
            if (id is not null && body["expectedVersion"] is JsonValue expected && expected.GetValue<long>() != version)
                return new WriteOutcome(409, CurrentVersion: version);
            var now = DateTimeOffset.UtcNow;
            var menu = (JsonObject)body.DeepClone();
            menu.Remove("expectedVersion");
            menu["id"] = existing?["id"]?.GetValue<long>() ?? _nextId++;
            menu["menuVersion"] = version + 1;
            menu["createdAt"] = existing?["createdAt"]?.DeepClone() ?? now;
            menu["updatedAt"] = now;
            menu["syncTime"] = now;
            menu["isDeleted"] = false;
            menu["items"] = new JsonArray((body["items"] as JsonArray ?? []).OfType<JsonObject>().Select(ToMenuItem).ToArray<JsonNode?>());
            _menus[menu["id"]!.GetValue<long>()] = menu;
            return new WriteOutcome(200, (JsonObject)menu.DeepClone(), Change("menus", menu, version + 1, false, now));
        }
    }

    /// <summary>Deletion keeps a tombstone with the version raised by one.</summary>
    public WriteOutcome DeleteMenu(long id, long? expectedVersion, string? updatedDevice)
    {
        lock (_gate)
        {
            if (!_menus.TryGetValue(id, out var menu)) return new WriteOutcome(404);
            var version = menu["menuVersion"]!.GetValue<long>();
            if (expectedVersion is not null && expectedVersion != version) return new WriteOutcome(409, CurrentVersion: version);
            var now = DateTimeOffset.UtcNow;
            menu["menuVersion"] = version + 1;
            menu["isDeleted"] = true;
            menu["updatedAt"] = now;
            menu["updatedDevice"] = updatedDevice;
            return new WriteOutcome(200, (JsonObject)menu.DeepClone(), Change("menus", menu, version + 1, true, now));
        }
    }

    /// <summary>Dishes are upserted by clientId, so a re-upload updates instead of duplicating.</summary>
    public JsonObject SaveDish(JsonObject body)
    {
        lock (_gate)
        {
            var clientId = Text(body, "clientId");
            var existing = _dishes.Values.FirstOrDefault(dish => clientId is not null && Text(dish, "clientId") == clientId);
            var dish = (JsonObject)body.DeepClone();
            dish["id"] = existing?["id"]?.GetValue<long>() ?? _nextId++;
            dish["name"] ??= body["dishName"]?.DeepClone();
            _dishes[dish["id"]!.GetValue<long>()] = dish;
            return (JsonObject)dish.DeepClone();
        }
    }

    /// <summary>Upsert by (category, clientId); recordVersion rises by one; a delete stays as a tombstone.</summary>
    public WriteOutcome SaveBusinessRecord(JsonObject body)
    {
        lock (_gate)
        {
            var category = Text(body, "category") ?? "";
            var clientId = Text(body, "clientId") ?? "";
            var existing = _business.FirstOrDefault(record => Text(record, "category") == category && Text(record, "clientId") == clientId);
            var version = existing?["recordVersion"]?.GetValue<long>() ?? 0;
            if (body["expectedVersion"] is JsonValue expected && expected.GetValue<long>() != version)
                return new WriteOutcome(409, CurrentVersion: version);
            var now = DateTimeOffset.UtcNow;
            var isDeleted = body["isDeleted"]?.GetValue<bool>() == true;
            var record = new JsonObject
            {
                ["id"] = existing?["id"]?.GetValue<long>() ?? _nextId++,
                ["clientId"] = clientId,
                ["category"] = category,
                ["payload"] = Text(body, "payload") ?? "{}",
                ["isDeleted"] = isDeleted,
                ["recordVersion"] = version + 1,
                ["updatedAt"] = now,
                ["updatedDevice"] = Text(body, "device") ?? Text(body, "updatedDevice"),
            };
            if (existing is not null) _business.Remove(existing);
            _business.Add(record);
            return new WriteOutcome(200, (JsonObject)record.DeepClone(), Change(category, record, version + 1, isDeleted, now));
        }
    }

    private JsonObject ToMenuItem(JsonObject item)
    {
        var dish = item["dishId"] is JsonValue dishId ? _dishes.GetValueOrDefault(dishId.GetValue<long>()) : null;
        return new JsonObject
        {
            ["id"] = _nextId++,
            ["clientId"] = item["clientId"]?.DeepClone(),
            ["dishName"] = dish?["name"]?.DeepClone() ?? item["dishName"]?.DeepClone() ?? "",
            ["category"] = item["category"]?.DeepClone(),
            ["dishCategory"] = dish?["category"]?.DeepClone(),
            ["sortOrder"] = item["sortOrder"]?.DeepClone() ?? 0,
            ["quantity"] = item["quantity"]?.DeepClone() ?? 1,
            ["unit"] = item["unit"]?.DeepClone(),
            ["notes"] = item["notes"]?.DeepClone(),
            ["annotation"] = item["annotation"]?.DeepClone(),
            ["mealType"] = item["mealType"]?.DeepClone(),
        };
    }

    private static EntityVersionUpdate Change(string entityType, JsonObject record, long version, bool isDeleted, DateTimeOffset at)
        => new(entityType, Guid.TryParse(Text(record, "clientId"), out var id) ? id : Guid.Empty, version,
            Text(record, "updatedDevice") ?? Text(record, "device") ?? "", at, isDeleted);

    private static string? Text(JsonObject node, string name) => node[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static JsonArray Copy(IEnumerable<JsonObject> items) => new(items.Select(item => (JsonNode?)item.DeepClone()).ToArray());
}
