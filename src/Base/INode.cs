/*
 * A tree entry with child nodes and tags; its batches are listed by time span or found by id with
 * a time hint.
 */
namespace GallaTor.Adapter.Base
{
    using System;
    using System.Collections.Generic;

    public interface INode
    {
        long Id { get; }

        string Name { get; }

        IList<INode> Nodes { get; }

        IList<ITag> Tags { get; }

        IList<BatchInfo> GetActiveBatches(DateTime beginTime, DateTime endTime);

        BatchInfo GetBatchInfo(string batchId, DateTime hint);
    }
}
