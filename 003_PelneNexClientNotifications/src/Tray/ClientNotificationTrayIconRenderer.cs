using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace PelneNex.ClientNotifications.Tray
{
    /// <summary>
    /// Рисует значок трея: круг цвета статуса сервера и оранжевую точку, если есть непрочитанные.
    /// </summary>
    public static class ClientNotificationTrayIconRenderer
    {
        private const int Size = 16;

        /// <summary>
        /// Online is green, Offline red, Unknown grey. The icon is built from an in-memory .ico, so
        /// it owns its handle and the caller's Dispose frees it.
        /// </summary>
        public static Icon CreateTrayIcon(ClientNotificationTrayServerStatus status, bool hasUnread)
        {
            var color = status switch
            {
                ClientNotificationTrayServerStatus.Online => Color.ForestGreen,
                ClientNotificationTrayServerStatus.Offline => Color.Firebrick,
                _ => Color.Gray
            };

            using (var bitmap = new Bitmap(Size, Size))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                using (var brush = new SolidBrush(color))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.FillEllipse(brush, 1, 1, Size - 3, Size - 3);
                    if (hasUnread)
                    {
                        graphics.FillEllipse(Brushes.Orange, Size - 8, 0, 7, 7);
                        graphics.DrawEllipse(Pens.White, Size - 8, 0, 7, 7);
                    }
                }

                // One 32-bit image: ICONDIR, ICONDIRENTRY, BITMAPINFOHEADER (height doubled for
                // the mask), BGRA rows bottom-up, then an all-zero AND mask (alpha decides).
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);
                int imageBytes = 40 + Size * Size * 4 + Size * 4;
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write((byte)Size);
                writer.Write((byte)Size);
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)32);
                writer.Write(imageBytes);
                writer.Write(22);
                writer.Write(40);
                writer.Write(Size);
                writer.Write(Size * 2);
                writer.Write((short)1);
                writer.Write((short)32);
                writer.Write(new byte[24]);
                for (int y = Size - 1; y >= 0; y--)
                {
                    for (int x = 0; x < Size; x++)
                        writer.Write(bitmap.GetPixel(x, y).ToArgb());
                }
                writer.Write(new byte[Size * 4]);
                stream.Position = 0;
                return new Icon(stream);
            }
        }
    }
}
