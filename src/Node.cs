namespace GallaTor.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using Base;

    using API;

    /// <summary>
    /// Represents a node with a unique <see cref="Id"/> and <see cref="Name"/>.
    /// </summary>
    public sealed class Node : INode
    {
        private ILogger logger;

        /// <summary>
        /// Instanitates a <see cref="Node"/> with a specific <see cref="IApi"/>,
        /// <see cref="Id"/>, <see cref="Name"/>, a list of <see cref="Nodes"/> and a list of <see cref="Tags"/>.
        /// </summary>
        /// <param name="api">The API to use when querying for data.</param>
        /// <param name="id">The node id.</param>
        /// <param name="name">The node name.</param>
        /// <param name="nodes">The list of nodes in inferior hierarchical position below this node.</param>
        /// <param name="tags">The list of tags contained within this node.</param>
        /// <param name="logger">An optional logger, use <c>null</c> to disable logging.</param>
        public Node(IApi api, long id, string name, IList<INode> nodes, IList<ITag> tags, ILogger logger)
        {
            this.logger = logger;
            this.Api = api;
            this.Id = id;
            this.Name = name;
            this.Nodes = nodes;
            this.Tags = tags;
        }

        /// <summary>
        /// Gets the API to use when querying for data.
        /// </summary>
        public IApi Api { get; }

        /// <summary>
        /// Gets the id of the <see cref="Node"/>
        /// </summary>
        public long Id { get; }

        /// <summary>
        /// Gets the name of this <see cref="Node"/>.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets a list of nodes in inferior hierarchical position below this node.
        /// </summary>
        public IList<INode> Nodes { get; }

        /// <summary>
        /// Gets a list of tags contained within this node.
        /// </summary>
        public IList<ITag> Tags { get; }

        /// <summary>
        /// Gets a list of <see cref="BatchInfo"/> containing active batches within the speicifed time frame including overlaps.
        /// </summary>
        /// <param name="beginTime">The begin time to base the lookup from.</param>
        /// <param name="endTime">The end time to base the lookup from.</param>
        /// <returns>A list of active <see cref="BatchInfo"/>.</returns>
        public IList<BatchInfo> GetActiveBatches(DateTime beginTime, DateTime endTime)
        {
            // Nodes built for configured path segments have no Api and report no batches.
            if (this.Api == null)
            {
                return new List<BatchInfo>();
            }

            var sw = Stopwatch.StartNew();
            try
            {
                // Batches are sorted by start time so callers get them in chronological order
                // whatever order the server returns them in.
                var retval = this.Api.GetBatches(Name, Id, beginTime, endTime)
                    .Select(MapTo)
                    .OrderBy(b => b.BeginTime)
                    .ToList();

                sw.Stop();

                this.logger?.LogDebugMessage(
                    "Node.GetActiveBatches",
                    $"Get active batches complete, elapsed time {sw.ElapsedMilliseconds} ms");

                return retval;
            }
            catch (Exception ex)
            {
                sw.Stop();

                this.logger?.LogErrorMessage(
                    "Node.GetActiveBatches",
                    $"Get active batches failed, elapsed time {sw.ElapsedMilliseconds} ms:\n{ex}");

                throw;
            }
        }

        /// <summary>
        /// Gets a <see cref="BatchInfo"/> containing active batches knowing a specific <paramref name="hint"/>
        /// </summary>
        /// <param name="batchId">The batch id.</param>
        /// <param name="hint">The datetime to use as a hint.</param>
        public BatchInfo GetBatchInfo(string batchId, DateTime hint)
        {
            if (this.Api == null)
            {
                return null;
            }

            var sw = Stopwatch.StartNew();
            try
            {
                // Searches batches from the hint up to now and takes the first one whose name
                // matches. A batch ending before the hint is only found if the server's overlap
                // rule includes it.
                var batch =
                MapTo(
                    this.Api.GetBatches(Name, Id, hint, DateTime.UtcNow).FirstOrDefault(b => b.BatchName == batchId)
                    );

                sw.Stop();

                this.logger?.LogDebugMessage(
                    "Node.GetBatchInfo",
                    $"Get active batches complete, elapsed time {sw.ElapsedMilliseconds} ms");

                return batch;
            }
            catch (Exception ex)
            {
                sw.Stop();

                this.logger?.LogErrorMessage(
                    "Node.GetBatchInfo",
                    $"Get active batches failed, elapsed time {sw.ElapsedMilliseconds} ms:\n{ex}");

                throw;
            }
        }

        /// <summary>
        /// Passes null through so a missing batch maps to a null BatchInfo.
        /// </summary>
        public static BatchInfo MapTo(Batch b)
        {
            if (b == null)
            {
                return null;
            }

            return new BatchInfo(b.BatchName, b.StartDate, b.EndDate);
        }

        /// <summary>
        /// Gets the representation of a <see cref="Node"/> as <see cref="string"/>.
        /// </summary>
        public override string ToString()
        {
            return $"Id: {this.Id}, Name: {Name}, Nodes count: {this.Nodes.Count}, Tags count: {this.Tags.Count}";
        }
    }
}
