/*
 * Calls a notification HTTP API and turns every outcome into a result object instead of throwing.
 * GetPendingAsync fetches pending notifications and PostOpenedAsync acknowledges one as opened. A
 * StatusCode of 0 marks a failure raised as an exception. For GetPendingAsync that includes a body
 * that fails to parse after a response arrived. Pending responses are deserialized with
 * JavaScriptSerializer into dictionaries. Each object in the "result" array goes through
 * ParseNotificationItem, which uses FormatJsonDateValue for "stateDate". Both paths start with
 * '/', so the base URL must come without a trailing slash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PelneNex.ClientNotifications.Models;

namespace PelneNex.ClientNotifications.Api
{
    /// <summary>
    /// HTTP-слой API уведомлений клиента.
    /// </summary>
    public static class ClientNotificationHttp
    {
        /// <summary>Ожидающие доставки уведомления.</summary>
        public static async Task<NotificationTransportListResult> GetPendingAsync(HttpClient httpClient, string baseUrlTrimmed)
        {
            // Data starts as an empty list, so a failure result never carries a null Data.
            var result = new NotificationTransportListResult
            {
                Data = new List<ClientNotificationDto>()
            };

            try
            {
                var url = baseUrlTrimmed + "/api/notification/pending/";
                var response = await httpClient.GetAsync(url).ConfigureAwait(false);
                // The status is recorded before the body is read. A later parse failure reaches
                // the generic catch, which resets it to 0.
                result.StatusCode = (int)response.StatusCode;

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var serializer = new JavaScriptSerializer();
                    // Only a JSON object yields a dictionary. An array or scalar body leaves
                    // jsonObj null, and the call still succeeds with an empty list.
                    var jsonObj = serializer.DeserializeObject(json) as Dictionary<string, object>;
                    var list = new List<ClientNotificationDto>();
                    if (jsonObj != null && jsonObj.TryGetValue("result", out var resObj) && resObj != null)
                    {
                        // JSON arrays normally come back as object[]. The ArrayList branch accepts
                        // the other list shape.
                        var arr = resObj as object[];
                        if (arr == null && resObj is ArrayList al)
                            arr = al.ToArray();
                        if (arr != null)
                        {
                            foreach (var o in arr)
                            {
                                // Items that are not JSON objects, such as numbers or nulls, are
                                // skipped without error.
                                var d = o as Dictionary<string, object>;
                                if (d == null)
                                    continue;
                                list.Add(ParseNotificationItem(d));
                            }
                        }
                    }

                    // A success response with no "result" key still counts as success, with zero
                    // notifications.
                    result.IsSuccess = true;
                    result.Data = list;
                    return result;
                }

                result.IsSuccess = false;
                try
                {
                    var bodyErr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var serErr = new JavaScriptSerializer();
                    // The dynamic indexer throws if the body is not a JSON object. For example, an
                    // array body is caught below and the reason phrase is used instead.
                    dynamic joErr = serErr.DeserializeObject(bodyErr);
                    result.Message = joErr?["message"]?.ToString() ?? response.ReasonPhrase ?? "";
                }
                catch
                {
                    result.Message = response.ReasonPhrase ?? "";
                }

                return result;
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // Only a cancellation whose inner exception is a TimeoutException gets this fixed
                // text. Any other cancellation falls to the generic catch with its own message.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Message = "Таймаут при опросе уведомлений";
                return result;
            }
            catch (HttpRequestException ex)
            {
                // Network-level failures report the exception text with no HTTP status.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                // Anything else, including a malformed success body, ends here. Data stays the
                // empty list from the start.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Подтверждение открытия уведомления: POST с notificationId и clientVersion.
        /// </summary>
        public static async Task<NotificationTransportAckResult> PostOpenedAsync(
            HttpClient httpClient,
            string baseUrlTrimmed,
            long notificationId,
            string clientVersion)
        {
            var result = new NotificationTransportAckResult();
            try
            {
                var url = baseUrlTrimmed + "/api/notification/opened/";
                var serializer = new JavaScriptSerializer();
                // A null clientVersion is sent as an empty string. For example, id 42 and version
                // "1.2" serialize to {"notificationId":42,"clientVersion":"1.2"}.
                var payload = new Dictionary<string, object>
                {
                    ["notificationId"] = notificationId,
                    ["clientVersion"] = clientVersion ?? ""
                };
                var json = serializer.Serialize(payload);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    var response = await httpClient.PostAsync(url, content).ConfigureAwait(false);
                    result.StatusCode = (int)response.StatusCode;
                    // Any 2xx status counts as acknowledged, and the response body is not read.
                    if (response.IsSuccessStatusCode)
                    {
                        result.IsSuccess = true;
                        return result;
                    }

                    try
                    {
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A body shaped {"message":"..."} supplies Message. Otherwise the reason
                        // phrase is used, or "" when that is null.
                        dynamic jo = serializer.DeserializeObject(body);
                        result.Message = jo?["message"]?.ToString() ?? response.ReasonPhrase ?? "";
                    }
                    catch
                    {
                        result.Message = response.ReasonPhrase ?? "";
                    }

                    result.IsSuccess = false;
                    return result;
                }
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Message = "Таймаут при отправке подтверждения уведомления";
                return result;
            }
            catch (Exception ex)
            {
                // This catch also covers HttpRequestException, since this method has no separate
                // handler for it.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Builds a DTO from one JSON object. A missing or unparseable id becomes 0. BatchId and
        /// DisplayDurationSeconds keep their DTO defaults when absent or unparseable. Text fields
        /// take ToString of whatever value is present.
        /// </summary>
        private static ClientNotificationDto ParseNotificationItem(Dictionary<string, object> d)
        {
            var o = new ClientNotificationDto();
            long idTmp = 0;
            // Parsing through ToString accepts both 42 and "42". A value like "abc" fails
            // TryParse, which leaves idTmp at 0.
            if (d.TryGetValue("id", out var idObj) && idObj != null)
                long.TryParse(idObj.ToString(), out idTmp);
            o.Id = idTmp;
            if (d.TryGetValue("batchId", out var bObj) && bObj != null && long.TryParse(bObj.ToString(), out var bId))
                o.BatchId = bId;
            o.Title = d.TryGetValue("title", out var t) ? t?.ToString() : null;
            o.Body = d.TryGetValue("body", out var b) ? b?.ToString() : null;
            o.Severity = d.TryGetValue("severity", out var sev) ? sev?.ToString() : null;
            o.State = d.TryGetValue("state", out var st) ? st?.ToString() : null;
            // A fractional value such as 10.5 fails int parsing, so the duration stays at its
            // default.
            if (d.TryGetValue("displayDurationSeconds", out var dur) && dur != null &&
                int.TryParse(dur.ToString(), out var s))
                o.DisplayDurationSeconds = s;
            if (d.TryGetValue("stateDate", out var sd) && sd != null)
                o.StateDate = FormatJsonDateValue(sd);
            return o;
        }

        /// <summary>
        /// Turns a date sent as a number array [year, month, day, hour?, minute?, second?,
        /// nanoseconds?] into an ISO 8601 UTC string. Any other value is returned as its text.
        /// </summary>
        private static string FormatJsonDateValue(object sd)
        {
            // Non-arrays and arrays shorter than three elements are returned via ToString, and
            // null stays null.
            if (!(sd is object[] arr) || arr.Length < 3)
                return sd?.ToString();
            try
            {
                var y = Convert.ToInt32(arr[0]);
                var mo = Convert.ToInt32(arr[1]);
                var day = Convert.ToInt32(arr[2]);
                var h = arr.Length > 3 ? Convert.ToInt32(arr[3]) : 0;
                var mi = arr.Length > 4 ? Convert.ToInt32(arr[4]) : 0;
                var se = arr.Length > 5 ? Convert.ToInt32(arr[5]) : 0;
                var nano = arr.Length > 6 ? Convert.ToInt32(arr[6]) : 0;
                // DateTimeKind.Utc makes the "o" format end with 'Z'. Out-of-range parts, such as
                // month 13, throw and drop to the catch.
                var dt = new DateTime(y, mo, day, h, mi, se, DateTimeKind.Utc);
                if (nano > 0)
                    dt = dt.AddTicks(nano / 100);
                return dt.ToString("o");
            }
            catch
            {
                return sd.ToString();
            }
        }
    }
}
