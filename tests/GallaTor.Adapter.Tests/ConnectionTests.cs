/*
 * Runs the adapter end to end against the ApiServer, serving data.json on a loopback port. xUnit
 * makes a new instance per test, so each test gets its own server and temporary log file, and
 * Dispose releases both. Writes stay in that server's memory and do not reach other tests. Connect
 * writes a configuration named Tests for Connection.Create, so each test picks its own password
 * and node paths. Debug level is set so request logging reaches the file.
 */
namespace GallaTor.Adapter.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using ApiServer;
    using Base;
    using Microsoft.AspNetCore.Builder;
    using Newtonsoft.Json;
    using Xunit;

    /// <summary>
    /// Each test starts the replacement server on a free loopback port and connects through <see cref="Connection.Create"/>.
    /// </summary>
    public sealed class ConnectionTests : IDisposable
    {
        /// <summary>
        /// All test times are offsets from this UTC instant.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Port 0 lets the system choose a free port; server.Urls reports the one taken.
        /// </summary>
        private readonly WebApplication server = Server.Start("http://127.0.0.1:0", "data.json");
        /// <summary>
        /// GetTempFileName creates the file empty, which the console-logging test relies on when it
        /// checks the length is zero.
        /// </summary>
        private readonly string logFile = Path.GetTempFileName();

        public void Dispose()
        {
            // Dispose is synchronous in xUnit, so the async shutdown is waited on.
            this.server.DisposeAsync().AsTask().Wait();
            File.Delete(this.logFile);
        }

        [Fact]
        public void Create_BuildsTheTreesOfTheConfiguredPathsAndLogsToTheFile()
        {
            // One path is missing, yet Create still succeeds with the one that is found.
            using var connection = this.Connect("secret", "/System/Plant/Area1", "/System/Missing");

            // A configured path yields the chain from the root, System then Plant then Area1, one
            // child per level.
            var area1 = connection.Nodes.Single().Nodes.Single().Nodes.Single();
            Assert.Equal("Area1", area1.Name);
            Assert.Equal(new[] { "Temperature", "Pressure", "Reactor.Value" }, area1.Tags.Select(t => t.Name));
            Assert.Equal("Level", area1.Nodes.Single().Tags.Single().Name);
            var log = File.ReadAllText(this.logFile);
            Assert.Contains("Connected to server: 1.0 (stand-in)", log);
            // The password must not reach the log, even with debug logging on.
            Assert.DoesNotContain("secret", log);
        }

        [Fact]
        public void Create_WithoutConfiguredPaths_BuildsSystem()
        {
            using var connection = this.Connect("secret");

            // With no paths configured, the test expects the configuration to fall back to
            // /System.
            Assert.Equal(new[] { "/System" }, connection.Configuration.NodePaths);
            Assert.Equal(new[] { "Area1", "Area2" }, connection.Nodes.Single().Nodes.Single().Nodes.Select(n => n.Name));
        }

        [Fact]
        public void Create_Fails_WhenNoConfiguredPathIsFoundOrThePasswordIsWrong()
        {
            Assert.Throws<EnumerationException>(() => this.Connect("secret", "/Missing"));
            // The server rejects the credentials with 401, which surfaces as HttpRequestException
            // with that status.
            var ex = Assert.Throws<HttpRequestException>(() => this.Connect("wrong"));
            Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
            // The failed Create calls are expected to leave no established connection to the
            // server's port.
            var port = new Uri(this.server.Urls.First()).Port;
            Assert.DoesNotContain(
                IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(),
                c => c.RemoteEndPoint.Port == port && c.State == TcpState.Established);
        }

        [Fact]
        public void ReadCurrentData_PutsEachNewestValueIntoTheTagsSlot()
        {
            using var connection = this.Connect("secret");
            var tags = Area1(connection).Tags;
            var data = new object[3];

            // Order differs from the node's, and a null entry is included: tags[1] goes to slot 0,
            // tags[0] to slot 2, and slot 1 stays null.
            connection.ReadCurrentData(new[] { tags[1], null, tags[0] }, data);

            Assert.Equal(new object[] { 1.2, null, 23.5 }, data);
        }

        [Fact]
        public void ReadHistoricalData_GivesARowPerInterval()
        {
            using var connection = this.Connect("secret");
            var data = Enumerable.Range(0, 4).Select(i => new object[2]).ToArray();

            // Four rows at hourly steps from T0-1h: T0-1h, T0, T0+1h and T0+2h. The first row is
            // null because neither tag has a sample that early.
            connection.ReadHistoricalData(Area1(connection).Tags.Take(2).ToList(), data, T0.AddHours(-1), TimeSpan.FromHours(1));

            Assert.Equal(new[] { new object[] { null, null }, new object[] { 20.5, 1.0 }, new object[] { 21.0, 1.0 }, new object[] { 22.5, 1.2 } }, data);
        }

        [Fact]
        public void WriteHistoricalData_IsReadBack()
        {
            using var connection = this.Connect("secret");
            var area1 = Area1(connection);
            // The two tags sit on different nodes, the child's Level and Area1's Reactor.Value, so
            // one write spans two nodes.
            var tags = new[] { area1.Nodes[0].Tags[0], area1.Tags[2] };
            var written = new[] { new object[] { 0.5, 40.0 }, new object[] { 0.6, 41.0 } };

            // Rows land at T0-1d and T0-1d+1min and are read back at the same times.
            connection.WriteHistoricalData(tags, written, T0.AddDays(-1), TimeSpan.FromMinutes(1));
            var read = new[] { new object[2], new object[2] };
            connection.ReadHistoricalData(tags, read, T0.AddDays(-1), TimeSpan.FromMinutes(1));

            Assert.Equal(written, read);
        }

        [Fact]
        public void ReadBatchData_GivesTheBatchValues_AndRaisesForAnUnknownBatch()
        {
            using var connection = this.Connect("secret");
            var tags = Area1(connection).Tags.Take(2).ToList();
            var data = new object[2];

            connection.ReadBatchData(tags, data, "B-101", T0.AddHours(-1));

            Assert.Equal(new object[] { 21.7, 1.1 }, data);
            // An unknown batch makes the server answer 404, raised as HttpRequestException.
            var ex = Assert.Throws<HttpRequestException>(() => connection.ReadBatchData(tags, data, "B-999", T0));
            Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
        }

        [Fact]
        public void WriteBatchData_IsReadBack()
        {
            using var connection = this.Connect("secret");
            var tags = Area1(connection).Tags.Take(2).ToList();

            // Only the second tag is written, so the first tag's stored value for B-102 must come
            // back unchanged.
            connection.WriteBatchData(tags.Skip(1).ToList(), new object[] { 1.3 }, "B-102", T0);
            var data = new object[2];
            connection.ReadBatchData(tags, data, "B-102", T0);

            Assert.Equal(new object[] { 22.9, 1.3 }, data);
        }

        [Fact]
        public void ReadDiscreteData_GivesTheSamplesOfTheBatch()
        {
            using var connection = this.Connect("secret");
            var data = new object[2][];

            // Each slot gets its own array, and the lengths differ per tag: three samples, then
            // two.
            connection.ReadDiscreteData(Area1(connection).Tags.Take(2).ToList(), data, "B-101", T0.AddHours(-1));

            Assert.Equal(new[] { new object[] { 20.5, 21.0, 22.5 }, new object[] { 1.0, 1.2 } }, data);
        }

        [Fact]
        public void Data_OfAnotherLengthThanTheTags_IsRejected()
        {
            using var connection = this.Connect("secret");
            var tags = Area1(connection).Tags;

            // Three tags against two slots must raise ArgumentException, as must historical rows
            // of uneven length.
            Assert.Throws<ArgumentException>(() => connection.ReadCurrentData(tags, new object[2]));
            Assert.Throws<ArgumentException>(() => connection.WriteHistoricalData(tags, new[] { new object[3], new object[2] }, T0, TimeSpan.FromHours(1)));
        }

        [Fact]
        public void GetActiveBatches_GivesTheOverlappingBatchesByStart_AndNoneOnAPathNode()
        {
            using var connection = this.Connect("secret", "/System/Plant/Area1");
            var system = connection.Nodes.Single();
            var area1 = system.Nodes.Single().Nodes.Single();

            // Batches come ordered by start. Starting at T0+2.5h, B-101 no longer overlaps, so it
            // ends before then.
            Assert.Equal(new[] { "B-101", "B-102" }, area1.GetActiveBatches(T0, T0.AddDays(1)).Select(b => b.Name));
            Assert.Equal(new[] { "B-102" }, area1.GetActiveBatches(T0.AddHours(2.5), T0.AddDays(1)).Select(b => b.Name));
            // System is a node on a configured path; it yields no batches and no batch info.
            Assert.Empty(system.GetActiveBatches(T0, T0.AddDays(1)));
            Assert.Null(system.GetBatchInfo("B-101", T0));
        }

        [Fact]
        public void GetBatchInfo_FindsTheBatchFromTheHint_OrNull()
        {
            using var connection = this.Connect("secret");
            var area1 = Area1(connection);

            Assert.Equal(T0.AddHours(3), area1.GetBatchInfo("B-102", T0).BeginTime);
            // A hint after B-101 has ended finds nothing, as the previous test's overlap results
            // show.
            Assert.Null(area1.GetBatchInfo("B-101", T0.AddHours(3)));
            Assert.Null(area1.GetBatchInfo("B-999", T0));
        }

        [Fact]
        public void Connection_LogsToTheConsole_WhenTargetIsConsole_AndDisposeClosesIt()
        {
            var output = new StringWriter();
            var standardOutput = Console.Out;
            // Both the variable and Console.Out are process-wide, so the finally block restores
            // them for the other tests.
            Environment.SetEnvironmentVariable("UM3_SIMAPI_LOGGER_TARGET", "Console");
            Console.SetOut(output);
            try
            {
                var connection = this.Connect("secret");
                Assert.True((DateTime.UtcNow - connection.CurrentTime).Duration() < TimeSpan.FromMinutes(1));
                connection.Dispose();

                Assert.Contains("Connection closed", output.ToString());
                // After Dispose, calls raise ObjectDisposedException, though the node tree can
                // still be walked.
                Assert.Throws<ObjectDisposedException>(() => connection.ReadCurrentData(Area1(connection).Tags, new object[3]));
                // With console logging chosen, nothing reaches the log file.
                Assert.Equal(0, new FileInfo(this.logFile).Length);
            }
            finally
            {
                Console.SetOut(standardOutput);
                Environment.SetEnvironmentVariable("UM3_SIMAPI_LOGGER_TARGET", null);
            }
        }

        /// <summary>
        /// Index 0 rather than Single, because without configured paths Plant holds both Area1 and
        /// Area2.
        /// </summary>
        private static INode Area1(Connection connection) => connection.Nodes.Single().Nodes.Single().Nodes[0];

        /// <summary>
        /// Writes the configuration where <see cref="Configuration.LoadOrCreate"/> reads it and connects with it.
        /// </summary>
        private Connection Connect(string password, params string[] nodePaths)
        {
            var configuration = new Configuration
            {
                ServerUri = this.server.Urls.First(),
                UserName = "operator",
                Password = password,
                NodePaths = nodePaths.ToList(),
                LogLevel = LogLevel.Debug,
                LogFile = this.logFile,
            };
            // Stored where Configuration.LoadOrCreate looks, as Tests.json, which is why Create
            // gets the name Tests.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Tests.json"), JsonConvert.SerializeObject(configuration));
            return Connection.Create("Tests");
        }
    }
}
