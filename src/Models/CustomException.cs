/*
 * Declares an internal exception that adds nothing to Exception beyond its three usual
 * constructors.
 */
using System;

namespace obrono.lib.helpers.Models;

[Serializable]
internal class CustomException : Exception
{
    public CustomException() { }
    public CustomException(string message) : base(message) { }
    public CustomException(string message, Exception innerException) : base(message, innerException) { }
}
