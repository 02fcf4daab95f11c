/*
 * Shape of one batch as the server's JSON answer gives it, read by Client.GetBatches.
 */
namespace GallaTor.Adapter.API
{
    using System;

    public class Batch
    {
        public string BatchName { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }
    }
}
