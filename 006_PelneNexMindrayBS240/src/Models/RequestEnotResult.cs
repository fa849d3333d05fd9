/*
 * Carries one result with its status, UUID, equipment id, result values and error details. Version
 * and ResponseDate get defaults when the object is created; the date is local time in
 * yyyy-MM-ddTHH:mm:ss form.
 */
using System;
using System.Collections.Generic;

namespace PelneNex.MindrayBS240.Models
{
    public class RequestEnotResult
    {
        public string Version { get; set; } = "1.6";
        public string Status { get; set; }
        public string Uuid { get; set; }
        public string IdEquipment { get; set; }
        public string ResponseDate { get; set; } = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

        public Dictionary<string, string> Result { get; set; }
        public string Message { get; set; }
        public string ErrorId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
