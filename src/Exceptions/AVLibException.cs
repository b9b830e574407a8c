/*
 * Exception type the AVLib wrappers throw, carrying an optional message.
 */
using System;

namespace MediaLibrary.AVLib.Exceptions
{
    public class AVLibException : Exception
    {
        public AVLibException() { }
        public AVLibException(string message) : base(message) { }
    }
}
