/*
 * Holds the text, alignment, length and precision settings for one formatted item.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface {
	public class n_style {
		public string Text = string.Empty;
		public string Item = string.Empty;
		public string Alignment = "L";
		public int Length = 0;
		public int Prec = 0;
		
		public n_style() {
		}
	}
}
