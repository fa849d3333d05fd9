using System;
using PelneNex.MindrayBS240.Hl7;

namespace PelneNex.PointcareV3.Hl7
{
    /// <summary>Ответы анализатору Pointcare.</summary>
    public static class PointcareHl7MessageBuilder
    {
        /// <summary>ACK^R01 на ORU^R01 в кадре MLLP: MSA-1 = ackCode (AA/AE/AR), MSA-2 = MSH-10 принятого ORU.</summary>
        public static byte[] BuildAckR01(string messageControlId, string ackCode)
        {
            var now = DateTime.Now.ToString("yyyyMMddHHmmss");
            return MindrayBs240Protocol.WrapMllp(
                $"MSH|^~\\&|LIS||||{now}||ACK^R01|{now}|P|2.3.1||||||UTF-8\r" +
                $"MSA|{ackCode}|{messageControlId ?? ""}\r");
        }
    }
}
