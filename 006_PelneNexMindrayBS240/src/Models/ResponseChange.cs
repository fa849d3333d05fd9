/*
 * Carries a status, a UUID, message text, and an error id, code and message.
 */
namespace PelneNex.MindrayBS240.Models
{
    public class ResponseChange
    {
        public string Status { get; set; }
        public string Uuid { get; set; }


        public string Message { get; set; }
        public string ErrorId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
