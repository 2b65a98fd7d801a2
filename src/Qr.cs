/*
 * Turns text into a QR code drawn as frozen WPF geometry at error-correction level M, one unit per
 * module, so a Path can scale it to any size.
 */
using System.Windows;
using System.Windows.Media;
using QRCoder;

namespace Ralrimex.Setup
{
    // Geometry döndürür (Path.Data).
    internal static class Qr
    {
        public static Geometry Of(string text)
        {
            if (string.IsNullOrEmpty(text)) return null; // QRCoder boş metinde istisna verir
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            {
                // Rows are indexed by y and columns by x; true marks a dark module.
                var modules = data.ModuleMatrix;
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    for (int y = 0; y < modules.Count; y++)
                        for (int x = 0; x < modules[y].Length; x++)
                            if (modules[y][x])
                            {
                                // Each dark module becomes its own closed, filled 1×1 square;
                                // neighbouring squares are not merged into larger shapes.
                                ctx.BeginFigure(new Point(x, y), true, true);
                                ctx.PolyLineTo(new[] {
                                    new Point(x + 1, y), new Point(x + 1, y + 1), new Point(x, y + 1) }, false, false);
                            }
                    // Sınırların tüm matrisi kapsaması için görünmez çapraz çizgi
                    ctx.BeginFigure(new Point(0, 0), false, false);
                    ctx.LineTo(new Point(modules.Count, modules.Count), false, false);
                }
                // Freezing makes the geometry read-only, so it can be shared across threads and
                // bindings without copying.
                geo.Freeze();
                return geo;
            }
        }
    }
}
