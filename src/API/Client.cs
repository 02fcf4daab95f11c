/*
 * Maps each IApi call to one blocking HTTP request through Send. Send serializes an optional body
 * to JSON, checks the status and reads the answer with Newtonsoft.Json. Value calls post the ids
 * with their time or batch arguments as an anonymous object, so the JSON property names are the C#
 * names as written: ids, begin, interval, count, batch, hint, rows and values. Routes are relative
 * and resolve against the BaseAddress that MakeHttpClient sets. Dispose disposes the HttpClient
 * passed in, so this client owns it.
 */
namespace GallaTor.Adapter.API
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using Base;
    using Newtonsoft.Json;

    /// <summary>
    /// Speaks JSON over HTTP with the process-data server.
    /// </summary>
    public class Client : IApi
    {
        private readonly HttpClient httpClient;
        /// <summary>
        /// May be null; every use goes through ?. because the logging extensions dereference the
        /// logger.
        /// </summary>
        private readonly ILogger logger;

        public Client(HttpClient httpClient, ILogger logger)
        {
            this.httpClient = httpClient;
            this.logger = logger;
        }

        /// <summary>
        /// Makes an <see cref="HttpClient"/> for the server at <paramref name="serverUri"/> with Basic authentication.
        /// </summary>
        public static HttpClient MakeHttpClient(string serverUri, string userName, string password)
        {
            var httpClient = new HttpClient { BaseAddress = new Uri(serverUri) };
            // Basic credentials are the base64 of the UTF-8 bytes of user:password; user a with
            // password b gives a:b, which encodes to YTpi.
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}"));
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            return httpClient;
        }

        public string GetServerVersion() => this.Send<string>(HttpMethod.Get, "version");

        /// <summary>
        /// An unknown id comes back as 404, which is turned into null as IApi promises; every other
        /// error status still raises.
        /// </summary>
        public Node GetNodeFromId(long id) => this.Send<Node>(HttpMethod.Get, $"nodes/{id}", notFoundIsNull: true);

        public Node GetRootFromPaths(IList<string> paths) => this.Send<Node>(HttpMethod.Post, "nodes/paths", paths);

        public IList<Batch> GetBatches(string nodeName, long nodeId, DateTime begin, DateTime end)
        {
            this.logger?.LogDebugMessage("Client.GetBatches", $"Batches of node '{nodeName}' from {begin:o} to {end:o}");
            return this.Send<List<Batch>>(
                HttpMethod.Get,
                $"nodes/{nodeId}/batches?begin={Uri.EscapeDataString(begin.ToString("o"))}&end={Uri.EscapeDataString(end.ToString("o"))}");
        }

        public object[] GetCurrentValues(long[] ids) => this.Send<object[]>(HttpMethod.Post, "values/current", new { ids });

        public object[][] GetHistoricalValues(long[] ids, DateTime begin, TimeSpan interval, int count)
            => this.Send<object[][]>(HttpMethod.Post, "values/history", new { ids, begin, interval, count });

        public void WriteHistoricalValues(long[] ids, object[][] rows, DateTime begin, TimeSpan interval)
            => this.Send<object>(HttpMethod.Post, "values/history/write", new { ids, begin, interval, rows });

        public object[] GetBatchValues(long[] ids, string batchId, DateTime hint)
            => this.Send<object[]>(HttpMethod.Post, "values/batch", new { ids, batch = batchId, hint });

        public void WriteBatchValues(long[] ids, object[] values, string batchId, DateTime hint)
            => this.Send<object>(HttpMethod.Post, "values/batch/write", new { ids, batch = batchId, hint, values });

        public object[][] GetDiscreteValues(long[] ids, string batchId, DateTime hint)
            => this.Send<object[][]>(HttpMethod.Post, "values/discrete", new { ids, batch = batchId, hint });

        /// <summary>
        /// Also ends the Basic credentials, since they live in the client's default headers.
        /// </summary>
        public void Dispose() => this.httpClient.Dispose();

        /// <summary>
        /// Sends a request with an optional JSON body and reads the JSON answer as <typeparamref name="T"/>.
        /// An error status raises; an answer that is not such JSON raises <see cref="InvalidResultException"/>.
        /// </summary>
        private T Send<T>(HttpMethod method, string route, object body = null, bool notFoundIsNull = false)
        {
            using var request = new HttpRequestMessage(method, route);
            // Without a body the request has no content, so GET routes send none.
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            // Synchronous Send blocks the calling thread until the answer headers arrive.
            using var response = this.httpClient.Send(request);
            // Logged before any status check, so failing calls appear in the debug log too.
            this.logger?.LogDebugMessage("Client.Send", $"{method} {route}: {(int)response.StatusCode}");
            if (notFoundIsNull && response.StatusCode == HttpStatusCode.NotFound)
            {
                return default;
            }

            // A non-success status raises HttpRequestException, carrying the status code (for
            // example 401 or 404).
            response.EnsureSuccessStatusCode();
            var json = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException ex)
            {
                // Only a parse failure is wrapped. A literal JSON null still deserializes, to
                // null, without raising.
                throw new InvalidResultException($"{method} {route} answered what is not the JSON asked for: {ex.Message}");
            }
        }
    }
}
