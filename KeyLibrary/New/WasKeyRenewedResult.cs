/*
 * Holds the outcome of a key renewal check: API return code and error text, the new key,
 * auto-renew and end date as raw strings, two URLs, and any request exception.
 */
using KeyLibrary;
using System;
using System.Net.Http;
using Newtonsoft.Json;

namespace KeyLibrary.New
{
    public class WasKeyRenewedResult
    {
        public int ReturnCode { get; }
        public string APIErrorMessage { get; }
        public string NewLicenseKey { get; }
        public string AutoRenew { get; }
        public string EndDate { get; }
        public string MyBelrovelUrl { get; }
        public string StripeUrl { get; }
        public Exception RequestError { get; }

        /// <summary>
        /// Every argument is copied unchanged with no validation, so any field may be null.
        /// </summary>
        public WasKeyRenewedResult(int returnCode, string apiErrorMessage, string newLicenseKey, string autoRenew, string endDate, string myBelrovelUrl, string stripeUrl, Exception requestError)
        {
            ReturnCode = returnCode;
            APIErrorMessage = apiErrorMessage;
            NewLicenseKey = newLicenseKey;
            AutoRenew = autoRenew;
            EndDate = endDate;
            MyBelrovelUrl = myBelrovelUrl;
            StripeUrl = stripeUrl;
            RequestError = requestError;
        }
    }
}
