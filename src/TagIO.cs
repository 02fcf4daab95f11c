/*
 * Serves one group of tags, each paired with its slot in the caller's arrays, with a single IApi
 * call. Ids logs the tags and lists their ids in group order. The server answers in that same
 * order, and Fill copies answer i into the slot of tag i. Writes go the other way: each tag's slot
 * is gathered into a compact array before sending. Slots not named in the group stay untouched, so
 * other groups can share the caller's array.
 */
namespace GallaTor.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Base;
    using API;
    using static Utils;

    /// <summary>
    /// Reads and writes tag data through the <see cref="IApi"/>, one call for all tags of a request.
    /// </summary>
    public class TagIO : ITagIO
    {
        private readonly IApi api;
        private readonly ILogger logger;

        public TagIO(IApi api, ILogger logger)
        {
            this.api = api;
            this.logger = logger;
        }

        public void ReadCurrentData(IList<(ITag, int)> tags, object[] data)
        {
            Fill(tags, data, this.api.GetCurrentValues(this.Ids(tags)));
        }

        public void ReadHistoricalData(IList<(ITag, int)> tags, object[][] data, DateTime begin, TimeSpan interval)
        {
            // data.Length sets how many rows are asked for, one per interval step from begin.
            var rows = this.api.GetHistoricalValues(this.Ids(tags), begin, interval, data.Length);
            for (var row = 0; row < data.Length; row++)
            {
                Fill(tags, data[row], rows[row]);
            }
        }

        public void ReadBatchData(IList<(ITag, int)> tags, object[] data, string batchId, DateTime hint)
        {
            Fill(tags, data, this.api.GetBatchValues(this.Ids(tags), batchId, hint));
        }

        public void ReadDiscreteData(IList<(ITag, int)> tags, object[][] data, string batchId, DateTime hint)
        {
            // With T as object[], each tag's slot receives that tag's whole sample array.
            Fill(tags, data, this.api.GetDiscreteValues(this.Ids(tags), batchId, hint));
        }

        public void WriteHistoricalData(IList<(ITag, int)> tags, object[][] data, DateTime begin, TimeSpan interval)
        {
            // Example: tags [(a,2),(b,0)] and row [x,y,z] send [z,x]. Row i stays the values at
            // begin + i*interval.
            var rows = data.Select(row => tags.Select(t => row[t.Item2]).ToArray()).ToArray();
            this.api.WriteHistoricalValues(this.Ids(tags), rows, begin, interval);
        }

        public void WriteBatchData(IList<(ITag, int)> tags, object[] data, string batchId, DateTime hint)
        {
            this.api.WriteBatchValues(this.Ids(tags), tags.Select(t => data[t.Item2]).ToArray(), batchId, hint);
        }

        /// <summary>
        /// CallerMemberName makes the log context name the public method, such as
        /// TagIO.ReadCurrentData.
        /// </summary>
        private long[] Ids(IList<(ITag, int)> tags, [CallerMemberName] string caller = null)
        {
            this.logger?.LogDebugMessage("TagIO." + caller, $"Tags {FormatTags(tags.Select(t => t.Item1).ToList())}");
            return tags.Select(t => t.Item1.Id).ToArray();
        }

        /// <summary>
        /// Puts the i-th value, answered for the i-th tag, into that tag's slot.
        /// </summary>
        private static void Fill<T>(IList<(ITag, int)> tags, T[] data, T[] values)
        {
            for (var i = 0; i < tags.Count; i++)
            {
                // An answer shorter than the group raises IndexOutOfRangeException here, after
                // earlier slots are already filled.
                data[tags[i].Item2] = values[i];
            }
        }
    }
}
