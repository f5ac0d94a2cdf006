using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.MineNor.Properties;

namespace Resto.Front.Api.MineNor
{
    /// <summary>
    /// HTTP client of the ordering service's setup calls, against the base URL in the setting
    /// "client": POST {client}/connect exchanges a one-time code for the terminal's settings and an
    /// access token; GET {client}/settings hands the settings again for that token.
    /// </summary>
    public static class YandexEdaClient
    {
        public class ConnectResponse
        {
            public Dictionary<string, string> settings { get; set; } = new Dictionary<string, string>();
            public string hash { get; set; }
            public string access_token { get; set; }
        }

        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Null error and a response on success; otherwise the HTTP status and null.
        /// </summary>
        public static ConnectResponse Connect(string authCode, string organizationId, string terminalId, out HttpStatusCode? error)
        {
            var body = JsonConvert.SerializeObject(new { code = authCode, organization_id = organizationId, terminal_id = terminalId });
            var request = new HttpRequestMessage(HttpMethod.Post, Settings.Default.client + "/connect")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            return Send(request, out error);
        }

        /// <summary>
        /// Null status and empty error text on success; otherwise the HTTP status (when there was
        /// one), the reason and null.
        /// </summary>
        public static ConnectResponse GetSettings(string token, string posId, out HttpStatusCode? status, out string error)
        {
            error = string.Empty;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, Settings.Default.client + "/settings?pos_id=" + Uri.EscapeDataString(posId ?? ""));
                request.Headers.TryAddWithoutValidation("Authorization", token);
                var response = Send(request, out status);
                if (status.HasValue)
                    error = "HTTP " + (int)status.Value + " " + status.Value;
                return response;
            }
            catch (Exception e)
            {
                status = null;
                error = e.Message;
                return null;
            }
        }

        private static ConnectResponse Send(HttpRequestMessage request, out HttpStatusCode? error)
        {
            using (var response = http.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    error = response.StatusCode;
                    return null;
                }
                error = null;
                var text = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                return JsonConvert.DeserializeObject<ConnectResponse>(text);
            }
        }
    }
}
