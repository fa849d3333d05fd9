/*
 * Generic reply holder: Data carries a payload of type T alongside a success flag, a numeric
 * status code and a text message, all plain settable properties without logic.
 */
using PelneNex.MindrayBS240.Clients;
using PelneNex.MindrayBS240.Models;
using System.Net.Http;

namespace PelneNex.MindrayBS240.Clients
{
    /// <summary>
    /// Универсальный ответ от сервера.
    /// </summary>
    public class ServerResponse<T>
    {
        public T Data { get; set; }
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
