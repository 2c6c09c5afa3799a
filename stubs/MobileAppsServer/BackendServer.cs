// Stand-in for the Azure Mobile Apps backend: /tables/{table} over in-memory tables and /.auth/login/aad.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MobileAppsServer
{
    public static class BackendServer
    {
        // Starts a backend in this process, e.g. StartAsync("http://127.0.0.1:0"); app.Urls holds the bound address.
        public static async Task<WebApplication> StartAsync(string url)
        {
            var app = Build(new[] { "--urls", url });
            await app.StartAsync();
            return app;
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var tables = new Tables();

            var group = app.MapGroup("/tables");
            group.AddEndpointFilter(async (context, next) =>
                context.HttpContext.Request.Headers.ContainsKey("ZUMO-API-VERSION")
                    ? await next(context)
                    : Results.BadRequest("ZUMO-API-VERSION header required"));
            // Every matching row comes back in one response, while the real backend returns query
            // results in pages.
            group.MapGet("/{table}", (string table, HttpRequest request) => tables.Read(table, request.Query["$filter"]));
            group.MapPost("/{table}", async (string table, HttpRequest request) =>
                tables.Insert(table, (JsonObject)await JsonNode.ParseAsync(request.Body)));
            group.MapMethods("/{table}/{id}", new[] { "PATCH" }, async (string table, string id, HttpRequest request) =>
                tables.Update(table, id, IfMatch(request), (JsonObject)await JsonNode.ParseAsync(request.Body)));
            group.MapDelete("/{table}/{id}", (string table, string id, HttpRequest request) =>
                tables.Delete(table, id, IfMatch(request)));

            app.MapPost("/.auth/login/aad", async (HttpRequest request) =>
            {
                string oid;
                try
                {
                    var token = (string)(await JsonNode.ParseAsync(request.Body))["access_token"];
                    var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
                    payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                    oid = (string)JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["oid"];
                }
                catch (Exception)
                {
                    return Results.Unauthorized();
                }
                var answer = new JsonObject
                {
                    ["authenticationToken"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                    ["user"] = new JsonObject { ["userId"] = "sid:" + oid }
                };
                return Json(answer, 200);
            });
            return app;
        }

        static string IfMatch(HttpRequest request)
        {
            var value = request.Headers.IfMatch.ToString().Trim().Trim('"');
            return value == "" || value == "*" ? null : value;
        }

        static IResult Json(JsonNode node, int status)
        {
            return Results.Content(node.ToJsonString(), "application/json", Encoding.UTF8, status);
        }

        class Tables
        {
            /// <summary>
            /// Tables live only in memory for the life of the app. Any table name is created on
            /// first use and matched without regard to case, while a real backend answers only for
            /// tables it has configured and stores their rows in a database.
            /// </summary>
            readonly Dictionary<string, List<JsonObject>> tables = new Dictionary<string, List<JsonObject>>(StringComparer.OrdinalIgnoreCase);
            long counter;

            List<JsonObject> Rows(string table)
            {
                if (!tables.TryGetValue(table, out var rows))
                    tables[table] = rows = new List<JsonObject>();
                return rows;
            }

            void Stamp(JsonObject row)
            {
                row["version"] = Convert.ToBase64String(BitConverter.GetBytes(++counter));
                row["updatedAt"] = DateTime.UtcNow.ToString("o");
            }

            public IResult Read(string table, string filter)
            {
                lock (tables)
                {
                    var result = new JsonArray();
                    foreach (var row in Rows(table))
                        if (Matches(row, filter))
                            result.Add(row.DeepClone());
                    return Json(result, 200);
                }
            }

            public IResult Insert(string table, JsonObject item)
            {
                lock (tables)
                {
                    var id = (string)item["id"];
                    if (string.IsNullOrEmpty(id))
                        item["id"] = Guid.NewGuid().ToString();
                    var existing = Rows(table).Find(r => (string)r["id"] == (string)item["id"]);
                    if (existing != null)
                        return Json(existing, 409);
                    item["createdAt"] = DateTime.UtcNow.ToString("o");
                    Stamp(item);
                    Rows(table).Add(item);
                    return Json(item, 201);
                }
            }

            public IResult Update(string table, string id, string ifMatch, JsonObject changes)
            {
                lock (tables)
                {
                    var row = Rows(table).Find(r => (string)r["id"] == id);
                    if (row == null)
                        return Results.NotFound();
                    if (ifMatch != null && ifMatch != (string)row["version"])
                        return Json(row, 412);
                    foreach (var change in changes)
                        if (change.Key != "id" && change.Key != "version" && change.Key != "createdAt" && change.Key != "updatedAt")
                            row[change.Key] = change.Value?.DeepClone();
                    Stamp(row);
                    return Json(row, 200);
                }
            }

            public IResult Delete(string table, string id, string ifMatch)
            {
                lock (tables)
                {
                    var row = Rows(table).Find(r => (string)r["id"] == id);
                    if (row == null)
                        return Results.NotFound();
                    if (ifMatch != null && ifMatch != (string)row["version"])
                        return Json(row, 412);
                    Rows(table).Remove(row);
                    return Json(row, 200);
                }
            }

            // $filter: conditions "Prop eq 'text'" / "Prop eq 3" / "Prop eq null" joined by "and".
            static bool Matches(JsonObject row, string filter)
            {
                if (string.IsNullOrEmpty(filter))
                    return true;
                // Only conditions of the form name eq literal, joined by and, are understood. Text
                // the pattern does not match is passed over, so such a filter keeps every row it
                // does not contradict, while the real backend evaluates the full OData $filter
                // syntax.
                foreach (Match condition in Regex.Matches(filter, @"(\w+) eq ('(?:[^']|'')*'|[^\s)]+)"))
                {
                    row.TryGetPropertyValue(condition.Groups[1].Value, out var value);
                    if (Literal(value) != condition.Groups[2].Value)
                        return false;
                }
                return true;
            }

            // The row's value written as an OData literal.
            static string Literal(JsonNode value)
            {
                if (value == null)
                    return "null";
                if (value.GetValueKind() == JsonValueKind.String)
                    return "'" + ((string)value).Replace("'", "''") + "'";
                return value.ToJsonString();
            }
        }
    }
}
