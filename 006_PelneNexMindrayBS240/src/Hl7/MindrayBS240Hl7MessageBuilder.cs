using System;
using System.Linq;
using System.Text;
using PelneNex.MindrayBS240.Models;

namespace PelneNex.MindrayBS240.Hl7
{
    /// <summary>OML^O33 orders (outbound) and ACK messages. Delimiters <c>|^~\&amp;</c>.</summary>
    public static class MindrayBS240Hl7MessageBuilder
    {
        public static byte[] BuildOmlO33(RequestPost order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));

            var sb = new StringBuilder();
            var now = DateTime.Now;
            var timestamp = now.ToString("yyyyMMddHHmmss");
            // The offset is fixed at +0300 whatever the local time zone of the machine.
            var msh7 = timestamp + "+0300";        // MSH-7: HL7 dateTime with timezone (sample: 20240607091518+0300)
            // UritId in uppercase hex, for example 6299305 becomes "601EA9"; ORC-2 and OBR-2 use
            // the same value.
            var msh10Control = order.UritId.ToString("X"); // MSH-10: message control ID
            var name = MindrayBs240Protocol.EscapeHl7(order.NameOfAnimal);
            var owner = MindrayBs240Protocol.EscapeHl7(order.NameOfOwner);

            // MSH|^~\&||LAB|VCHECK C10||20240607091518+0300||OML^O33^OML_O33|00601EA9|P|2.5.1|||NE||AL||UNICODE UTF-8|||LAB-28^IHE
            sb.AppendFormat("MSH|^~\\&||LAB|VCHECK C10||{0}||OML^O33^OML_O33|{1}|P|2.5.1|||NE||AL||UNICODE UTF-8|||LAB-28^IHE",
                msh7, msh10Control);
            sb.Append(MindrayBs240Protocol.CrChar);

            // PID with id, name, birth date, sex and owner; the order carries no species or breed, so
            // these are always sent as Canine|Mixed
            var sexCode = FormatGender(order.Gender);
            // An unparseable birth date leaves PID-7 empty instead of failing the order.
            var birthDateFormatted = FormatBirthDate(order.BirthDate);

            // PID|||12345^^^^^Hospital||Aaa^^^^^^L||19910101|Male|||||||||||||pettestowner|||||||||||||||Canine|Mixed
            sb.AppendFormat("PID|||{0}^^^^^Hospital||{1}^^^^^^L||{2}|{3}|||||||||||||||{4}|||||||||||||||Canine|Mixed",
                order.Uuid ?? "",
                name,
                birthDateFormatted,
                sexCode,
                owner);
            sb.Append(MindrayBs240Protocol.CrChar);

            // PV1||E|^3001||||Doctor
            sb.Append("PV1||E|^3001||||Doctor\r");

            // SPM|1|||Serum|||||||P^Patient^HL70369  - Sample type
            sb.Append("SPM|1|||Serum|||||||P^Patient^HL70369\r");

            // SAC|||00601EA9 - container identifier: UritId in hex, as in ORC-2 and OBR-2
            sb.AppendFormat("SAC|||{0}\r", msh10Control);

            // ORC|NW|00601EA9|12345^IHE_OM_OP^1.3.6.1.4.1.12559.11.1.2.2.4.4^ISO||IP||||20240607091518+0300
            var orcPlacerId = order.UritId.ToString("X");
            sb.AppendFormat("ORC|NW|{0}|12345^IHE_OM_OP^1.3.6.1.4.1.12559.11.1.2.2.4.4^ISO||IP||||{1}\r",
                orcPlacerId, msh7);

            // OBR||00601EA9 (UritId in hex)
            var obrId = order.UritId.ToString("X");
            sb.AppendFormat("OBR||{0}||DC001B^Comprehensive 17^VCHECK\r",
                obrId);
            // Extended lab data: age and weight as OBX; an absent value leaves OBX-5 empty
            var ageVal = order.Age ?? "";
            var weightVal = order.Weight ?? "";
            sb.AppendFormat("OBX|1|NM|^Age||{0}|Months|||||F||||||||||||||||||SCI\r", ageVal);
            sb.AppendFormat("OBX|2|NM|^Weight||{0}|kg|||||F||||||||||||||||||SCI\r", weightVal);
            var payload = sb.ToString();

