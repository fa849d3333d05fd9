/*
 * Carries one server reply: a payload of type T, plus a success flag, a status code and a message
 * text.
 */
namespace PelneNex.PointcareV3.Clients
{
    /// <summary>
    /// Обобщённый конверт ответа сервера.
    /// </summary>
    public class ServerResponse<T>
    {
        public T Data { get; set; }
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
