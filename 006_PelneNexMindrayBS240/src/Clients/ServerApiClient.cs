/*
 * Wraps one HttpClient that talks to the server for this analyzer. The public methods name a path
 * and a body, and SendAsync turns every outcome, including network failures and timeouts, into a
 * ServerResponse. On success the body is deserialized to the requested type; on failure the
 * server's message or the HTTP reason phrase is kept. The same HttpClient, with its equipment
 * header and timeout, is handed to the notification transport, so it must outlive that transport.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PelneNex.ClientNotifications.Api;
using PelneNex.MindrayBC60R.Configuration;
using PelneNex.MindrayBS240.Models;

namespace PelneNex.MindrayBS240.Clients
{
    /// <summary>
    /// HTTP-клиент серверной части: задания, результаты HL7, проверка соединения, уведомления.
    /// Код оборудования уходит с каждым запросом в заголовке X-Equipment-Id.
    /// Не бросает исключений: StatusCode 0 — сервер недоступен, 4xx — с текстом {"message"} сервера.
    /// </summary>
    public class ServerApiClient : IDisposable
    {
        public const string EquipmentIdHeader = "X-Equipment-Id";

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public ServerApiClient(MindrayBC60RConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            _baseUrl = (config.ServerBaseUrl ?? "").TrimEnd('/');
            // A TimeoutMs of 0 or less means 30 seconds.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(config.TimeoutMs > 0 ? config.TimeoutMs : 30000) };
            // This is a default header, so it goes out on every request, including those of the
            // notification transport.
            _httpClient.DefaultRequestHeaders.Add(EquipmentIdHeader, config.EquipmentId ?? "");
        }

        /// <summary>GET {base}/api/orders/pending/ — задания для этого оборудования (конверт ResponseGetAll).</summary>
        public async Task<ServerResponse<List<RequestPost>>> GetPendingOrdersAsync()
        {
            var response = await SendAsync<ResponseGetAll>(HttpMethod.Get, "/api/orders/pending/", null).ConfigureAwait(false);
            // Data is never null, because an empty body or a missing Result becomes an empty list.
            // A message from the transport or HTTP layer takes priority over the envelope's own
            // Message.
            return new ServerResponse<List<RequestPost>>
            {
                IsSuccess = response.IsSuccess,
                StatusCode = response.StatusCode,
                Message = response.Message ?? response.Data?.Message,
                Data = response.Data?.Result ?? new List<RequestPost>()
            };
        }

        /// <summary>POST {base}/api/results/ — сообщение ORU^R01 (тело application/hl7-v2), ответ ResponseChange.</summary>
        public Task<ServerResponse<ResponseChange>> SendHl7MessageAsync(byte[] hl7Message)
        {
            // A null message is sent as an empty body.
            var content = new ByteArrayContent(hl7Message ?? Array.Empty<byte>());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/hl7-v2") { CharSet = "utf-8" };
            return SendAsync<ResponseChange>(HttpMethod.Post, "/api/results/", content);
        }

        /// <summary>GET {base}/api/equipment/check/ — 2xx, если сервер знает этот код оборудования.</summary>
        public Task<ServerResponse<ResponseChange>> TestConnectionAsync()
        {
            return SendAsync<ResponseChange>(HttpMethod.Get, "/api/equipment/check/", null);
        }

        /// <summary>Транспорт уведомлений поверх того же HttpClient (с тем же кодом оборудования).</summary>
        public IClientNotificationTransport CreateNotificationTransport()
        {
            return new ClientNotificationTransport(_httpClient, _baseUrl);
        }

        private async Task<ServerResponse<T>> SendAsync<T>(HttpMethod method, string path, HttpContent content)
        {
            var result = new ServerResponse<T>();
            try
            {
                using (var request = new HttpRequestMessage(method, _baseUrl + path) { Content = content })
                using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    result.StatusCode = (int)response.StatusCode;
                    result.IsSuccess = response.IsSuccessStatusCode;
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (result.IsSuccess)
                    {
                        // An empty success body yields default(T). A body that fails to
                        // deserialize throws into the general catch below and is reported with
                        // StatusCode 0.
                        result.Data = string.IsNullOrWhiteSpace(body) ? default(T) : _serializer.Deserialize<T>(body);
                        return result;
                    }

                    try
                    {
                        // For a JSON object body, DeserializeObject returns a dictionary, so this
                        // reads its "message" key. A missing key, a non-object body or unparsable
                        // text falls into the catch, and a null result falls through the ??; both
                        // end at the reason phrase.
                        dynamic jo = _serializer.DeserializeObject(body);
                        result.Message = jo?["message"]?.ToString() ?? response.ReasonPhrase;
                    }
                    catch
                    {
                        result.Message = response.ReasonPhrase;
                    }
                    return result;
                }
            }
            catch (TaskCanceledException)
            {
                result.StatusCode = 0;
                result.IsSuccess = false;
                result.Message = "Таймаут соединения с сервером";
                return result;
            }
            catch (Exception ex)
            {
                result.StatusCode = 0;
                result.IsSuccess = false;
                // Connection failures usually arrive as an HttpRequestException wrapping the
                // underlying error, whose message is more specific.
                result.Message = ex.InnerException?.Message ?? ex.Message;
                return result;
            }
        }

        /// <summary>
        /// This also ends every transport returned by CreateNotificationTransport, since they share
        /// this HttpClient.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
