/*
 * Exception that carries only a message and no inner exception.
 */
namespace GallaTor.Adapter
{
    using System;

    public class InvalidResultException : Exception
    {
        public InvalidResultException(string message)
            : base(message)
        {
        }
    }
}
