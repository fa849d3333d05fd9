// STAND-IN for the lab's HTTP server (the real one is not part of this code base). It serves the paths that
// ServerApiClient (006 Clients/ServerApiClient.cs) and the client notifications transport (003 Api) call, with
// its state loaded from a JSON file given at start:
//   {"equipment": ["BS240-LAB-01"],
//    "orders": [{"equipmentId": "BS240-LAB-01", "uritId": 1001, "uuid": "...", "nameOfAnimal": "...", "hl7Message": "..."}],
//    "notifications": [{"equipmentId": "BS240-LAB-01", "id": 1, "title": "...", "body": "...", "severity": "info"}]}
// Every reply comes from that state and the request; the equipment id arrives in the X-Equipment-Id header.
// Usage: mono LabServer.exe <port> <state.json>
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PelneNex.Stubs.LabServer
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static List<string> _equipment;
        private static List<Dictionary<string, object>> _orders;
        private static List<Dictionary<string, object>> _notifications;

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: LabServer <port> <state.json>");
                return 2;
            }

            var state = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(args[1], Encoding.UTF8));
            _equipment = List(state, "equipment").Cast<object>().Select(e => e.ToString()).ToList();
            _orders = List(state, "orders").Cast<Dictionary<string, object>>().ToList();
            _notifications = List(state, "notifications").Cast<Dictionary<string, object>>().ToList();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Lab server stand-in on http://127.0.0.1:{args[0]}/ ({_orders.Count} orders, {_notifications.Count} notifications)");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Reply(context, 500, new Dictionary<string, object> { ["message"] = ex.Message });
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string equipmentId = request.Headers["X-Equipment-Id"] ?? "";
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.AbsolutePath} [{equipmentId}]");

            if (!_equipment.Contains(equipmentId))
            {
                Reply(context, 404, new Dictionary<string, object> { ["message"] = $"Оборудование с кодом '{equipmentId}' не найдено" });
                return;
            }

            switch (request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/') + "/")
            {
                case "GET /api/equipment/check/":
                    Reply(context, 200, new Dictionary<string, object> { ["status"] = "ok", ["message"] = "Equipment " + equipmentId });
                    break;
                case "GET /api/orders/pending/":
                    var pending = _orders.Where(o => Field(o, "equipmentId") == equipmentId && Field(o, "status") != "done").ToList();
                    Reply(context, 200, new Dictionary<string, object>
                    {
                        ["status"] = "ok",
                        ["responseDate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                        ["result"] = pending
                    });
                    break;
                case "POST /api/results/":
                    Reply(context, 200, StoreResult(equipmentId, body));
                    break;
                case "GET /api/notification/pending/":
                    var notices = _notifications.Where(n => Field(n, "equipmentId") == equipmentId && Field(n, "state") != "OPENED").ToList();
                    Reply(context, 200, new Dictionary<string, object> { ["result"] = notices });
                    break;
                case "POST /api/notification/opened/":
                    var opened = (Dictionary<string, object>)Json.DeserializeObject(body);
                    var notice = _notifications.FirstOrDefault(n => Field(n, "equipmentId") == equipmentId && Field(n, "id") == Field(opened, "notificationId"));
                    if (notice == null)
                    {
                        Reply(context, 404, new Dictionary<string, object> { ["message"] = "Уведомление не найдено" });
                        break;
                    }
                    notice["state"] = "OPENED";
                    notice["stateDate"] = DateTime.UtcNow.ToString("o");
                    Console.WriteLine($"  notification {Field(notice, "id")} opened by client {Field(opened, "clientVersion")}");
                    Reply(context, 200, new Dictionary<string, object> { ["status"] = "ok" });
                    break;
                default:
                    Reply(context, 404, new Dictionary<string, object> { ["message"] = "Unknown path " + request.Url.AbsolutePath });
                    break;
            }
        }

        /// <summary>Prints the uploaded ORU and marks its order (OBR-2 placer = uritId, or PID-3 = uuid) done.</summary>
        private static Dictionary<string, object> StoreResult(string equipmentId, string hl7)
        {
            var segments = hl7.Trim('\x0B', '\x1C', '\r', '\n').Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine("  result received:");
            foreach (var segment in segments)
                Console.WriteLine("    " + segment);

            string placer = FieldOf(segments, "OBR", 2);
            string patient = FieldOf(segments, "PID", 3).Split('^')[0];
            var order = _orders.FirstOrDefault(o => Field(o, "equipmentId") == equipmentId &&
                ((placer != "" && Field(o, "uritId") == placer) || (patient != "" && Field(o, "uuid") == patient)));
            if (order == null)
                return new Dictionary<string, object> { ["status"] = "stored", ["message"] = "Result stored, no matching order" };

            order["status"] = "done";
            Console.WriteLine($"  order {Field(order, "uritId")} done");
            return new Dictionary<string, object> { ["status"] = "done", ["uuid"] = Field(order, "uuid"), ["message"] = "Result accepted" };
        }

        private static string FieldOf(string[] segments, string segment, int index)
        {
            var fields = segments.FirstOrDefault(s => s.StartsWith(segment + "|"))?.Split('|');
            return fields != null && fields.Length > index ? fields[index] : "";
        }

        private static IEnumerable List(Dictionary<string, object> state, string key) =>
            state.TryGetValue(key, out var value) && value is IEnumerable items ? items : new object[0];

        private static string Field(Dictionary<string, object> item, string key) =>
            item.TryGetValue(key, out var value) && value != null ? value.ToString() : null;

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
