/*
 * Immutable tag bound to the ITagIO that reads and writes it, exposed through ITag as a plain
 * object.
 */
namespace GallaTor.Adapter
{
    using Base;

    public sealed class Tag : ITag
    {
        public Tag(long id, string name, ITagIO tagIO)
        {
            this.Id = id;
            this.Name = name;
            this.TagIO = tagIO;
        }

        public long Id { get; }

        public string Name { get; }

        public object TagIO { get; }
    }
}
