using System;

namespace LorraLia.UI.Core.Services.Exceptions
{
    /// <summary>
    /// A workspace operation that could not find what it was asked to work on.
    /// </summary>
    internal sealed class OperationFailedException : Exception
    {
        public OperationFailedException(string message) : base(message)
        {
        }
    }
}
