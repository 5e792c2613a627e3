// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): CoreText, headless.
// Fonts have plausible fixed-pitch metrics so text-mode screens get a size; a line draws no glyphs,
// but each character's cell in its background colour and a non-blank character as a block of its
// foreground colour, so that a text screen's layout can be read from the pixels.
using System;
using CoreGraphics;
using Foundation;

namespace CoreText
{
	public class CTFont : NSObject
	{
		public CTFont(string name, nfloat size) { Name = name; Size = size; }
		public string Name { get; }
		public nfloat Size { get; }
		public nfloat AscentMetric => Size * 0.75f;
		public nfloat DescentMetric => Size * 0.25f;
		public nfloat LeadingMetric => 0;
	}

	public class CTStringAttributes
	{
		public CTFont Font { get; set; }
		public CGColor ForegroundColor { get; set; }
		public CGColor BackgroundColor { get; set; }
	}

	public class CTLine : NSObject
	{
		readonly NSAttributedString text;
		public CTLine(NSAttributedString value) { text = value; }
		/// <summary>Width of the line: 0.6 em per character.</summary>
		public double GetTypographicBounds() => text.Value.Length * 0.6 * (double)(text.Font?.Size ?? 12);

		/// <summary>From the text position on the baseline: cells 0.6 em wide, from the descent below the
		/// baseline to the ascent above it; a character's block fills its cell above the baseline.</summary>
		public void Draw(CGContext context)
		{
			var font = text.Font ?? new CTFont("", 12);
			double width = 0.6 * (double)font.Size, x = (double)context.TextPosition.X, y = (double)context.TextPosition.Y;
			for (int i = 0; i < text.Value.Length; i++, x += width) {
				var (foreground, background) = text.Colours[i];
				if (background != null) context.Fill(new CGRect(x, y - (double)font.DescentMetric, width, (double)(font.DescentMetric + font.AscentMetric)), background);
				if (foreground != null && text.Value[i] != ' ' && text.Value[i] != '\0') context.Fill(new CGRect(x, y, width, (double)font.AscentMetric), foreground);
			}
		}
	}
}
