/*
 * Exception type for player errors, with an optional message.
 */
using System;

namespace MediaLibrary.Player.Exceptions
{
    public class PlayerException : Exception
    {
        public PlayerException() { }
        public PlayerException(string message) : base(message) { }
    }
}
