/*
 * Handles the query side of the BS-240 exchange. It reads the timestamp and control id from the
 * MSH of an incoming query and builds the QCK^Q02 reply. It also turns each pending order's stored
 * HL7 body into an MLLP frame, with the LIS placeholder replaced by that timestamp, and it reads
 * the analyzer's MSA reply to a sent order. The MSH-7 timestamp ties these calls together:
 * BuildQckQ02Mllp and BuildDsrMllpBatch both return nothing when it is empty, so callers extract
 * it first and pass the same value to both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PelneNex.MindrayBS240.Models;

namespace PelneNex.MindrayBS240.Hl7
{
    /// <summary>
    /// QRF / DSR (order request) messages: QCK^Q02 replies to analyzer queries, one DSR payload per
    /// pending order, and parsing of the analyzer's MSA acknowledgement. MSH-7 is read as the query timestamp.
    /// </summary>
    internal static class Bs240QrfDsrHl7
    {
        private const string SegmentMsh = "MSH";
        private const string SegmentMsa = "MSA";
        private const int MsaAckTextFieldIndex = 3; // 1-based after MSA|
        /// <summary>
        /// This text is written into MSA-3 of QCK replies, and TryParseDsrAck also requires it,
        /// compared exactly and case-sensitively, to count a reply as accepted.
        /// </summary>
        private const string MsaAckTextMessageAccepted = "Message accepted";

        /// <summary>
        /// Returns MSH-7 through ExtractQrfMsh7Timestamp, not the MSH-10 control id.
        /// </summary>
        public static string ExtractMessageIdFromIncomingMsh(string hl7Message)
        {
            return ExtractQrfMsh7Timestamp(hl7Message);
        }

        public static string ExtractQrfMsh7Timestamp(string hl7Message)
        {
            if (string.IsNullOrEmpty(hl7Message))
                return "";
            // Both CR and LF count as segment breaks, so mixed line endings still split correctly.
            // The first MSH line that has more than six fields supplies the value.
            foreach (var line in hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!line.StartsWith("MSH|", StringComparison.Ordinal))
                    continue;
                // Index 0 is "MSH" and index 1 holds the encoding characters, because MSH-1 is the
                // separator itself, so index 6 is MSH-7. For example, "MSH|^~\&|||||TS||..." gives
                // "TS".
                var mshFields = line.Split('|');
                if (mshFields.Length > 6)
                    return mshFields[6] ?? "";
            }

            return "";
        }

        public static string ExtractQrfMsh10ControlId(string hl7Message)
        {
            // The result may be empty. BuildQckBody then falls back to the timestamp for the
            // control id.
            return MindrayBs240Protocol.GetMshField10MessageControlId(hl7Message);
        }


        /// <summary>QCK^Q02 with MLLP; MSH-3 / MSH-4 empty in responses.</summary>
        public static byte[] BuildQckQ02Mllp(
            string qrfMsh7Timestamp,
            string qrfMsh10ControlId,
            bool hasPendingOrders = true)
        {
            // With no timestamp, no reply is built and the caller gets a zero-length array.
            if (string.IsNullOrEmpty(qrfMsh7Timestamp))
                return Array.Empty<byte>();
            // QAK-2 is OK when orders are waiting and NF when none are.
            var qakStatus = hasPendingOrders ? "OK" : "NF";
            return MindrayBs240Protocol.WrapMllp(
                BuildQckBody(qrfMsh7Timestamp, qrfMsh10ControlId, qakStatus));
        }

        private static string BuildQckBody(string qrfMsh7Timestamp, string qrfMsh10ControlId, string qakStatus)
        {
            // BuildQckQ02Mllp has already rejected an empty timestamp, so MSH-10 and MSA-2 are not
            // left empty when the query had no MSH-10.
            var mshControlId = string.IsNullOrEmpty(qrfMsh10ControlId) ? qrfMsh7Timestamp : qrfMsh10ControlId;

            var sb = new StringBuilder();
            // QCK^Q02 segments: MSH, MSA, ERR, QAK.
            sb.Append("MSH|^~\\&|||||").Append(qrfMsh7Timestamp).Append("||QCK^Q02|").Append(mshControlId).Append("|P|2.3.1||||||ASCII|||");
            sb.Append(MindrayBs240Protocol.CrChar);
            // MSA-2 echoes the same control id that was written into MSH-10.
            sb.Append("MSA|AA|").Append(mshControlId).Append("|").Append(MsaAckTextMessageAccepted).Append("|||0|");
            sb.Append(MindrayBs240Protocol.CrChar);
            sb.Append("ERR|0|");
            sb.Append(MindrayBs240Protocol.CrChar);
            sb.Append("QAK|SR|").Append(qakStatus);
            sb.Append(MindrayBs240Protocol.CrChar);
            return sb.ToString();
        }

        /// <summary>Replaces the <c>LIS-{uritId}</c> placeholder in the order body with the QRF timestamp.</summary>
        public static string ReplaceLisMessageIdPlaceholder(string hl7Body, long uritId, string qrfMsh7Timestamp)
        {
            if (string.IsNullOrEmpty(hl7Body) || string.IsNullOrEmpty(qrfMsh7Timestamp))
                return hl7Body;
            // Every occurrence is replaced. For example, uritId 42 turns each "LIS-42" in the body
            // into the timestamp.
            var placeholder = "LIS-" + uritId;
            return hl7Body.Replace(placeholder, qrfMsh7Timestamp ?? "");
        }


        public static byte[] ToMllpPayloadBytes(string hl7BodyFromAdapter)
        {
            if (string.IsNullOrEmpty(hl7BodyFromAdapter))
                return Array.Empty<byte>();

            // The text is converted to bytes so the parser's byte-level normalizer can strip any
            // MLLP framing already present and drop bytes before the first MSH|. WrapMllp then
            // frames the result exactly once.
            var raw = Encoding.UTF8.GetBytes(hl7BodyFromAdapter);
            var normalized = MindrayBS240Hl7Parser.NormalizeHl7PayloadBytes(raw);
            var normalizedText = Encoding.UTF8.GetString(normalized);
            return MindrayBs240Protocol.WrapMllp(normalizedText);
        }

        /// <summary>Returns true when an MSA segment is present; <paramref name="accepted"/> is set when it reads "Message accepted".</summary>
        public static bool TryParseDsrAck(string responseHl7, out bool accepted)
        {
            accepted = false;
            if (string.IsNullOrEmpty(responseHl7))
                return false;

            var lines = responseHl7.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // A reply that carries QRF is a new analyzer query, not an acknowledgement, so it
            // returns false even when it also has an MSA.
            if (lines.Any(s => s.StartsWith("QRF|", StringComparison.Ordinal)))
                return false;

            // Only the first MSA segment decides the outcome. Any other MSA-3 text, such as an
            // error message, returns true with accepted left false.
            foreach (var line in lines)
            {
                if (!line.StartsWith("MSA|", StringComparison.Ordinal))
                    continue;
                var msaFields = line.Split('|');
                if (msaFields.Length > MsaAckTextFieldIndex
                    && string.Equals(msaFields[MsaAckTextFieldIndex]?.Trim(), MsaAckTextMessageAccepted, StringComparison.Ordinal))
                {
                    accepted = true;
                    return true;
                }

                // MSA present but not accepted (NAK)
                return true;
            }

            return false;
        }

        /// <summary>Build one MLLP payload per pending order.</summary>
        public static List<(RequestPost Order, byte[] MllpPayload)> BuildDsrMllpBatch(
            string qrfMsh7Timestamp,
            List<RequestPost> newOrders)
        {
            // Null orders, orders without an HL7 body, and orders whose framing yields no bytes
            // are dropped. The list can therefore be shorter than newOrders, and it keeps each
            // payload paired with its order.
            var list = new List<(RequestPost, byte[])>();
            if (string.IsNullOrEmpty(qrfMsh7Timestamp) || newOrders == null)
                return list;

            foreach (var order in newOrders)
            {
                if (order == null || string.IsNullOrWhiteSpace(order.Hl7Message))
                    continue;

                var bodyResolved = ReplaceLisMessageIdPlaceholder(order.Hl7Message, order.UritId, qrfMsh7Timestamp);
                var mllp = ToMllpPayloadBytes(bodyResolved);
                if (mllp.Length > 0)
                    list.Add((order, mllp));
            }

            return list;
        }
    }
}
