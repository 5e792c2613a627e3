// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): CoreText, headless.
// Fonts have plausible fixed-pitch metrics so text-mode screens get a size; lines draw nothing.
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
		public void Draw(CGContext context) { }
	}
}
