/*
 * Plain data carrier that pairs a numeric ID and a UUID with a string-to-string map of result
 * values.
 */
using System.Collections.Generic;

namespace PelneNex.MindrayBS240.Models
{
    /// <summary>Результат исследования для отправки на server.</summary>
    public class DtoResearchResult
    {
        public long UritId { get; set; }
        public string Uuid { get; set; }
        public Dictionary<string, string> Result { get; set; }
    }
}
