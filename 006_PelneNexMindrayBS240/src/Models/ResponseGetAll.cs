/*
 * Carries a list of RequestPost orders together with a status, version, response date and message
 * text.
 */
using System;
using System.Collections.Generic;

namespace PelneNex.MindrayBS240.Models
{
    public class ResponseGetAll
    {
        public string Status { get; set; }
        public string Version { get; set; }
        public string ResponseDate { get; set; }
        public string Message { get; set; }
        public List<RequestPost> Result { get; set; }
    }
}
