/*
 * Builds a live connection to a server API and the node tree that callers browse and read through.
 * Create loads the configuration, picks a logger, opens an HTTP client, checks the server version,
 * then turns the configured node paths into nodes whose tags all share one TagIO. Tree building
 * uses two recursions: ConstructNodeTree walks the skeleton returned for the configured paths, and
 * BuildNode loads each endpoint's full subtree from the server by id. The read and write methods
 * check array sizes, group tags by TagIO and pass each group the caller's indexes, so results land
 * in the caller's arrays. The connection owns the API client, which Dispose releases once, and
 * forwards its own logging calls to the logger.
 */
namespace GallaTor.Adapter
{
    using System;
    using System.Collections.Generic;
    using Base;
    using API;
    using System.Linq;
    using System.Diagnostics;
    using static Utils;

    public class Connection : IConnection, ILogger
    {
        /// <summary>
        /// Guards Dispose(bool) so the client is released at most once, however often Dispose is
        /// called.
        /// </summary>
        private bool isDisposed;
        private ILogger logger;
        /// <summary>
        /// The API client this connection owns; only Dispose(bool) releases it.
        /// </summary>
        private IApi api;

        /// <summary>
        /// Stores the parts as given, with no validation and no server calls; Create is the method
        /// that connects and builds the node list passed in here.
        /// </summary>
        public Connection(Configuration configuration, ILogger logger, IApi api, IList<INode> nodes)
        {
            this.logger = logger;
            this.api = api;
            this.Configuration = configuration;
            this.Nodes = nodes;
        }

        public Configuration Configuration { get; }

