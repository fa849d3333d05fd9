/*
 * Holds one order: animal and owner details, requested tests, birth date, gender, age and weight.
 * UritId and Hl7Message hold the analyzer-side id and the stored HL7 body that BuildDsrMllpBatch
 * resolves and frames.
 */
using System;
using System.Collections.Generic;

namespace PelneNex.MindrayBS240.Models
{
    public class RequestPost
    {
        public string Version { get; set; }
        public string Uuid { get; set; }
        public string RequestDate { get; set; }
        public string NameOfAnimal { get; set; }
        public string NameOfOwner { get; set; }
        public List<string> ResearchRequest { get; set; }
        public string BirthDate { get; set; }
        public string Gender { get; set; }
        public string Age { get; set; }
        public string Weight { get; set; }
        public string Status { get; set; }

        // BS-240 specific fields
        public long UritId { get; set; }
        public string Hl7Message { get; set; }
    }
}
