/*
 * Immutable name and time span of one batch, as INode.GetActiveBatches and GetBatchInfo return it.
 */
namespace GallaTor.Adapter.Base
{
    using System;

    public class BatchInfo
    {
        public BatchInfo(string name, DateTime beginTime, DateTime endTime)
        {
            this.Name = name;
            this.BeginTime = beginTime;
            this.EndTime = endTime;
        }

        public string Name { get; }

        public DateTime BeginTime { get; }

        public DateTime EndTime { get; }
    }
}
