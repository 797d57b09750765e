/*
 * Gets an OAuth2 access token. RestSharp POSTs grant_type=client_credentials with the client id
 * and secret as form fields to the given URL, and the JSON answer is read dynamically for
 * access_token.
 */
using Newtonsoft.Json;
using RestSharp;

namespace room_custom_provider.lib
{
    /// <summary>
    /// OAuth2 tokens for the calendar REST API
    /// </summary>
    public static class AuthenticationService
    {
        /// <summary>
        /// Client-credentials token request
        /// </summary>
        /// <returns>the access token</returns>
        public static string getBearerToken(string url, string clientId, string clientSecret)
        {
            var client = new RestClient(url);
            var request = new RestRequest(Method.POST);
            request.AddParameter("grant_type", "client_credentials");
            request.AddParameter("client_id", clientId);
            request.AddParameter("client_secret", clientSecret);
            IRestResponse response = client.Execute(request);
            // The status code goes unchecked, so an answer that is empty or lacks access_token
            // throws when the value is read rather than giving null.
            dynamic token = JsonConvert.DeserializeObject(response.Content);
            return token.access_token.Value;
        }
    }
}
