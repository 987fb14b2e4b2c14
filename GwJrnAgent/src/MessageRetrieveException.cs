/*
 * Exception type carrying a message and, optionally, the exception that caused it.
 */
namespace EvraRex {
    using System;
    class MessageRetrieveException : Exception {
        public MessageRetrieveException(string message) : base(message) { }

        public MessageRetrieveException(string message, Exception e) : base(message, e) { }
    }
}
