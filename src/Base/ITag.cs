namespace GallaTor.Adapter.Base
{
    public interface ITag
    {
        long Id { get; }

        string Name { get; }

        /// <summary>
        /// The object that reads and writes this tag's data; tags sharing it are handled in one call.
        /// </summary>
        object TagIO { get; }
    }
}
