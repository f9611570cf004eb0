/*
 * Calls the license server's client login and license-check endpoints and maps their JSON replies
 * into result objects. Both methods read a root code field, where 0 means success, and catch every
 * exception, so failures come back as a result with Success or Valid false. The base URL comes
 * from ConfigManager.GetApiBaseUrl when none is given.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RenreRio
{
    public class LicenseClient
    {
        private readonly string _baseUrl;
        private readonly HttpClient _http;

        public LicenseClient(string? baseUrl = null)
        {
            _baseUrl = baseUrl ?? ConfigManager.GetApiBaseUrl();
            // Each instance creates its own client, with a 15-second timeout per request.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        public async Task<LoginResult> Login(string phone, string password)
        {
            try
            {
                var body = JsonSerializer.Serialize(new { phone, password });
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                // The HTTP status is not checked; the body is parsed whatever the status, so a
                // reply that is not JSON ends in the generic exception branch.
                var response = await _http.PostAsync(_baseUrl + "/api/client/login", content);
                var result = await response.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(result);
                var code = doc.RootElement.GetProperty("code").GetInt32();
                var msg = doc.RootElement.TryGetProperty("msg", out var m) ? m.GetString() : "";

                // On success every listed field must exist with the expected type; a missing one
                // throws and is returned as a request error rather than a login failure. RawData
                // keeps the whole reply text.
                if (code == 0)
                {
                    var data = doc.RootElement.GetProperty("data");
                    var token = data.GetProperty("token").GetString()!;
                    var merchant = data.GetProperty("merchant");
                    return new LoginResult
                    {
                        Success = true,
                        Token = token,
                        MerchantName = merchant.GetProperty("merchantName").GetString()!,
                        Industry = merchant.GetProperty("industry").GetString()!,
                        Plan = merchant.GetProperty("plan").GetString()!,
                        DaysLeft = merchant.GetProperty("daysLeft").GetInt32(),
                        RawData = result,
                    };
                }
                // A non-zero code returns the server's msg, or an empty string when the reply has
                // none.
                return new LoginResult { Success = false, Error = msg };
            }
            catch (HttpRequestException)
            {
                return new LoginResult { Success = false, Error = "网络连接失败\n请检查网络后重试" };
            }
            catch (Exception ex)
            {
                return new LoginResult { Success = false, Error = "请求异常: " + ex.Message };
            }
        }

        public async Task<LicenseResult> CheckLicense(string token)
        {
            try
            {
                // The body is an empty JSON object; the token travels in a custom token header.
                var body = JsonSerializer.Serialize(new { });
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/client/license")
                {
                    Content = content
                };
                request.Headers.Add("token", token);
                var response = await _http.SendAsync(request);
                var result = await response.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(result);
                var code = doc.RootElement.GetProperty("code").GetInt32();
                if (code == 0)
                {
                    var data = doc.RootElement.GetProperty("data");
                    var merchant = data.GetProperty("merchant");
                    return new LicenseResult
                    {
                        Valid = true,
                        Status = data.GetProperty("status").GetString()!,
                        MerchantName = merchant.GetProperty("merchantName").GetString()!,
                        Plan = merchant.GetProperty("plan").GetString()!,
                        DaysLeft = merchant.GetProperty("daysLeft").GetInt32(),
                    };
                }
                // Any non-zero code is reported as unauthorized, and any exception, including
                // parse errors and timeouts, as network_error. Callers can tell the two apart only
                // by Status.
                return new LicenseResult { Valid = false, Status = "unauthorized" };
            }
            catch
            {
                return new LicenseResult { Valid = false, Status = "network_error" };
            }
        }

        /// <summary>
        /// On failure only Success and Error are set, and the other fields keep their defaults.
        /// </summary>
        public class LoginResult
        {
            public bool Success { get; set; }
            public string? Token { get; set; }
            public string? MerchantName { get; set; }
            public string? Industry { get; set; }
            public string? Plan { get; set; }
            public int DaysLeft { get; set; }
            public string? Error { get; set; }
            public string? RawData { get; set; }
        }

        /// <summary>
        /// On failure only Valid and Status are set.
        /// </summary>
        public class LicenseResult
        {
            public bool Valid { get; set; }
            public string? Status { get; set; }
            public string? MerchantName { get; set; }
            public string? Plan { get; set; }
            public int DaysLeft { get; set; }
        }
    }
}
