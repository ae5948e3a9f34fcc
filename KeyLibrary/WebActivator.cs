/*
 * Posts a license key, name and email as JSON and turns the reply into a WebActivationResult. A
 * success status is read as SuccessJson for the key and id, any other status as ErrorJson for the
 * message, and any exception yields the not-completed result.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace KeyLibrary
{
    public class WebActivator
    {
        /// <summary>
        /// The base address comes from an environment variable when it is set, read again on every
        /// access, otherwise from a built-in default.
        /// </summary>
        private string Url => (Environment.GetEnvironmentVariable("BELROVEL_SERVER_URL") ?? "https://keys.example") + "/api/v1/activatedKeys";

        public virtual async Task<WebActivationResult> Activate(string licenseKey, string name, string email)
        {
            using(HttpClient client = new HttpClient())
            {
                string parametersJson = JsonConvert.SerializeObject(new
                {
                    licenseKey = licenseKey ?? "",
                    name = name ?? "",
                    email = email ?? "",
                    source = "app"
                });
                StringContent payload = new StringContent(parametersJson, Encoding.UTF8, "application/json");

                try
                {
                    HttpResponseMessage response = await client.PostAsync(Url, payload);
                    string body = await response.Content.ReadAsStringAsync();
                    if(response.IsSuccessStatusCode)
                    {
                        SuccessJson activationKeyJson = JsonConvert.DeserializeObject<SuccessJson>(body);
                        // If the body lacks activatedKey or activationId, this constructor throws
                        // ArgumentNullException, and the catch below turns that into a
                        // not-completed result.
                        return new WebActivationResult(activationKeyJson.activatedKey, activationKeyJson.activationId);
                    }
                    else
                    {
                        ErrorJson errorJson = JsonConvert.DeserializeObject<ErrorJson>(body);
                        return new WebActivationResult((int)response.StatusCode, errorJson.errorMsg);
                    }
                }
                catch(Exception)
                {
                    return new WebActivationResult();
                }
            }
        }

        private class SuccessJson
        {
            public string activatedKey {get; set; }
            public string activationId {get; set; }
        }

        private class ErrorJson
        {
            public string errorMsg { get; set; }
        }
    }
}
