namespace GallaTor.Adapter
{
    using System;
    using System.Collections.Generic;
    using Base;

    /// <summary>
    /// Reads and writes the data of many tags at once. Each tag comes with its slot in <c>data</c>.
    /// </summary>
    public interface ITagIO
    {
        void ReadCurrentData(IList<(ITag, int)> tags, object[] data);

        void ReadHistoricalData(IList<(ITag, int)> tags, object[][] data, DateTime begin, TimeSpan interval);

        void ReadBatchData(IList<(ITag, int)> tags, object[] data, string batchId, DateTime hint);

        void ReadDiscreteData(IList<(ITag, int)> tags, object[][] data, string batchId, DateTime hint);

        void WriteHistoricalData(IList<(ITag, int)> tags, object[][] data, DateTime begin, TimeSpan interval);

        void WriteBatchData(IList<(ITag, int)> tags, object[] data, string batchId, DateTime hint);
    }
}
