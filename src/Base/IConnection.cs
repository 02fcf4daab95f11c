/*
 * A host reads and writes through this contract and disposes it when done. Nodes holds the
 * configured trees. Each Read or Write call pairs a tag list with data by position, so slot i
 * belongs to tag i. Historical data holds one such row per time step, and discrete data holds one
 * sample array per tag.
 */
namespace GallaTor.Adapter.Base
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A connection to a process-data server, holding the configured node trees.
    /// </summary>
    public interface IConnection : IDisposable
    {
        DateTime CurrentTime { get; }

        IList<INode> Nodes { get; }

        void ReadCurrentData(IList<ITag> tags, object[] data);

        void ReadHistoricalData(IList<ITag> tags, object[][] data, DateTime begin, TimeSpan interval);

        void ReadBatchData(IList<ITag> tags, object[] data, string batchId, DateTime hint);

        void ReadDiscreteData(IList<ITag> tags, object[][] data, string batchId, DateTime hint);

        void WriteHistoricalData(IList<ITag> tags, object[][] data, DateTime begin, TimeSpan interval);

        void WriteBatchData(IList<ITag> tags, object[] data, string batchId, DateTime hint);
    }
}