        /// <summary>
        /// Reads or creates the service <see cref="Configuration"/>, instantiates the <see cref="ILogger"/> and
        /// the <see cref="Client"/>, validates the connection, parses configured nodes and returns a <see cref="Connection"/>.
        /// </summary>
        /// <param name="configurationName">Name of the service configuration to load, or <c>null</c> to use the default name.</param>
        /// <returns>A <see cref="Connection"/> ready for use with self-service access for all configured nodes and their inferior ones.</returns>
        public static Connection Create(string configurationName)
        {
            var configuration = Configuration.LoadOrCreate(configurationName);
            // The logger is made first so the client and every later step can report progress and
            // failures.
            var logger = CreateLogger(configuration);
            logger?.LogInfoMessage("Connection.Create", $"Configuration loaded\n{configuration}");

            var apiclient = new Client(
                Client.MakeHttpClient(configuration.ServerUri, configuration.UserName, configuration.Password),
                logger);

            // Until the Connection is returned nothing else owns the client, so any failure below
            // disposes it here before the exception is rethrown unchanged.
            try
            {
                // First server round trip; if it fails, Create stops before any node is built.
                var serverVersion = apiclient.GetServerVersion();
                logger?.LogInfoMessage("Connection.Create", "Connected to server: " + serverVersion);

                // A single TagIO is passed to every tag built below, so CollectTagIOs normally
                // puts all of a request's tags into one group.
                var tagIO = new TagIO(apiclient, logger);

                var nodes = BuildNodes(configuration.NodePaths, apiclient, logger, tagIO);

                return new Connection(configuration, logger, apiclient, nodes);
            }
            catch
            {
                apiclient.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Constructs a tree of <see cref="INode"/> representing the node passed in with the specified <paramref name="nodeId"/>.
        /// The root <see cref="INode"/> contained in the tree is named as per the specified <paramref name="nodeName"/> parameter.
        /// <remarks>Returns <c>null</c> if the specified node id does not refer to a node.</remarks>
        /// </summary>
        /// <param name="nodeId">The unique identifier of the node to build a node tree for.</param>
        /// <param name="nodeName">The name of the root node of the tree.</param>
        /// <returns>The root <see cref="INode"/> instance containing the node tree representing the node matching the specified <paramref name="nodeId"/>.</returns>
        internal static INode BuildNode(IApi api, ILogger logger, ITagIO tagIO, long nodeId, string nodeName, ref int numNodes)
        {
            // A null result or a non-node id returns null, which callers treat as "skip this
            // child".
            var apiNode = api.GetNodeFromId(nodeId);
            if (apiNode == null || !apiNode.IsNode) return null;

            var nodes = new List<INode>();
            var tags = new List<ITag>();

            // A child can be both a node and a tag; it is then added as a sub node and also as a
            // tag with a ".Value" suffix, e.g. child "Pump" gives node "Pump" and tag
            // "Pump.Value".
            foreach (var child in apiNode.Children)
            {
                if (child.IsNode)
                {
                    var localChildNode = BuildNode(api, logger, tagIO, child.Id, child.Name, ref numNodes);
                    if (localChildNode != null)
                    {
                        nodes.Add(localChildNode);
                        // The counter is passed by ref, so every recursion level adds to one total
                        // of descendant nodes, excluding the root; a root with two child nodes
                        // that each have one child ends with numNodes = 4.
                        numNodes++;
                    }
                }

                if (child.IsTag)
                {
                    tags.Add(new Tag(
                        child.Id,
                        child.IsNode ? child.Name + ".Value" : child.Name,
                        tagIO));
                }
            }

            // Nodes built here keep the api so they can query batches, unlike the skeleton nodes
            // from ConstructNodeTree.
            return new Node(api, nodeId, nodeName, nodes, tags, logger);
        }

        /// <summary>
        /// Constructs a list of <see cref="INode"/> with the tree of each configured node to process.
        /// </summary>
        /// <param name="nodePaths">A list of node paths from the configuration.</param>
        /// <returns>A list of nodes with their associated tree structures.</returns>
        internal static IList<INode> BuildNodes(
            IList<string> nodePaths,
            IApi api,
            ILogger logger,
            ITagIO tagIO)
        {
            try
            {
                // Using default path of /System if node paths are not configured.
                if (nodePaths.Count == 0) nodePaths.Add("/System");

                // When the list was empty, the "/System" default was added to the caller's list
                // itself, not to a copy.
                logger?.LogInfoMessage("Connection.BuildNodes", $"Processing configured node paths:\n{string.Join("\n", nodePaths)}");
                // One root is requested for all paths together; a null root makes
                // ConstructNodeTree return null, which is reported below as an
                // EnumerationException.
                var apiNode = api.GetRootFromPaths(nodePaths);

                var tree = ConstructNodeTree(apiNode, api, logger, tagIO);

                if (tree == null)
                {
                    throw new EnumerationException("Failed to enumerate node tree, none of the configured node paths were found");
                }

                // Only the root's children are returned; the root wrapper itself is not part of
                // the result.
                return tree.Nodes ?? new List<INode>();
            }
            catch (Exception ex)
            {
                // Logged here because Create's handler only disposes the client; the exception is
                // rethrown unchanged.
                logger?.LogErrorMessage("Connection.BuildNodes", $"Initialization failed:\n{ex}");
                throw;
            }
        }

        /// <summary>
        /// Walks the path skeleton: a node that already has children in the returned tree is
        /// descended locally, and every other child is treated as an endpoint whose full subtree
        /// BuildNode fetches from the server. Returns null only when apiNode or api is null.
        /// </summary>
        internal static INode ConstructNodeTree(API.Node apiNode, IApi api, ILogger logger, ITagIO tagIO)
        {
            if (apiNode == null || api == null) return null;

            var nodes = new List<INode>();

            foreach (var child in apiNode.Children)
            {
                if (child.IsNode && child.Children.Count > 0)
                {
                    var localChildNode = ConstructNodeTree(child, api, logger, tagIO);
                    if (localChildNode != null)
                    {
                        nodes.Add(localChildNode);
                    }
                }
                else
                {
                    // A fresh counter for each endpoint, so the log line reports that subtree's
                    // own count of descendant nodes.
                    int numNodes = 0;
                    // Tag children also go through BuildNode; one that is not also a node returns
                    // null and is dropped.
                    var localChildNode = BuildNode(api, logger, tagIO, child.Id, child.Name, ref numNodes);
                    if (localChildNode != null)
                    {
                        nodes.Add(localChildNode);
                        logger?.LogInfoMessage(
                            "Connection.ConstructParentTree",
                            $"Processing node '{localChildNode.Name}' completed. Added with a total of {numNodes} descendant sub nodes.");
                    }
                }
            }

            // Skeleton nodes get a null api and no tags, so their batch lookups return an empty
            // list or null.
            return new Node(null, apiNode.Id, apiNode.Name, nodes, new List<ITag>(), logger);
        }

        /// <summary>
        /// Only the API client is released, and only when disposing is true; isDisposed is set
        /// either way so later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    var sw = Stopwatch.StartNew();
                    this.logger?.LogDebugMessage("Connection.Dispose", "Closing connection...");

                    this.api?.Dispose();

                    sw.Stop();
                    this.logger?.LogInfoMessage("Connection.Dispose", $"Connection closed, elapsed time {sw.ElapsedMilliseconds} ms");
                }

                this.isDisposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The local machine's UTC clock, not the server's time.
        /// </summary>
        public DateTime CurrentTime => DateTime.UtcNow;

        public IList<INode> Nodes { get; }

        /// <summary>
        /// data[i] receives the value for tags[i]; each TagIO gets (tag, index) pairs so it fills
        /// the matching slots. A failure is logged with the tag list and rethrown, and slots filled
        /// by earlier groups keep their values.
        /// </summary>
        public void ReadCurrentData(IList<ITag> tags, object[] data)
        {
            if (tags == null) throw new ArgumentNullException(nameof(tags));
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length != tags.Count) throw new ArgumentException($"{nameof(tags)} and {nameof(data)} must have the same length");

            try
            {
                foreach (var (io, tagIndexes) in CollectTagIOs(tags))
                {
                    io.ReadCurrentData(tagIndexes, data);
                }
            }
            catch (Exception ex)
            {
                this.logger?.LogErrorMessage("Connection.ReadCurrentData", $"Failed for tags {FormatTags(tags)}:\n{ex}");
                throw;
            }
        }

