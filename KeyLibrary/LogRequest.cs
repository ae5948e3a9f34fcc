/*
 * Carries a log message and whether it belongs in the exception log; a null message is refused, so
 * Message is never null.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;

namespace KeyLibrary
{
    public class LogRequest
    {
        public string Message { get; }
        public bool IsError { get; }

        public LogRequest(string message, bool addToExceptionLog = false)
        {
            if (message == null) { throw new ArgumentNullException(nameof(message)); }
            Message = message;
            IsError = addToExceptionLog;
        }
    }
}
