/*
 * Checks that pens, brushes and fonts keep their values when converted. PenInfo and BrushInfo go
 * through an XmlSerializer round trip to text and back. A BrushInfo built from a linear gradient
 * must paint as a LinearGradientBrush with both of its colours. FontInfo goes from a Font and back
 * to a Font, keeping its name, size and style.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Xunit;

namespace Evvitor.Tests
{
    public class DrawingValuesTests
    {
        // The method configuration (global pens and brushes, the pens and brushes of shape types)
        // is read with the XmlSerializer; a translucent colour must keep its alpha.
        [Fact]
        public void PenAndBrush_WrittenAndReadByTheConfigurationXml_StayTheSame()
        {
            // Alpha 0x80 rather than 0xFF, so the comparison below fails if the alpha channel is
            // lost on the way.
            var pen = new PenInfo(DashStyle.Dash, 2.5f, Color.FromArgb(0x80, 0x10, 0x20, 0x30)) { PenKey = "Thin" };
            var brush = new BrushInfo(BrushType.Hatch, HatchStyle.Cross, Color.DarkGray) { BrushKey = "Grid" };

            var penBack = RoundTrip(pen);
            var brushBack = RoundTrip(brush);

            Assert.Equal(pen, penBack);
            // The key is checked on its own, so it is covered whether or not the type's equality
            // compares it.
            Assert.Equal("Thin", penBack.PenKey);
            Assert.Equal(brush, brushBack);
            Assert.Equal("Grid", brushBack.BrushKey);
        }

        [Fact]
        public void Brush_ToBrush_PaintsItsGradient()
        {
            var gradient = BrushInfo.CreateLinearGradient(Color.Red, Color.Blue, LinearGradientMode.Horizontal, null);

            using (var brush = new BrushInfo(gradient).ToBrush(new RectangleF(0, 0, 10, 10)))
            {
                var linear = Assert.IsType<LinearGradientBrush>(brush);
                // The colours are compared through ToArgb because Color equality also compares
                // names, and a named Color.Red would differ from an unnamed colour with the same
                // ARGB.
                Assert.Equal(Color.Red.ToArgb(), linear.LinearColors[0].ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), linear.LinearColors[1].ToArgb());
            }
        }

        // Labels and renderers turn FontInfo into fonts and back; size and style must survive.
        [Fact]
        public void Font_FromFontAndBack_KeepsFaceSizeAndStyle()
        {
            using (var font = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold | FontStyle.Italic))
            using (var back = FontInfo.FromFont(font).ToFont())
            {
                Assert.Equal(font.Name, back.Name);
                // The Font constructor used above takes its size in points by default, so 12 is
                // expected unchanged.
                Assert.Equal(12f, back.SizeInPoints);
                Assert.True(back.Bold && back.Italic && !back.Underline);
            }
        }

        /// <summary>
        /// Serializes to a string and deserializes from that same text, so T must meet
        /// XmlSerializer's needs, such as a public parameterless constructor.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                using (var reader = new StringReader(writer.ToString()))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
        }
    }
}
