using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Mirivio.Types;
using Mirivio.Web.Core.ServerAccess;

namespace Mirivio.Web.Core.Business
{
    /// <summary>
    /// Calls the business server: its token endpoint for a user's application token, its invoke
    /// endpoint for a business method's result. A refusal by the server is an
    /// HttpRequestException with the server's status and text.
    /// </summary>
    public sealed class BusinessInvoker(IServerGateway gateway)
    {
        private const string TokenPath = "/api/token";
        private const string InvokePath = "/api/invoke/";

        public Task<string> GetToken(ContextInfo context, string user, string password)
        {
            return gateway.Invoke(context, async client =>
            {
                using var response = await client.PostAsJsonAsync(TokenPath, new { user, password });
                using var answer = JsonDocument.Parse(await Answer(response));
                return answer.RootElement.GetProperty("token").GetString();
            });
        }

        /// <summary>
        /// The method's result as the server's JSON; the arguments are a JSON object of strings,
        /// or empty for none.
        /// </summary>
        public Task<string> Invoke(ContextInfo context, string token, string method, string arguments)
        {
            return gateway.Invoke(context, async client =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, InvokePath + Uri.EscapeDataString(method ?? ""));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (!string.IsNullOrEmpty(arguments))
                {
                    request.Content = new StringContent(arguments, Encoding.UTF8, "application/json");
                }

                using var response = await client.SendAsync(request);
                return await Answer(response);
            });
        }

        private static async Task<string> Answer(HttpResponseMessage response)
        {
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase} {text}".TrimEnd(), null, response.StatusCode);
            }

            return text;
        }
    }
}
