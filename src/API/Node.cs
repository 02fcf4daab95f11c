/*
 * Shape of a tree entry from the node routes. A missing Children property keeps the empty list.
 */
namespace GallaTor.Adapter.API
{
    using System.Collections.Generic;

    public class Node
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public bool IsNode { get; set; }

        public bool IsTag { get; set; }

        public List<Node> Children { get; set; } = new List<Node>();
    }
}
