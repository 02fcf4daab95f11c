namespace GallaTor.Adapter
{
    using System;

    /// <summary>
    /// Raised when the node tree cannot be enumerated.
    /// </summary>
    public class EnumerationException : Exception
    {
        public EnumerationException(string message)
            : base(message)
        {
        }
    }
}
