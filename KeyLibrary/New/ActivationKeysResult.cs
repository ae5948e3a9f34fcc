/*
 * Holds the outcome of a key activation request: the API return code and error text, the activated
 * key and its id, and any exception the request raised.
 */
using System;
using System.Net.Http;
using KeyLibrary;
using Newtonsoft.Json;

namespace KeyLibrary.New
{
    public class ActivationKeysResult
    {
        public int ReturnCode { get; }
        public string APIErrorMessage { get; }
        public string ActivatedLicenseKey { get; }
        public string ActivationId { get; }
        public Exception RequestError { get; }

        /// <summary>
        /// Each argument is stored unchanged with no checks, so any field may be null.
        /// </summary>
        public ActivationKeysResult(int returnCode, string apiErrorMessage, string activatedLicenseKey, string activationId, Exception requestError)
        {
            ReturnCode = returnCode;
            APIErrorMessage = apiErrorMessage;
            ActivatedLicenseKey = activatedLicenseKey;
            ActivationId = activationId;
            RequestError = requestError;
        }
    }
}
