namespace GallaTor.Adapter.API
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The calls made to the process-data server. Value calls take many tag ids and answer in their order.
    /// </summary>
    public interface IApi : IDisposable
    {
        /// <returns>The node with its direct children, or <c>null</c> when no node has that id.</returns>
        Node GetNodeFromId(long id);

        /// <returns>A root holding the paths found, or <c>null</c> when none is found.</returns>
        Node GetRootFromPaths(IList<string> paths);

        IList<Batch> GetBatches(string nodeName, long nodeId, DateTime begin, DateTime end);

        object[] GetCurrentValues(long[] ids);

        /// <returns>A row of values per time <c>begin + i*interval</c>.</returns>
        object[][] GetHistoricalValues(long[] ids, DateTime begin, TimeSpan interval, int count);

        void WriteHistoricalValues(long[] ids, object[][] rows, DateTime begin, TimeSpan interval);

        object[] GetBatchValues(long[] ids, string batchId, DateTime hint);

        void WriteBatchValues(long[] ids, object[] values, string batchId, DateTime hint);

        /// <returns>Per tag, the samples taken during the batch.</returns>
        object[][] GetDiscreteValues(long[] ids, string batchId, DateTime hint);
    }
}
