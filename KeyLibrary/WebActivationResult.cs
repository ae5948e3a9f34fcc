/*
 * Describes an activation attempt in one of three shapes: the parameterless constructor means the
 * request never completed, one constructor carries the activated key and id, the other an error
 * code and message.
 */
using System;

namespace KeyLibrary
{
    public class WebActivationResult
    {
        public bool RequestCompleted { get; }
        public string ActivatedKey { get; }
        public string ActivationId { get; }
        public int? ErrorCode { get; }
        public string ErrorMessage { get; }

        public WebActivationResult() { }

        public WebActivationResult(string activatedKey, string activationId)
        {
            if (activatedKey == null) { throw new ArgumentNullException(nameof(activatedKey)); }
            if (activationId == null) { throw new ArgumentNullException(nameof(activationId)); }
            RequestCompleted = true;
            ActivatedKey = activatedKey;
            ActivationId = activationId;
        }

        public WebActivationResult(int errorCode, string errorMessage)
        {
            // Codes under 100 are refused; WebActivator passes the response's HTTP status, e.g.
            // 400.
            if (errorCode < 100) { throw new ArgumentException("errorCode cannot be less than 100"); }
            if (errorMessage == null) { throw new ArgumentNullException(nameof(errorMessage)); }
            RequestCompleted = true;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }
    }
}
