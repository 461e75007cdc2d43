// Stand-in for the maker's PoeShared library (not served by any registry): the exception of an
// object found in a state it should not be in.
using System;

namespace PoeShared.Scaffolding;

public class InvalidStateException : Exception
{
    public InvalidStateException(string message) : base(message)
    {
    }

    public InvalidStateException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
