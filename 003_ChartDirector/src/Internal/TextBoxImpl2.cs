/*
 * Holds a label's value, text, flag bits, layer and text box. Also defines a text box whose own
 * rotation angle applies only when the base class reports none. SetText reads prefix characters in
 * the label text as flags before storing the text that remains.
 */
using ChartDirector;
namespace ChartDirector.Internal
{
	internal class TextSpec
	{
		internal const int FlagOmitValue = 1;

		internal const int FlagSkipText = 2;

		internal const int FlagBorderless = 4;

		internal const int FlagAutoWrap = 8;

		internal const int FlagHasText = 16;

		private double value;

		private string text;

		private int flags;

		private int layer;

		private TextBoxImpl2 textBox;

		internal TextSpec(double initialValue, int initialFlags)
		{
			// -1.7E+308 is stored as 1.7E+308 with flag 1 set.
			if (initialValue == -1.7E+308) {
				initialValue = 1.7E+308;
				initialFlags |= 1;
			}
			value = initialValue;
			text = null;
			layer = 0;
			flags = initialFlags;
			textBox = null;
		}

		internal bool HasFlag(int flag)
		{
			return (flags & flag) != 0;
		}

		internal bool IsBlank()
		{
			return ChartMath.yq(text) && value == 1.7E+308 && HasFlag(2);
		}

		internal string GetText()
		{
			return text;
		}

		internal void SetText(string newText)
		{
			// A leading '-' sets flag 1 and a leading '~' sets flag 2; a following '~' also sets
			// flag 4, and a backslash before either character keeps it as literal text. Example:
			// "-~Total" gives flags 1, 4 and 16 with text "Total", and "-\~x" keeps "~x".
			if (ChartMath.yq(newText)) {
				flags |= 2;
			} else {
				char first = newText[0];
				if (first == '-' || first == '~') {
					flags |= ((first == '-') ? 1 : 2);
					if (newText.Length <= 1) {
						newText = null;
					} else {
						char second = newText[1];
						if (second == '~') {
							flags |= 4;
							newText = newText.Substring(2);
						} else if (second == '\\' && newText.Length > 2 && newText[2] == '~') {
							newText = newText.Substring(2);
						} else {
							newText = newText.Substring(1);
						}
					}
				} else if (first == '\\' && newText.Length > 1) {
					char escaped = newText[1];
					if (escaped == '-' || escaped == '~') {
						newText = newText.Substring(1);
					}
				}
			}
			// Flag 16 is set on every call. The text is stored as null when ChartMath.yq holds for
			// it.
			flags |= 16;
			text = (ChartMath.yq(newText) ? null : newText);
		}

		internal double GetValue()
		{
			return value;
		}

		internal int GetFlags()
		{
			return flags;
		}

		internal void AddFlags(int flag)
		{
			flags |= flag;
		}

		internal int GetLayer()
		{
			return layer;
		}

		internal void SetLayer(int newLayer)
		{
			layer = newLayer;
		}

		internal void SetTextBox(TextBoxImpl2 box)
		{
			textBox = box;
		}

		internal TextBoxImpl2 GetTextBox()
		{
			return textBox;
		}

		internal TextSpec Clone()
		{
			// The copy carries value, flags, text and layer but leaves the text box unset.
			return new TextSpec(value, flags)
			{
				text = text,
				layer = layer
			};
		}
	}
	internal class RotatedTextBox2 : TextBoxImpl2
	{
		/// <summary>
		/// When the base class reports this marker angle, the angle set here is used instead.
		/// </summary>
		internal const double NoAngleSentinel = 0.000135792468;

		private double angle;

		internal RotatedTextBox2(DrawArea drawArea)
			: base(drawArea)
		{
		}

		internal void SetAngle(double newAngle)
		{
			// Invalidation happens only when the effective angle changes, so setting an angle that
			// the base angle overrides triggers nothing.
			double textAngle = getTextAngle();
			angle = ChartMath.c(newAngle, 360.0);
			if (textAngle != getTextAngle()) {
				invalidate();
			}
		}

		internal override double getTextAngle()
		{
			double textAngle = base.getTextAngle();
			if (textAngle != 0.000135792468) {
				return textAngle;
			}
			return angle;
		}
	}
}