            // HL7 v2 MLLP: VT + content + FS + CR
            var bytes = new StringBuilder();
            // The MLLP frame is built by hand here: VT, then the payload, then FS and CR.
            bytes.Append('\x0B');
            bytes.Append(payload);
            bytes.Append('\x1C');
            bytes.Append('\r');

            return Encoding.UTF8.GetBytes(bytes.ToString());
        }

        /// <summary>ACK^R22 from gateway to analyzer after OUL^R22: <c>AA</c> or <c>AE</c>.</summary>
        public static byte[] BuildAckR22(string originalMessageId, string ackStatus = "AA")
        {
            var sb = new StringBuilder();
            var now = DateTime.Now;

            // MSH segment
            sb.AppendFormat("MSH|^~\\&|VCHECK C10|LAB|LAB|VCHECK C10|{0}||ACK^R22^ACK|{1}|P|2.5.1",
                now.ToString("yyyyMMddHHmmss"),
                originalMessageId);
            sb.Append(MindrayBs240Protocol.CrChar);

            // MSA segment
            sb.AppendFormat("MSA|{0}|{1}",
                ackStatus,
                originalMessageId);
            sb.Append(MindrayBs240Protocol.CrChar);

            // HL7 v2: VT + content + FS + CR
            var payload = sb.ToString();
            var bytes = new StringBuilder();
            bytes.Append('\x0B');
            bytes.Append(payload);
            bytes.Append('\x1C');
            bytes.Append('\r');

            return System.Text.Encoding.UTF8.GetBytes(bytes.ToString());
        }

        /// <summary>Acknowledge RAW (no VT start byte, segments separated by LF).</summary>
        public static byte[] BuildAckRaw(string originalMessageId, string ackStatus = "AA")
        {
            var sb = new StringBuilder();
            var now = DateTime.Now;

            // MSH segment
            sb.AppendFormat("MSH|^~\\&|urit|8030|||{0}||ACK^O01|{1}|P|2.3.1\n",
                now.ToString("yyyyMMddHHmmss"),
                originalMessageId);

            // MSA segment
            sb.AppendFormat("MSA|{0}|{1}\n",
                ackStatus,
                originalMessageId);

            // End marker
            sb.Append('\x1C'); // FS (File Separator)
            sb.Append('\r');   // CR

            return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>Format gender code: M=Male, F=Female</summary>
        private static string FormatGender(string gender)
        {
            // Empty, unknown and unrecognised inputs all become "Male".
            if (string.IsNullOrEmpty(gender))
                return "Male";
            
            // Uses ToUpper with the current culture, so matching depends on the machine's culture.
            switch (gender.ToUpper())
            {
                case "M": return "Male";
                case "F": return "Female";
                case "NM":
                case "NEUTERED MALE": return "Neutered Male";
                case "SF":
                case "SPAYED FEMALE": return "Spayed Female";
                case "U":
                case "UNKNOWN": return "Male"; // Default for unknown
                default: return "Male";
            }
        }

        /// <summary>Convert stored birth date to HL7 <c>yyyyMMdd</c>.</summary>
        private static string FormatBirthDate(string birthDate)
        {
            if (string.IsNullOrEmpty(birthDate))
                return "";
            
            // If already in YYYYMMDD format
            if (birthDate.Length == 8 && System.Text.RegularExpressions.Regex.IsMatch(birthDate, @"^\d{8}$"))
                return birthDate;
            
            // Try to parse other formats
            // e.g., YYYY-MM-DD, DD/MM/YYYY, MM/DD/YYYY
            if (DateTime.TryParse(birthDate, out DateTime dt))
            {
                return dt.ToString("yyyyMMdd");
            }
            
            return ""; // Can't format, return empty
        }
    }
}
