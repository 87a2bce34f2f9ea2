// Stand-in for the ABH Ticket web API ({EndPointEntorno}/{TenantId}/api/v1/Ticket/...): expenses and their images,
// users, companies per user, categories, payment methods, cost centres, and values per field (client, project),
// on in-memory data loaded from ticket-data.json beside this file. Errors answer {title, errors}, as the callers read them.
#nullable enable
using System.Text.Json.Nodes;

static class TicketApi
{
    public static void Map(WebApplication app)
    {
        JsonObject data = JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "ticket-data.json")))!.AsObject();
        // The example expenses carry "days_ago" so that they fall in the last days whenever the stand-in starts.
        foreach (JsonNode? expense in data["expenses"]!.AsArray())
        {
            expense!["date"] = DateTime.Today.AddDays(-(int)expense["days_ago"]!).ToString("yyyy-MM-dd'T'HH:mm:ss");
        }
        JsonArray values = data["values"]!.AsArray();
        var api = app.MapGroup("/{tenant}/api/v1/Ticket");

        api.MapGet("/GetExpenses", (string? status, DateTime? date_min, DateTime? date_max) =>
        {
            lock (data)
            {
                var found = data["expenses"]!.AsArray().Where(e =>
                    (string.IsNullOrEmpty(status) || (int)e!["status_id"]! == int.Parse(status)) &&
                    (date_min == null || DateTime.Parse((string)e!["date"]!) >= date_min) &&
                    (date_max == null || DateTime.Parse((string)e!["date"]!) <= date_max));
                return Data(found);
            }
        });
        api.MapGet("/GetExpense/{id}", (string id) => One(data, "expenses", e => (string)e["id"]! == id, "id", $"Expense {id} not found."));
        api.MapGet("/GetExpenseImage/{remoteUri}", (string remoteUri) =>
        {
            string? image = (string?)data["images"]![Uri.UnescapeDataString(remoteUri)];
            return image == null ? Error(404, "Image not found.", "remoteUri", remoteUri) : Results.Text(image);
        });

        api.MapGet("/GetUsers", () => All(data, "users"));
        api.MapGet("/GetMyUser", () => One(data, "users", u => (int)u["id"]! == (int)data["my_user_id"]!, "id", "User not found."));
        api.MapGet("/GetUser/{id}", (string id) => One(data, "users", u => u["id"]!.ToString() == id, "id", $"User {id} not found."));
        api.MapGet("/GetUserCompanies/{userId}", (string userId) =>
        {
            JsonArray? ids = data["user_companies"]![userId]?.AsArray();
            if (ids == null) return Error(404, $"User {userId} not found.", "userId", userId);
            var companies = data["companies"]!.AsArray().Where(c => ids.Any(i => (int)i! == (int)c!["id"]!));
            return Data(companies);
        });
        api.MapGet("/GetCategories", () => All(data, "categories"));
        api.MapGet("/GetPaymentMethods", () => All(data, "payment_methods"));
        api.MapGet("/GetCostCenters", () => All(data, "cost_centers"));

        api.MapGet("/GetValues/{fieldId}", (string fieldId) =>
        {
            if (!Field(data, fieldId)) return Error(404, $"Field {fieldId} not found.", "fieldId", fieldId);
            lock (data) return Data(values.Where(v => (string)v!["field"]! == fieldId));
        });
        api.MapGet("/GetValue/{companyId}/{fieldId}/{id}", (string companyId, string fieldId, string id) =>
            WithValue(data, companyId, fieldId, id, v => v));
        api.MapPost("/CreateValue/{fieldId}", (string fieldId, JsonObject body) =>
        {
            if (!Field(data, fieldId)) return Error(404, $"Field {fieldId} not found.", "fieldId", fieldId);
            IResult? invalid = Invalid(data, body);
            if (invalid != null) return invalid;
            lock (data)
            {
                var value = new JsonObject
                {
                    ["id"] = values.Select(v => (int)v!["id"]!).DefaultIfEmpty(0).Max() + 1,
                    ["company_id"] = int.Parse((string)body["companyId"]!),
                    ["field"] = fieldId,
                    ["label"] = (string)body["label"]!,
                    ["value"] = (string)body["value"]!,
                    ["active"] = true,
                    ["global"] = true,
                };
                values.Add(value);
                return Results.Json(new JsonObject { ["data"] = value.DeepClone() });
            }
        });
        api.MapPut("/UpdateValue/{companyId}/{fieldId}/{id}", (string companyId, string fieldId, string id, JsonObject body) =>
            Invalid(data, body) ?? WithValue(data, companyId, fieldId, id, v =>
            {
                v["company_id"] = int.Parse((string)body["companyId"]!);
                v["label"] = (string)body["label"]!;
                v["value"] = (string)body["value"]!;
                return v;
            }));
        api.MapPatch("/ActiveValue/{companyId}/{fieldId}/{id}", (string companyId, string fieldId, string id) =>
            WithValue(data, companyId, fieldId, id, v => { v["active"] = true; return v; }));
        api.MapPatch("/DisableValue/{companyId}/{fieldId}/{id}", (string companyId, string fieldId, string id) =>
            WithValue(data, companyId, fieldId, id, v => { v["active"] = false; return v; }));
        api.MapDelete("/DeleteValue/{companyId}/{fieldId}/{id}", (string companyId, string fieldId, string id) =>
            WithValue(data, companyId, fieldId, id, v => { values.Remove(v); return null; }));
    }

    static IResult Data(IEnumerable<JsonNode?> items) =>
        Results.Json(new JsonObject { ["data"] = new JsonArray(items.Select(i => i!.DeepClone()).ToArray()) });

    static IResult All(JsonObject data, string list)
    {
        lock (data) return Data(data[list]!.AsArray());
    }

    static IResult One(JsonObject data, string list, Func<JsonNode, bool> match, string field, string notFound)
    {
        lock (data)
        {
            JsonNode? item = data[list]!.AsArray().FirstOrDefault(i => match(i!));
            return item == null ? Error(404, notFound, field, notFound) : Results.Json(new JsonObject { ["data"] = item.DeepClone() });
        }
    }

    static bool Field(JsonObject data, string fieldId) => data["fields"]!.AsArray().Any(f => (string)f! == fieldId);

    // The value of that company and field, changed by change; a null from change answers true (deleted).
    static IResult WithValue(JsonObject data, string companyId, string fieldId, string id, Func<JsonNode, JsonNode?> change)
    {
        lock (data)
        {
            JsonNode? value = data["values"]!.AsArray().FirstOrDefault(v =>
                v!["id"]!.ToString() == id && (string)v["field"]! == fieldId && v["company_id"]!.ToString() == companyId);
            if (value == null) return Error(404, $"Value {id} of field {fieldId} not found in company {companyId}.", "id", id);
            JsonNode? changed = change(value);
            return changed == null ? Results.Text("true") : Results.Json(new JsonObject { ["data"] = changed.DeepClone() });
        }
    }

    static IResult? Invalid(JsonObject data, JsonObject body)
    {
        var errors = new JsonObject();
        foreach (string key in new[] { "label", "value", "companyId" })
        {
            if (string.IsNullOrEmpty((string?)body[key])) errors[key] = new JsonArray($"The {key} field is required.");
        }
        if (errors.Count == 0 && !data["companies"]!.AsArray().Any(c => c!["id"]!.ToString() == (string)body["companyId"]!))
        {
            errors["companyId"] = new JsonArray($"Company {body["companyId"]} not found.");
        }
        return errors.Count == 0 ? null : Results.Json(new JsonObject { ["title"] = "One or more validation errors occurred.", ["errors"] = errors }, statusCode: 400);
    }

    static IResult Error(int status, string title, string field, string message) =>
        Results.Json(new JsonObject { ["title"] = title, ["errors"] = new JsonObject { [field] = new JsonArray(message) } }, statusCode: status);
}
