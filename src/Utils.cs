namespace GallaTor.Adapter
{
    using System.Collections.Generic;
    using System.Linq;
    using Base;

    public static class Utils
    {
        /// <summary>
        /// Lists the tags by name and id, for log messages.
        /// </summary>
        public static string FormatTags(IList<ITag> tags)
        {
            return string.Join(", ", tags.Select(t => t == null ? "null" : $"'{t.Name}' ({t.Id})"));
        }
    }
}
