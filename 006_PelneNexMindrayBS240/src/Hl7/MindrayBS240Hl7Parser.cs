/*
 * Turns raw analyzer bytes into parsed HL7 data and rewrites result messages before they are
 * parsed. Byte helpers locate the first MSH| and strip MLLP framing. The byte-based parsers and
 * rewriters all begin with RemoveMllpWrapper. CopyObx4ToObx3, NormalizeNegativeObxValues and
 * EnsureObrPlacerUritId rebuild the message as CR-separated text without framing, so their output
 * can go into another rewriter or into ParseOulR22. ParseOulR22, ParseOrlO34 and ParseObxMessage
 * collect MSH, MSA, PID, ORC, OBR, OBX and ERR fields into small result classes, whose numeric ids
 * stay 0 when nothing parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PelneNex.MindrayBC60R.Constants;
using PelneNex.MindrayBS240.Models;

namespace PelneNex.MindrayBS240.Hl7
{
    public static class MindrayBS240Hl7Parser
    {
        /// <summary>
        /// Returns MSH-10 through the shared protocol helper, unlike
        /// Bs240QrfDsrHl7.ExtractMessageIdFromIncomingMsh, which yields MSH-7.
        /// </summary>
        public static string ExtractMessageId(string hl7Message)
        {
            return MindrayBs240Protocol.GetMshField10MessageControlId(hl7Message);
        }

        /// <summary>
        /// Finds the start of the first <c>MSH|</c> in the byte span, skipping any bytes before it.
        /// </summary>
        public static int IndexOfMshSegmentStart(byte[] data, int offset, int count)
        {
            // Fewer than four bytes cannot hold "MSH|", and a span outside the array returns -1
            // instead of throwing.
            if (data == null || count < 4)
                return -1;
            if (offset < 0 || offset + count > data.Length)
                return -1;

            // last is the final index where a four-byte match still fits inside the span. For
            // example, offset 1 and count 10 give last 7, so data[i + 3] reaches at most index 10,
            // the last byte of the span.
            int last = offset + count - 4;
            for (int i = offset; i <= last; i++)
            {
                if (data[i] != (byte)'M')
                    continue;
                if (data[i + 1] != (byte)'S' || data[i + 2] != (byte)'H' || data[i + 3] != (byte)'|')
                    continue;
                return i;
            }

            return -1;
        }

        /// <summary>Strips MLLP (0x0B, 0x1C CR), then drops any bytes before the first <c>MSH|</c>.</summary>
        public static byte[] NormalizeHl7PayloadBytes(byte[] raw)
        {
            // Null and empty input are returned as they are.
            if (raw == null || raw.Length == 0)
                return raw;

            int start = 0;
            int end = raw.Length;
            // The start byte and the trailing end-byte/CR pair are each stripped only when
            // present, so unframed or half-framed input is accepted too.
            if (start < end && raw[start] == MindrayBC60RConstants.MLLP_START)
                start++;
            if (end - start >= 2 && raw[end - 2] == MindrayBC60RConstants.MLLP_END && raw[end - 1] == MindrayBC60RConstants.MLLP_CR)
                end -= 2;

            int contentLen = end - start;
            // Content shorter than four bytes, or content with no MSH| in it, comes back as the
            // original array with its framing intact.
            if (contentLen < 4)
                return raw;

            int mshStart = IndexOfMshSegmentStart(raw, start, contentLen);
            if (mshStart < 0)
                return raw;

            // mshStart is an index into raw, so the length runs from MSH to the content end.
            int newLen = end - mshStart;
            if (newLen <= 0)
                return raw;
            // When nothing was stripped and MSH starts at byte 0, the input array itself is
            // returned, not a copy. Otherwise a new array runs from MSH to the end of the content:
            // for example, 0x0B, two stray bytes, "MSH...", 0x1C, CR yields an array that starts
            // at "MSH" and has no trailing pair.
            if (mshStart == 0 && start == 0 && end == raw.Length)
                return raw;

            var normalized = new byte[newLen];
            Array.Copy(raw, mshStart, normalized, 0, newLen);
            return normalized;
        }

        /// <summary>Parse OBX-based result message.</summary>
        public static ObxResult ParseObxMessage(string[] segments)
        {
            // Results is created empty up front, so callers get an empty dictionary rather than
            // null when no OBX qualifies.
            var result = new ObxResult();
            result.Results = new Dictionary<string, string>();

            foreach (var segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment))
                    continue;

                var fields = segment.Split('|');
                if (fields.Length == 0) continue;

                // PID is matched on its exact first field, while OBR and OBX are matched with
                // StartsWith on the whole segment text.
                if (fields[0] == "PID")
                {
                    // A later PID that has a UUID overwrites an earlier one; a PID without one
                    // keeps the earlier value.
                    var pidUuid = TryExtractUuidFromPidFields(fields);
                    if (!string.IsNullOrEmpty(pidUuid))
                        result.Uuid = pidUuid;
                }
                else if (segment.StartsWith("OBR") && fields.Length > 2)
                {
                    var obrUuid = fields.Length > 2 ? fields[2] : "";     // OBR-2
                    var obrSample = fields.Length > 3 ? fields[3] : "";     // OBR-3: sample / order id

                    // Prefer OBR-3, else OBR-2.
                    string sampleStr = (!string.IsNullOrWhiteSpace(obrSample) ? obrSample.Trim() : null)
                                    ?? (!string.IsNullOrWhiteSpace(obrUuid) ? obrUuid.Trim() : null)
                                    ?? "";

                    // UritId is set only when the chosen id parses as a plain decimal integer. For
                    // example, OBR-3 "12345" sets both SampleId and UritId, while "A1B2" sets only
                    // SampleId.
                    if (!string.IsNullOrEmpty(sampleStr))
                    {
                        result.SampleId = sampleStr;
                        if (long.TryParse(sampleStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long oid))
                            result.UritId = oid;
                    }
                }
                else if (segment.StartsWith("OBX") && fields.Length > 5)
                {
                    // OBX-3 code^name: the name component is the result key; value in OBX-5.
                    string okey = fields.Length > 4 ? fields[3] : "";
                    var ovalue = fields[5];

                    // The key is the second caret component, for example "BHB" from "60^BHB^HL7".
                    // Without a caret, the whole OBX-3 is the key. A later OBX with the same key
                    // overwrites the earlier value.
                    if (okey.Contains("^"))
                    {
                        var components = okey.Split('^');
                        okey = components.Length > 1 ? components[1] : okey;
                    }
                    // An empty key, such as one from "60^^HL7", or an empty OBX-5 drops the row.
                    if (!string.IsNullOrEmpty(okey) && !string.IsNullOrEmpty(ovalue))
                        result.Results[okey] = ovalue;
                }
            }

            return result;
        }

        /// <summary>
        /// PID-2/3: first component that looks like a UUID (at least 32 characters and containing a dash).
        /// </summary>
        private static string TryExtractUuidFromPidFields(string[] fields)
        {
            // Only PID-2 and PID-3 are checked, PID-2 first.
            if (fields == null || fields.Length < 3 || fields[0] != "PID")
                return null;

            for (int i = 2; i <= 3 && i < fields.Length; i++)
            {
                var uuid = ExtractUuidCandidate(fields[i]);
                if (!string.IsNullOrEmpty(uuid))
                    return uuid;
            }

            return null;
        }

        private static string ExtractUuidCandidate(string field)
        {
            if (string.IsNullOrWhiteSpace(field))
                return null;

            // Only the text before the first caret is tested. A caret at index 0 leaves the whole
            // trimmed field as the candidate.
            var candidate = field.Trim();
            var caret = candidate.IndexOf('^');
            if (caret > 0)
                candidate = candidate.Substring(0, caret).Trim();

            // The test checks only for a length of at least 32 and at least one dash, not the
            // digits or the dash positions. A 36-character canonical UUID passes.
            if (candidate.Length >= 32 && candidate.IndexOf('-') >= 0)
                return candidate;

            return null;
        }

        /// <summary>Parse ORL^O34^ORL_O34 response.</summary>
        public static OrlO34Response ParseOrlO34(byte[] message)
        {
            // Empty input throws here, whereas the rewriters return such input unchanged.
            if (message == null || message.Length == 0)
                throw new ArgumentException("Message is empty", nameof(message));

            var hl7Message = RemoveMllpWrapper(message);
            // Segments are split on CR only.
            var segments = hl7Message.Split('\r');

            var response = new OrlO34Response();

            foreach (var segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment))
                    continue;

                var fields = segment.Split('|');
                if (fields.Length == 0)
                    continue;

                // MSA-1 becomes Status and MSA-2 supplies the id. Hex is tried first, so "1F"
                // gives 31 and "100" gives 256. The decimal branch is reached only for text that
                // is not valid hex, such as text with a leading minus sign.
                if (fields[0] == "MSA" && fields.Length >= 2)
                {
                    response.Status = fields[1];
                    if (fields.Length >= 3)
                    {
                        // Analyzer returns UritId as hex; try hex first, then decimal.
                        if (long.TryParse(fields[2], System.Globalization.NumberStyles.HexNumber, null, out long uritId))
                        {
                            response.UritId = uritId;
                        }
                        else if (long.TryParse(fields[2], out long decimalUritId))
                        {
                            response.UritId = decimalUritId;
                        }
                    }
                }

                // ORC-2 is parsed as decimal, and only while UritId is still 0 when the ORC is
                // reached. A later MSA still overwrites it.
                if (fields[0] == "ORC" && fields.Length >= 3)
                {
                    // Fallback: control ID in ORC-2
                    if (response.UritId == 0 && long.TryParse(fields[2], out long uritId))
                    {
                        response.UritId = uritId;
                    }
                }

                // ERR-3 becomes ErrorCode and ERR-8 becomes ErrorMessage; the message is empty
                // when the segment has fewer than nine fields. A later ERR overwrites an earlier
                // one.
                if (fields[0] == "ERR" && fields.Length >= 4)
                {
                    response.ErrorCode = fields.Length > 3 ? fields[3] : "";
                    response.ErrorMessage = fields.Length > 8 ? fields[8] : "";
                }
            }

            return response;
        }

        /// <summary>Get OUL^R22 (Unsolicited Specimen Oriented Observation) results.</summary>
        public static OulR22Result ParseOulR22(byte[] message)
        {
            if (message == null || message.Length == 0)
                throw new ArgumentException("Message is empty", nameof(message));

            var hl7Message = RemoveMllpWrapper(message);
            // CR and LF both split segments here. The fallback below runs when no segment remains,
            // or when the single segment spans the whole text because there were no breaks at all.
            var segments = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (segments.Length == 0 || (segments.Length == 1 && segments[0].Length == hl7Message.Length))
            {
                // Try splitting by just \r if \n didn't work
                segments = hl7Message.Split('\r');
            }

            var result = new OulR22Result();
            result.Results = new Dictionary<string, string>();

            foreach (var segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment))
                    continue;

                var fields = segment.Split('|');
                if (fields.Length == 0)
                    continue;

                // MSH-10 sits at index 9 because MSH-1 is the separator, so in MSH index n is
                // field n+1.
                if (fields[0] == "MSH" && fields.Length >= 10)
                {
                    result.MessageControlId = fields[9];
                }
                else if (fields[0] == "PID")
                {
                    if (fields.Length >= 4)
                    {
                        // PID-3 may have a format like "...^^^Hospital" - extract the UUID part
                        var pid3 = fields[3];
                        // PID-3 is taken up to its first caret. In effect, a candidate is kept as
                        // Uuid when it starts with "test-uuid-" or is longer than 10 characters.
                        // For example, "12345^^^^^Hospital" yields "12345", which is too short and
                        // leaves Uuid unchanged.
                        if (!string.IsNullOrEmpty(pid3))
                        {
                            // Split by ^ and take first part
                            var caret = pid3.IndexOf('^');
                            var uuidCandidate = caret > 0 ? pid3.Substring(0, caret) : pid3;
                            if (uuidCandidate.Contains("-") && uuidCandidate.Length > 20)
                            {
                                result.Uuid = uuidCandidate;
                            }
                            else if (uuidCandidate.StartsWith("test-uuid-") || uuidCandidate.Length > 10)
                            {
                                // Also accept named UUIDs from Mindray analyzer
                                result.Uuid = uuidCandidate;
                            }
                        }
                    }
                }
                else if (fields[0] == "ORC")
                {
                    // ORC-2 fills UritId only as a decimal number and only if nothing earlier set
                    // it. A hex value such as "1F" fails the parse and leaves UritId at 0.
                    if (result.UritId == 0) // Only set if not already set by OBR
                    {
                        if (fields.Length >= 3)
                        {
                            var orcField = fields[2];
                            if (!string.IsNullOrEmpty(orcField) && long.TryParse(orcField, out long uritIdValue))
                            {
                                result.UritId = uritIdValue;
                            }
                        }
                    }
                }
                else if (fields[0] == "OBR" && fields.Length >= 4 && result.UritId == 0)
                {
                    // OBR-3 often contains the UritId in some implementations
                    var obrField = fields[3];
                    // OBR-3 is tried first. When it fills UritId, the OBR-2 block below is skipped
                    // because UritId is no longer 0.
                    if (!string.IsNullOrEmpty(obrField) && long.TryParse(obrField, out long uritIdValue))
                    {
                        result.UritId = uritIdValue;
                    }
                }

                // This if is separate from the chain above, so an OBR whose OBR-3 gave no id falls
                // through to OBR-2. The else branch of this if is the only place OBX segments are
                // handled.
                if (fields[0] == "OBR" && fields.Length >= 3 && result.UritId == 0)
                {
                    // OBR-2: large values are Unix milliseconds, turned into a +03:00 timestamp
                    var obrField = fields[2];
                    if (!string.IsNullOrEmpty(obrField))
                    {
                        // A value over 10^12 is read as Unix milliseconds, shifted to +03:00 and
                        // re-encoded, so UritId becomes a 14-digit number in yyyyMMddHHmmss form.
                        // Smaller numbers are used as they are.
                        if (long.TryParse(obrField, out long mindrayTimestamp) && mindrayTimestamp > 1000000000000)
                        {
                            // Treat as Unix timestamp in milliseconds
                            var dateTimeOffset = DateTimeOffset.FromUnixTimeMilliseconds(mindrayTimestamp);
                            var localDateTimeOffset = dateTimeOffset.ToOffset(TimeSpan.FromHours(3)); // +0300
                            result.UritId = long.Parse(localDateTimeOffset.ToString("yyyyMMddHHmmss"));
                        }
                        else if (long.TryParse(obrField, out long sampleId))
                        {
                            result.UritId = sampleId;
                        }
                    }
                }
                else if (fields[0] == "OBX")
                {
                    // A row needs at least six fields so that OBX-5 exists. If the second caret
                    // component is empty, the whole OBX-3 stays the key, so "^^" remains "^^".
                    if (fields.Length >= 6)
                    {
                        var obx3 = fields[3];
                        var value = fields[5];

                        // OBX-3 such as "60^BHB^HL7": the second component is the key.
                        var key = obx3;

                        if (obx3 != null && obx3.Contains("^"))
                        {
                            var parts = obx3.Split('^');
                            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1])) key = parts[1];
                        }

                        // A repeated key overwrites the earlier value, so only the last OBX for a
                        // given code remains.
                        if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                            result.Results[key] = value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// When OBX-3 has no name component, fill it from OBX-4 (as <c>code^name</c>, or OBX-4 alone when OBX-3 is empty).
        /// The MLLP wrapper is removed from the returned payload.
        /// </summary>
        public static byte[] CopyObx4ToObx3(byte[] rawHl7)
        {
            // Input shorter than three bytes, or any failure while unwrapping, returns the
            // original array untouched.
            if (rawHl7 == null || rawHl7.Length < 3) return rawHl7;

            string text;
            try
            {
                text = RemoveMllpWrapper(rawHl7);
            }
            catch
            {
                return rawHl7;
            }

            var sb = new StringBuilder();
            // Empty lines disappear in the split and each segment is re-emitted with a CR, so LF
            // or CRLF input comes out CR-separated.
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                if (line.StartsWith("OBX|"))
                {
                    var f = line.Split('|');
                    // Split array: [3] = OBX-3, [4] = OBX-4
                    if (f.Length > 4 && !string.IsNullOrWhiteSpace(f[4]) &&
                        (string.IsNullOrEmpty(f[3]) || !f[3].Contains("^")))
                    {
                        // An empty OBX-3 takes OBX-4 alone, and a caret-free OBX-3 becomes
                        // code^name^^^^. For example, OBX-3 "60" with OBX-4 "BHB" becomes
                        // "60^BHB^^^^", which the parsers then key as "BHB".
                        f[3] = string.IsNullOrEmpty(f[3]) ? f[4].Trim() : f[3] + "^" + f[4].Trim() + "^^^^";
                    }
                    sb.Append(string.Join("|", f)).Append("\r");
                }
                else
                {
                    sb.Append(line).Append("\r");
                }
            }

            // Trailing CRs are trimmed, so the result ends with no segment terminator and no MLLP
            // framing.
            return Encoding.UTF8.GetBytes(sb.ToString().TrimEnd('\r'));
        }

        /// <summary>
        /// Optional shim: real small negatives may be sent as negative numbers. Convert them to positive
        /// for app-side display, without changing positive values.
        /// </summary>
        public static byte[] NormalizeNegativeObxValues(byte[] rawHl7)
        {
            if (rawHl7 == null || rawHl7.Length < 3) return rawHl7;

            string text;
            try
            {
                text = RemoveMllpWrapper(rawHl7);
            }
            catch
            {
                return rawHl7;
            }

            var sb = new StringBuilder();
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // changed records whether any value was rewritten. When none was, the original array,
            // possibly still framed, is returned instead of the rebuilt text.
            bool changed = false;

            foreach (var line in lines)
            {
                if (line.StartsWith("OBX|", StringComparison.Ordinal))
                {
                    var f = line.Split('|');
                    if (f.Length > 5)
                    {
                        var normalized = NormalizeNegativeValue(f[5]);
                        if (!string.Equals(normalized, f[5], StringComparison.Ordinal))
                        {
                            f[5] = normalized;
                            changed = true;
                        }
                    }
                    sb.Append(string.Join("|", f)).Append("\r");
                }
                else
                {
                    sb.Append(line).Append("\r");
                }
            }

            return changed ? Encoding.UTF8.GetBytes(sb.ToString().TrimEnd('\r')) : rawHl7;
        }

        private static string NormalizeNegativeValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            var v = value.Trim();
            // Only trimmed values that start with a minus and are longer than one character are
            // considered, so "-" and "abc" are kept as they are.
            if (v.Length <= 1 || v[0] != '-') return value;

            // Parsing uses the invariant culture, so "-1.5" is converted but "-1,5" is returned
            // unchanged. "R" formatting gives a round-trippable number, for example "-0.25"
            // becomes "0.25".
            if (!double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d))
                return value;

            // Negative values are unexpected for final numeric outputs. Store abs value for display/logging.
            if (d < 0)
                return Math.Abs(d).ToString("R", System.Globalization.CultureInfo.InvariantCulture);

            return value;
        }

        /// <summary>Sets OBR-2 of the first OBR segment to the given <see cref="RequestPost.UritId"/>.</summary>
        public static byte[] EnsureObrPlacerUritId(byte[] rawHl7, long uritId)
        {
            // A non-positive id, short input or an unwrap failure returns the input unchanged.
            if (rawHl7 == null || rawHl7.Length < 3 || uritId <= 0)
                return rawHl7;

            string text;
            try
            {
                text = RemoveMllpWrapper(rawHl7);
            }
            catch
            {
                return rawHl7;
            }

            var sb = new StringBuilder();
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The id is written in decimal, which matches the decimal parsing of OBR-3 and OBR-2
            // in ParseOulR22.
            string uid = uritId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool done = false;

            foreach (var line in lines)
            {
                if (!done && line.StartsWith("OBR|", StringComparison.Ordinal))
                {
                    var f = line.Split('|');
                    // A line with fewer than three fields is padded to three so that index 2
                    // exists. The padded slots are null, and string.Join writes them as empty.
                    if (f.Length < 3)
                    {
                        var f2 = new string[3];
                        for (int i = 0; i < f.Length; i++) f2[i] = f[i];
                        f = f2;
                    }

                    f[2] = uid;
                    sb.Append(string.Join("|", f)).Append("\r");
                    // Only the first OBR is changed; any later ones pass through as they are.
                    done = true;
                }
                else
                {
                    sb.Append(line).Append("\r");
                }
            }

            return Encoding.UTF8.GetBytes(sb.ToString().TrimEnd('\r'));
        }

        /// <summary>Removes MLLP header (0x0B) and footer (0x1C 0x0D).</summary>
        public static string RemoveMllpWrapper(byte[] message)
        {
            // Throws on null or short input; the rewriters catch this and return their input
            // unchanged.
            if (message == null || message.Length < 3)
                throw new ArgumentException("Message too short", nameof(message));

            int startIdx = 0;
            if (message[0] == MindrayBC60RConstants.MLLP_START)
            {
                startIdx = 1;
            }

            int endIdx = message.Length;
            if (message.Length >= 2 && message[message.Length - 2] == MindrayBC60RConstants.MLLP_END && message[message.Length - 1] == MindrayBC60RConstants.MLLP_CR)
            {
                endIdx = message.Length - 2;
            }

            // Framing bytes are removed only where present, and the rest is decoded as UTF-8. For
            // example, 0x0B, "MSH...", 0x1C, CR yields the text from "MSH" up to the byte before
            // 0x1C.
            return Encoding.UTF8.GetString(message, startIdx, endIdx - startIdx);
        }
    }

    /// <summary>
    /// Filled by ParseOrlO34: Status from MSA-1, UritId from MSA-2 or ORC-2, and the error fields
    /// from ERR. Anything not found stays null or 0.
    /// </summary>
    public class OrlO34Response
    {
        public string Status { get; set; }
        public long UritId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Filled by ParseOulR22. UritId 0 means no id was found in ORC, OBR-3 or OBR-2, and Results
    /// maps each OBX-3 key to its OBX-5 value.
    /// </summary>
    public class OulR22Result
    {
        public string MessageControlId { get; set; }
        public string Uuid { get; set; }
        public long UritId { get; set; }
        public Dictionary<string, string> Results { get; set; }
    }

    /// <summary>
    /// Filled by ParseObxMessage. SampleId keeps the raw OBR id text even when it is not numeric
    /// and UritId stays 0.
    /// </summary>
    public class ObxResult
    {
        public long UritId { get; set; }
        public string Uuid { get; set; }
        public string SampleId { get; set; }
        public Dictionary<string, string> Results { get; set; }
    }
}
