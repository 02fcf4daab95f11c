// Stand-in for the process-data server, which cannot be had here. It serves the protocol that the
// adapter's Client speaks from a JSON data file, checks one user and password, and keeps writes in
// memory while it runs. Start: dotnet run --project stubs/ApiServer -- <url> <data file>
namespace ApiServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    public record Sample(DateTime Time, object Value);

    public record BatchData(string BatchName, DateTime StartDate, DateTime EndDate, Dictionary<long, object> Values);

    /// <summary>
    /// An entry of the tree: a node when it has children, a tag when it has samples, or both.
    /// </summary>
    public record Item(long Id, string Name, List<Item> Children, List<Sample> Samples, List<BatchData> Batches)
    {
        public bool IsNode => this.Children != null;

        public bool IsTag => this.Samples != null;
    }

    public record Data(string Version, string UserName, string Password, List<Item> Nodes);

    public record ValueRequest(long[] Ids, DateTime Begin, TimeSpan Interval, int Count, string Batch, DateTime Hint, object[][] Rows, object[] Values);

    public record PathNode(long Id, string Name, bool IsNode, bool IsTag, List<PathNode> Children);

    public static class Server
    {
        public static void Main(string[] args) => Start(args[0], args[1]).WaitForShutdown();

        /// <summary>
        /// Starts serving <paramref name="dataFile"/> at <paramref name="url"/>; port 0 takes a free one, see <c>Urls</c>.
        /// </summary>
        public static WebApplication Start(string url, string dataFile)
        {
            var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), JsonSerializerOptions.Web);
            var items = new Dictionary<long, Item>();
            var parents = new Dictionary<long, Item>();
            void Index(Item parent, Item item)
            {
                items[item.Id] = item;
                parents[item.Id] = parent;
                item.Children?.ForEach(child => Index(item, child));
            }

            data.Nodes.ForEach(node => Index(null, node));

            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            var app = builder.Build();

            var credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data.UserName}:{data.Password}"));
            // One request at a time, so that writes and reads of the samples never overlap.
            var gate = new SemaphoreSlim(1);
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers.Authorization != credentials)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                await gate.WaitAsync();
                try
                {
                    await next(context);
                }
                catch (BadHttpRequestException ex)
                {
                    context.Response.StatusCode = ex.StatusCode;
                }
                finally
                {
                    gate.Release();
                }
            });

            object Head(Item item) => new { item.Id, item.Name, item.IsNode, item.IsTag };

            // The batch of that name on the node holding the tag, overlapping the time from the hint up to now.
            BatchData FindBatch(long tagId, string name, DateTime hint) =>
                parents[tagId]?.Batches?.FirstOrDefault(b => b.BatchName == name && b.StartDate <= DateTime.UtcNow && b.EndDate >= hint)
                ?? throw new BadHttpRequestException($"No batch '{name}' for tag {tagId}", StatusCodes.Status404NotFound);

            // The last sample at or before the time, null before the first.
            object ValueAt(long tagId, DateTime time) => items[tagId].Samples.LastOrDefault(s => s.Time <= time)?.Value;

            app.MapGet("/version", () => Results.Json(data.Version));

            app.MapGet("/nodes/{id}", (long id) => items.TryGetValue(id, out var item)
                ? Results.Json(new { item.Id, item.Name, item.IsNode, item.IsTag, Children = (item.Children ?? []).Select(Head) })
                : Results.NotFound());

            app.MapPost("/nodes/paths", (string[] paths) =>
            {
                var root = new PathNode(0, null, true, false, []);
                foreach (var path in paths)
                {
                    var found = new List<Item>();
                    var level = data.Nodes;
                    foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var item = level?.FirstOrDefault(i => i.Name == segment);
                        if (item == null)
                        {
                            found = null;
                            break;
                        }

                        found.Add(item);
                        level = item.Children;
                    }

                    var node = root;
                    foreach (var item in found ?? [])
                    {
                        var next = node.Children.FirstOrDefault(c => c.Id == item.Id);
                        if (next == null)
                        {
                            node.Children.Add(next = new PathNode(item.Id, item.Name, item.IsNode, item.IsTag, []));
                        }

                        node = next;
                    }
                }

                return Results.Json(root.Children.Count > 0 ? root : null);
            });

            app.MapGet("/nodes/{id}/batches", (long id, DateTime begin, DateTime end) =>
                items.TryGetValue(id, out var item)
                    ? Results.Json((item.Batches ?? []).Where(b => b.StartDate <= end && b.EndDate >= begin).Select(b => new { b.BatchName, b.StartDate, b.EndDate }))
                    : Results.NotFound());

            app.MapPost("/values/current", (ValueRequest r) => r.Ids.Select(id => items[id].Samples.LastOrDefault()?.Value));

            app.MapPost("/values/history", (ValueRequest r) =>
                Enumerable.Range(0, r.Count).Select(i => r.Ids.Select(id => ValueAt(id, r.Begin + (i * r.Interval)))));

            app.MapPost("/values/history/write", (ValueRequest r) =>
            {
                for (var i = 0; i < r.Rows.Length; i++)
                {
                    var time = r.Begin + (i * r.Interval);
                    for (var j = 0; j < r.Ids.Length; j++)
                    {
                        var samples = items[r.Ids[j]].Samples;
                        samples.RemoveAll(s => s.Time == time);
                        samples.Add(new Sample(time, r.Rows[i][j]));
                        samples.Sort((a, b) => a.Time.CompareTo(b.Time));
                    }
                }
            });

            app.MapPost("/values/batch", (ValueRequest r) =>
                r.Ids.Select(id => FindBatch(id, r.Batch, r.Hint).Values.GetValueOrDefault(id)).ToList());

            app.MapPost("/values/batch/write", (ValueRequest r) =>
            {
                for (var j = 0; j < r.Ids.Length; j++)
                {
                    FindBatch(r.Ids[j], r.Batch, r.Hint).Values[r.Ids[j]] = r.Values[j];
                }
            });

            app.MapPost("/values/discrete", (ValueRequest r) => r.Ids.Select(id =>
            {
                var batch = FindBatch(id, r.Batch, r.Hint);
                return items[id].Samples.Where(s => s.Time >= batch.StartDate && s.Time <= batch.EndDate).Select(s => s.Value);
            }).ToList());

            app.Start();
            return app;
        }
    }
}