        /// <summary>
        /// data is indexed by row first, then by tag. The row count is what the log reports as the
        /// number of observations.
        /// </summary>
        public void ReadHistoricalData(IList<ITag> tags, object[][] data, DateTime begin, TimeSpan interval)
        {
            if (tags == null) throw new ArgumentNullException(nameof(tags));
            if (data == null) throw new ArgumentNullException(nameof(data));
            // Every row must hold one slot per tag; an empty data array passes this check.
            if (data.Any(row => row.Length != tags.Count)) throw new ArgumentException($"{nameof(tags)} and {nameof(data)} must have the same length");

            try
            {
                foreach (var (io, tagIndexes) in CollectTagIOs(tags))
                {
                    io.ReadHistoricalData(tagIndexes, data, begin, interval);
                }
            }
            catch (Exception ex)
            {
                this.logger?.LogErrorMessage(
                    "Connection.ReadHistoricalData",
                    $"Failed for {data?.Length} observations, starting at {begin}, interval {interval}, tags {FormatTags(tags)}:\n{ex}");

                throw;
            }
        }

        /// <summary>
        /// Same index contract as ReadCurrentData, with batchId and hint handed unchanged to each
        /// TagIO group.
        /// </summary>
        public void ReadBatchData(IList<ITag> tags, object[] data, string batchId, DateTime hint)
        {
            if (tags == null) throw new ArgumentNullException(nameof(tags));
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length != tags.Count) throw new ArgumentException($"{nameof(tags)} and {nameof(data)} must have the same length");

            try
            {
                foreach (var (io, tagIndexes) in CollectTagIOs(tags))
                {
                    io.ReadBatchData(tagIndexes, data, batchId, hint);
                }
            }
            catch (Exception ex)
            {
                this.logger?.LogErrorMessage("Connection.ReadBatchData", $"Failed for batch {batchId}, hint {hint}, tags {FormatTags(tags)}:\n{ex}");
                throw;
            }
        }

        /// <summary>
        /// Here the outer array is indexed by tag, so its length must match the tag count, while
        /// the length of each inner array is not checked.
        /// </summary>
        public void ReadDiscreteData(IList<ITag> tags, object[][] data, string batchId, DateTime hint)
        {
            if (tags == null) throw new ArgumentNullException(nameof(tags));
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length != tags.Count) throw new ArgumentException($"{nameof(tags)} and {nameof(data)} must have the same length");


