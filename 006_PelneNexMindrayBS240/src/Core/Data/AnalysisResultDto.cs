/*
 * Plain data holders for one analysis result and its per-analyte items, with no behavior beyond
 * the constructor. A result owns its items through the Items list, and each item carries an
 * AnalysisResultId number alongside its own Id.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using PelneNex.MindrayBS240.Core.Logging;

namespace PelneNex.MindrayBS240.Core.Data
{
    /// <summary>
    /// DTO for analysis result data
    /// </summary>
    public class AnalysisResultDto
    {
        public int Id { get; set; }
        public string SpecimenId { get; set; }
        public string EquipmentId { get; set; }
        public string SampleType { get; set; }
        public DateTime ReceivedDateTime { get; set; }
        public string RawData { get; set; }
        public DateTime? SentDateTime { get; set; }
        public string Hl7Message { get; set; }
        public string AckResponse { get; set; }
        public List<AnalysisResultItemDto> Items { get; set; }

        public AnalysisResultDto()
        {
            // Items starts as an empty list, so callers can add to it without a null check. A
            // caller can still assign null through the setter.
            Items = new List<AnalysisResultItemDto>();
        }
    }

    /// <summary>
    /// DTO for analysis result item data
    /// </summary>
    public class AnalysisResultItemDto
    {
        public int Id { get; set; }
        public int AnalysisResultId { get; set; }
        public string AnalyteCode { get; set; }
        public string AnalyteValue { get; set; }
        public int? SequenceNumber { get; set; }
    }
}
