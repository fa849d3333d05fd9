using System;
using System.Collections.Generic;
using System.Text;
using PelneNex.MindrayBS240.Hl7;
using PelneNex.MindrayBS240.Models;

namespace PelneNex.PointcareV3.Hl7
{
    /// <summary>
    /// Заказ для анализатора Pointcare: DSR^Q03 в кадре MLLP, собранный из полей задания.
    /// Раскладка DSP — короткий формат, который читает OmlDsrParser: DSP 1 = номер пробы (uritId),
    /// DSP 2 = uuid, DSP 4 = «кличка хозяин», DSP 5-8 = дата рождения, пол, возраст, вес,
    /// DSP 18 и далее = по одному тесту (код между первым и вторым ^).
    /// </summary>
    public static class PointcareDsrBuilder
    {
        /// <summary>Дополнительный приёмник сообщений лога (помимо Trace).</summary>
        public static Action<string> Log { get; set; }

        /// <summary>MSH-10, MSA-2 и QRD-1 = messageId; null, если задания нет или у него нет номера.</summary>
        public static byte[] BuildDsr(RequestPost order, string messageId, long uritId)
        {
            if (order == null || uritId <= 0)
            {
                LogMsg($"[PointcareDsrBuilder] DSR не собран: нет задания или номера (uritId={uritId})");
                return null;
            }

            var sb = new StringBuilder();
            sb.Append($"MSH|^~\\&|LIS||||{messageId}||DSR^Q03|{messageId}|P|2.3.1||||||UTF-8|||\r");
            sb.Append($"MSA|AA|{messageId}|Message accepted|||0|\r");
            sb.Append("ERR|0|\r");
            sb.Append("QAK|SR|OK|\r");
            sb.Append($"QRD|{messageId}|R|D|1|||RD|{uritId}|OTH|||T|\r");
            sb.Append("QRF||||||RCT|COR|ALL||\r");
            sb.Append($"DSP|1||{uritId}|||\r");
            sb.Append($"DSP|2||{order.Uuid}|||\r");
            sb.Append($"DSP|4||{$"{order.NameOfAnimal} {order.NameOfOwner}".Trim()}|||\r");
            sb.Append($"DSP|5||{order.BirthDate}|||\r");
            sb.Append($"DSP|6||{order.Gender}|||\r");
            sb.Append($"DSP|7||{order.Age}|||\r");
            sb.Append($"DSP|8||{order.Weight}|||\r");
            int dsp = 18;
            foreach (var code in order.ResearchRequest ?? new List<string>())
                sb.Append($"DSP|{dsp++}||^{code}^^|||\r");
            sb.Append("DSC||\r");

            LogMsg($"[PointcareDsrBuilder] DSR^Q03 uritId={uritId}, MSH-10={messageId}, тестов: {dsp - 18}");
            return MindrayBs240Protocol.WrapMllp(sb.ToString());
        }

        private static void LogMsg(string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg);
            // A failing external log handler must not break building.
            try { Log?.Invoke(msg); } catch { }
        }
    }
}