            try
            {
                foreach (var (io, tagIndexes) in CollectTagIOs(tags))
                {
                    io.ReadDiscreteData(tagIndexes, data, batchId, hint);
                }
            }
            catch (Exception ex)
            {
                this.logger?.LogErrorMessage("Connection.ReadDiscreteData", $"Failed for batch {batchId}, hint {hint}, tags {FormatTags(tags)}:\n{ex}");
                throw;
            }
        }

        /// <summary>
        /// Groups are written one after another; if a later group throws, writes already done by
        /// earlier groups are not undone.
        /// </summary>
        public void WriteHistoricalData(IList<ITag> tags, object[][] data, DateTime begin, TimeSpan interval)
        {
            if (tags == null) throw new ArgumentNullException(nameof(tags));
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Any(row => row.Length != tags.Count)) throw new ArgumentException($"{nameof(tags)} and {nameof(data)} must have the same length");

            try
            {
                foreach (var (io, tagIndexes) in CollectTagIOs(tags))
                {
                    io.WriteHistoricalData(tagIndexes, data, begin, interval);
                }
            }
            catch (Exception ex)
            {
                this.logger?.LogErrorMessage(
                    "Connection.WriteHistoricalData",
                    $"Failed for {data?.Length} observations, starting at {begin}, interval {interval}, tags {FormatTags(tags)}:\n{ex}");

                throw;
            }
        }

        /// <summary>
        /// One value per tag, matched by position, written per TagIO group with the same batchId
        /// and hint.
        /// </summary>
        public void WriteBatchData(IList<ITag> tags, object[] data, string batchId, DateTime hint)
        {
            if (tags == null) throw new ArgumentNullException(nameof(tags));
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length != tags.Count) throw new ArgumentException($"{nameof(tags)} and {nameof(data)} must have the same length");

            try
            {
                foreach (var (io, tagIndexes) in CollectTagIOs(tags))
                {
                    io.WriteBatchData(tagIndexes, data, batchId, hint);
                }
            }
            catch (Exception ex)
            {
                this.logger?.LogErrorMessage("Connection.WriteBatchData", $"Failed for batch {batchId}, hint {hint}, tags {FormatTags(tags)}:\n{ex}");
                throw;
            }
        }

        /// <summary>
        /// Groups tags by TagIO, keeping each tag's position in the caller's list, e.g. [a(io1),
        /// b(io2), c(io1)] gives io1 → [(a,0),(c,2)] and io2 → [(b,1)]. Null tags and tags without
        /// a TagIO are skipped, so their data slots are left untouched.
        /// </summary>
        private static IEnumerable<(ITagIO, IList<(ITag, int)>)> CollectTagIOs(IList<ITag> tags)
        {
            var map = new Dictionary<ITagIO, IList<(ITag, int)>>();

            // With a null list, tags?.Count is null, the lifted comparison is false and no groups
            // are produced.
            for (var tagIndex = 0; tagIndex < tags?.Count; tagIndex++)
            {
                var tag = tags[tagIndex];

                if (tag?.TagIO is ITagIO io)
                {
                    // Grouping relies on the TagIO's equality, so two distinct instances form two
                    // groups even if they reach the same server.
                    if (!map.TryGetValue(io, out var tagIndexes))
                    {
                        tagIndexes = new List<(ITag, int)>();
                        map.Add(io, tagIndexes);
                    }
                    tagIndexes.Add((tag, tagIndex));
                }
            }

            return map.Select(e => (e.Key, e.Value));
        }

        #region ILogger members

        /// <summary>
        /// Without a logger nothing is logged and ShouldLog reports false.
        /// </summary>
        public bool ShouldLog(LogLevel logLevel, LogOptions logOptions) => this.logger?.ShouldLog(logLevel, logOptions) ?? false;
        public void LogMessage(string context, string message, LogLevel logLevel, LogOptions logOptions) => this.logger?.LogMessage(context, message, logLevel, logOptions);

        #endregion

        /// <summary>
        /// UM3_SIMAPI_LOGGER_TARGET set to "console" in any letter case selects console logging;
        /// any other value, or no value, selects the file logger. Both get the configuration.
        /// </summary>
        private static ILogger CreateLogger(Configuration configuration)
        {
            var logTarget = System.Environment.GetEnvironmentVariable("UM3_SIMAPI_LOGGER_TARGET");

            if ("console".Equals(logTarget, StringComparison.OrdinalIgnoreCase))
            {
                return new ConsoleLogger(configuration);
            }

            return new FileLogger(configuration);
        }
    }
}
