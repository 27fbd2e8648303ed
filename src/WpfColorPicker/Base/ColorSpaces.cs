/*
 * Converts WPF colours to and from HSB, HSL, CMYK, CIE XYZ, xy chromaticity and Yxy, and between
 * colour temperature in kelvin and RGB. The public static methods on the outer class are the entry
 * points: they build one of the nested value structs and pass it to a nested static converter
 * (HsvConverter, HslConverter, XyzConverter, YxyConverter), which does the arithmetic. Every float
 * component setter on the structs clamps to 0..1, so values passed between the converters stay
 * normalised and out-of-range arithmetic saturates instead of growing. Conversions back to Color
 * produce an opaque colour with alpha 255. The only shared state is the white reference of
 * XyzConverter, which is set once.
 */
using System;
using System.Windows.Media;

namespace WpfColorPicker.Base
{
	public class ColorSpaces
	{
		/// <summary>
		/// The constructor is private and every member is static, so nothing creates an instance.
		/// </summary>
		private ColorSpaces()
		{
		}


		/// <summary>
		/// Replaces the brightness of c in HSB space and converts back. The HSB setter clamps the
		/// brightness to 0..1, and the result is opaque because HsvConverter.ToColor always emits
		/// alpha 255.
		/// </summary>
		public static System.Windows.Media.Color SetBrightness(System.Windows.Media.Color c, float brightness)
		{
			ColorSpaces.HSB color = ColorToHSB(c);
			color.B = brightness;
			return HSB_ToColor(color);
		}

		/// <summary>
		/// Multiplies brightness by theScale and clamps the product to 0..1, so scaling a B of 0.7
		/// by 2 gives 1, not 1.4.
		/// </summary>
		public static System.Windows.Media.Color ScaleBrightness(System.Windows.Media.Color c, float theScale)
		{
			ColorSpaces.HSB color = ColorSpaces.ColorToHSB(c);
			color.B *= theScale;
			return HSB_ToColor(color);
		}

		/// <summary>
		/// Does the same round trip as SetBrightness but replaces the saturation, clamped to 0..1.
		/// </summary>
		public static System.Windows.Media.Color SetSaturation(System.Windows.Media.Color c, float Saturation)
		{
			ColorSpaces.HSB color = ColorSpaces.ColorToHSB(c);
			color.S = Saturation;
			return HSB_ToColor(color);
		}

		/// <summary>
		/// A scale of 0 turns the colour into a grey at the same HSB brightness, because p, q and t
		/// then all equal the value.
		/// </summary>
		public static System.Windows.Media.Color ScaleSaturation(System.Windows.Media.Color c, float theScale)
		{
			ColorSpaces.HSB color = ColorSpaces.ColorToHSB(c);
			color.S *= theScale;
			return HSB_ToColor(color);
		}

		/// <summary>
		/// Hue is a fraction of the circle in 0..1, not degrees; 0.5 gives cyan for a fully
		/// saturated colour.
		/// </summary>
		public static System.Windows.Media.Color SetHue(System.Windows.Media.Color c, float Hue)
		{
			ColorSpaces.HSB color = ColorSpaces.ColorToHSB(c);
			color.H = Hue;
			return HSB_ToColor(color);
		}

		/// <summary>
		/// Scaling the hue fraction does not wrap around the circle. A product above 1 is clamped
		/// to 1, which HsvConverter.ToColor maps to the same red as 0.
		/// </summary>
		public static System.Windows.Media.Color ScaleHue(System.Windows.Media.Color c, float theScale)
		{
			ColorSpaces.HSB color = ColorSpaces.ColorToHSB(c);
			color.H *= theScale;
			return HSB_ToColor(color);
		}

		/// <summary>
		/// Picks near-black or near-white text for the given colour. The value computed is one
		/// minus the weighted luma, so it is 0 for white and 1 for black; white therefore gives
		/// 5,5,5 and black gives 250,250,250. The input alpha plays no part.
		/// </summary>
		public static Color ContrastColor(System.Windows.Media.Color color)
		{
			int d = 0;
			double darkness = 1.0 - (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
			if (darkness < 0.5)
				d = 5;
			else
				d = 250;
			return Color.FromArgb(255, (byte)d, (byte)d, (byte)d);
		}

		/// <summary>
		/// Returns the fully saturated colour at the opposite hue, with theHue in degrees: 0
		/// becomes 180, which HSL2RGB turns into 0,255,255.
		/// </summary>
		public static Color ContrastColor(int theHue)
		{
			int[] c = HSL2RGB((theHue + 180) % 360, 100, 100);
			return Color.FromRgb((byte)c[0], (byte)c[1], (byte)c[2]);
		}

		/// <summary>
		/// Builds an RGB triple from hue in degrees, with s and l as percentages. i is the channel
		/// held at 255, j is the signed distance in degrees from that channel's centre, and k is
		/// the neighbouring channel that gets the partial value. For h = 30: i = 0, j = 30 and k =
		/// 1, which gives 255,127,0 before the s and l steps.
		/// </summary>
		public static int[] HSL2RGB(int h, int s, int l)
		{
			int[] rgb = new int[3];

			int i = ((h + 60) % 360) / 120;
			int j = ((h + 60) % 360) - (120 * i + 60);
			int k = (i + (j >= 0 ? 1 : -1) + 3) % 3;

			rgb[i] = 255;
			rgb[k] = (int)(Math.Abs(j) / 60.0f * 255.0f);

			// Lower s pulls each channel toward 255 by (100 - s) percent; s = 100 leaves the
			// channels unchanged and s = 0 gives white.
			for (int x = 0; x < 3; x++)
				rgb[x] += (int)((255 - rgb[x]) * ((100 - s) / 100.0f));

			// l then scales every channel down by (100 - l) percent, so l = 100 keeps the colour
			// and l = 0 gives black. Both steps truncate through the int cast.
			for (int x = 0; x < 3; x++)
				rgb[x] -= (int)(rgb[x] * (100 - l) / 100.0f);

			return rgb;
		}

		public static System.Windows.Media.Color HSL_ToColor(HSL theItem)
		{
			return HslConverter.ToColor(theItem);
		}

		public static HSL ColorToHSL(System.Windows.Media.Color theColor)
		{
			HSL hsl = new HSL();
			HslConverter.ToColorSpace(theColor, ref hsl);
			return hsl;
		}

		/// <summary>
		/// Converts with a white value of 0.
		/// </summary>
		public static HSB ColorToHSB(System.Windows.Media.Color theColor)
		{
			return ColorToHSB(theColor, 0);
		}

		/// <summary>
		/// W only carries theWhiteValue through; HsvConverter fills H, S and B from the colour and
		/// leaves W as it was set.
		/// </summary>
		public static HSB ColorToHSB(System.Windows.Media.Color theColor, byte theWhiteValue)
		{
			HSB hsb = new HSB();
			hsb.W = theWhiteValue;
			HsvConverter.ToColorSpace(theColor, ref hsb);
			return hsb;
		}

		public static System.Windows.Media.Color HSB_ToColor(HSB theColor)
		{
			if (theColor.H < 0f || theColor.S < 0f || theColor.B < 0f ||
				theColor.H > 1f || theColor.S > 1f || theColor.B > 1f)
			{
				throw new Exception("Illegal Argument.");
			}
			return HsvConverter.ToColor(theColor);
		}

		/// <summary>
		/// Converts HSB to HSL with L = B(2 - S)/2 and S = B·S / (1 - |2L - 1|), or S 0 where L is 0
		/// or 1; the hue is shared. Example: S 0.5 and B 0.8 give L 0.6 and S 0.4 / 0.8 = 0.5.
		/// </summary>
		public static HSL HSB_ToHSL(HSB theItem)
		{
			HSL hsl = new HSL();
			hsl.H = theItem.H;
			hsl.S = 0;
			hsl.L = 0.5f * theItem.B * (2f - theItem.S);
			hsl.S = hsl.L == 0.0 || hsl.L == 1.0 ? 0.0f : theItem.B * theItem.S / (1f - Math.Abs(2f * hsl.L - 1f));
			return hsl;
		}

		/// <summary>
		/// Inverts HSB_ToHSL with B = L + S·min(L, 1 - L) and S = 2(1 - L/B), or S 0 where B is 0.
		/// Example: L 0.6 and S 0.5 give B 0.8 and S 0.5, which recovers the HSB_ToHSL example.
		/// </summary>
		public static HSB HSL_ToHSB(HSL theItem)
		{
			HSB hsb = new HSB();
			hsb.H = theItem.H;
			hsb.S = 0.0f;
			hsb.B = theItem.L + 0.5f * theItem.S * (1f - Math.Abs(2f * theItem.L - 1f));
			hsb.S = hsb.B == 0.0 ? 0.0f : 2f * (1f - theItem.L / hsb.B);
			return hsb;
		}

		/// <summary>
		/// Each of C, M and Y is one minus the channel fraction, and K is the smallest of them.
		/// Example: 100,150,200 gives C 0.608, M 0.412, Y 0.216 and K 0.216. When any channel is
		/// 255 the minimum is 0, and K keeps its default of 0.
		/// </summary>
		public static CMYK ColorToCMYK(System.Windows.Media.Color c)
		{
			CMYK color = new CMYK();
			float minCMY = 1f;
			color.C = ((255 - c.R) / 255.0f);
			if (minCMY > color.C)
				minCMY = color.C;
			color.M = ((255 - c.G) / 255.0f);
			if (minCMY > color.M)
				minCMY = color.M;
			color.Y = ((255 - c.B) / 255.0f);
			if (minCMY > color.Y)
				minCMY = color.Y;
			if (minCMY > 0)
				color.K = minCMY;
			return color;
		}

		/// <summary>
		/// Each channel is 255 minus 255 times C, M or Y, rounded through FloatExtension.Round.
		/// </summary>
		public static System.Windows.Media.Color CMYK_ToColor(CMYK theCMYK)
		{
			int r = FloatExtension.Round(255 - 255 * theCMYK.C);
			int g = FloatExtension.Round(255 - 255 * theCMYK.M);
			int b = FloatExtension.Round(255 - 255 * theCMYK.Y);
			return System.Windows.Media.Color.FromArgb(255, (byte)r, (byte)g, (byte)b);
		}

		/// <summary>
		/// Approximates the RGB colour of a light source at theTemperature kelvin. The input is
		/// clamped to 1000..60000 and worked in hundreds of kelvin. Below 66, red is fixed at 255
		/// while green and blue follow logarithmic curves; from 66 up, blue is fixed at 255 while
		/// red and green follow other curves. Each channel is clamped to 0..255 before rounding.
		/// </summary>
		public static System.Windows.Media.Color Temperature_ToColor(int theTemperature)
		{
			if (theTemperature < ColorValue.MIN_TEMPERATURE)
				theTemperature = ColorValue.MIN_TEMPERATURE;
			else if (theTemperature > ColorValue.VMAX_TEMPERATURE)
				theTemperature = ColorValue.VMAX_TEMPERATURE;

			double tmpKelvin = theTemperature / 100.0;

			double red;
			if (tmpKelvin < 66.0)
				red = 255;
			else
			{
				// At 6600 K this term is 11, and the curve gives about 256.7, which the clamp
				// below caps at 255.
				red = tmpKelvin - 55.0;
				red = 351.97690566805693
					+ 0.114206453784165 * red
					- 40.25366309332127 * Math.Log(red);
				if (red < 0) red = 0;
				if (red > 255) red = 255;
			}

			double green;
			if (tmpKelvin < 66.0)
			{
				// Example: 1000 K gives 10, so green is -155.25 - 0.446·8 + 104.49·ln 8 ≈ 58; red
				// is 255 and blue is 0, which gives 255,58,0.
				green = tmpKelvin - 2;
				green = -155.25485562709179
					- 0.44596950469579133 * green
					+ 104.49216199393888 * Math.Log(green);
				if (green < 0) green = 0;
				if (green > 255) green = 255;
			}
			else
			{
				green = tmpKelvin - 50.0;
				green = 325.4494125711974
					+ 0.07943456536662342 * green
					- 28.0852963507957 * Math.Log(green);
				if (green < 0) green = 0;
				if (green > 255) green = 255;
			}

			double blue;
			if (tmpKelvin >= 66.0)
				blue = 255;
			else
			{
				// Blue stays 0 up to 2000 K; the log curve is evaluated only above that.
				if (tmpKelvin <= 20.0)
					blue = 0;
				else
				{
					blue = tmpKelvin - 10;
					blue = -254.76935184120902
						+ 0.8274096064007395 * blue
						+ 115.67994401066147 * Math.Log(blue);
					if (blue < 0) blue = 0;
					if (blue > 255) blue = 255;
				}
			}

			return System.Windows.Media.Color.FromArgb(255, (byte)FloatExtension.Round((float)red), (byte)FloatExtension.Round((float)green), (byte)FloatExtension.Round((float)blue));
		}

		/// <summary>
		/// Estimates the kelvin value of a colour by bisecting 1000..10000. Each step renders the
		/// midpoint with Temperature_ToColor and compares its blue-to-red ratio with that of
		/// theColor. The upper bound moves down when the rendered ratio is at least as large, and
		/// the lower bound moves up otherwise. Only red and blue matter; green has no effect.
		/// Colours whose ratio lies beyond those of the end points settle near 1000 or 10000.
		/// </summary>
		public static int ColorToTemperature(System.Windows.Media.Color theColor)
		{
			float lastTemp = 0;
			float temp = 0;
			float epsilon = 0.4f;
			float lower = ColorValue.MIN_TEMPERATURE;
			float upper = ColorValue.MAX_TEMPERATURE;

			// A zero red channel is treated as 1 so the ratio never divides by zero; the rendered
			// colour gets the same treatment.
			byte r = theColor.R == 0 ? (byte)1 : theColor.R;

			// The interval halves each step, from 9000 down to at most 0.4, which takes 15 steps.
			// The lastTemp check ends the loop early if float precision stops the midpoint from
			// moving.
			while ((upper - lower) > epsilon)
			{
				temp = (upper + lower) / 2;
				if (lastTemp == temp)
					break;

				// Temperature_ToColor takes the midpoint truncated to an int, so midpoints within
				// the same whole kelvin give the same colour.
				Color t = Temperature_ToColor((int)temp);
				byte rr = t.R == 0 ? (byte)1 : t.R;

				if (((float)t.B / rr) >= ((float)theColor.B / r))
				{
					if (temp >= lower)
						upper = temp;
					else
						lower = temp;
				}
				else
				{
					if (temp <= upper)
						lower = temp;
					else
						upper = temp;
				}
				lastTemp = temp;
			}
			// Returns the last midpoint rounded, not either bound.
			return (FloatExtension.Round(temp));
		}

		private static float Max(float a, float b)
		{
			return a > b ? a : b;
		}

		private static float Min(float a, float b)
		{
			return a < b ? a : b;
		}

		/// <summary>
		/// Converts between sRGB colours and CIE XYZ and xy, using the sRGB transfer curve and its
		/// 3×3 matrices. Every XYZ component is assigned through the struct setters, so it is
		/// clamped to 0..1.
		/// </summary>
		internal static class XyzConverter
		{
			/// <summary>
			/// Reference white with X, Y and Z all 1, set once in the static constructor.
			/// </summary>
			internal static ColorSpaces.XYZ WhiteReference { get; private set; }

			static XyzConverter()
			{
				WhiteReference = new ColorSpaces.XYZ()
				{
					X = 1f,
					Y = 1f,
					Z = 1f
				};
			}

			/// <summary>
			/// Takes the cube root through Math.Pow with an exponent of one third. Math.Pow returns
			/// NaN for a negative base, so only a non-negative n gives a number.
			/// </summary>
			internal static float CubicRoot(float n)
			{
				return (float)Math.Pow(n, 1f / 3f);
			}

			/// <summary>
			/// Linearises each channel with PivotRgb, then applies the RGB-to-XYZ matrix. Example:
			/// pure red 255,0,0 gives X 0.4124, Y 0.2126 and Z 0.0193.
			/// </summary>
			internal static void ToColorSpace(System.Windows.Media.Color color, ref ColorSpaces.XYZ item)
			{
				float r = XyzConverter.PivotRgb(color.R / 255f);
				float g = XyzConverter.PivotRgb(color.G / 255f);
				float b = XyzConverter.PivotRgb(color.B / 255f);
				item.X = r * 0.4124f + g * 0.3576f + b * 0.1805f;
				item.Y = r * 0.2126f + g * 0.7152f + b * 0.0722f;
				item.Z = r * 0.0193f + g * 0.1192f + b * 0.9505f;
			}

			/// <summary>
			/// Derives chromaticity x = X/(X+Y+Z) and y = Y/(X+Y+Z). Black, whose sum is near zero,
			/// maps to 0,0 so nothing divides by zero. Pure red gives x 0.640 and y 0.330.
			/// </summary>
			internal static void ToColorSpace(System.Windows.Media.Color color, ref ColorSpaces.XY item)
			{
				ColorSpaces.XYZ xyz = new ColorSpaces.XYZ();
				XyzConverter.ToColorSpace(color, ref xyz);
				item.X = xyz.IsNull() ? 0.0f : xyz.X / xyz.Sum();
				item.Y = xyz.IsNull() ? 0.0f : xyz.Y / xyz.Sum();
			}

			internal static System.Windows.Media.Color ToColor(ColorSpaces.XY theXY)
			{
				return XyzConverter.ToColor(theXY.ToXYZ());
			}

			/// <summary>
			/// Passes x, y and the luminance Y1 as the brightness into the overload that builds XYZ
			/// with InitWithGamut.
			/// </summary>
			internal static System.Windows.Media.Color ToColor(ColorSpaces.YXY theYXY)
			{
				return XyzConverter.ToColor(theYXY.X, theYXY.Y2, theYXY.Y1);
			}

			/// <summary>
			/// Uses a brightness of 1, the largest Y the XYZ setters allow.
			/// </summary>
			internal static System.Windows.Media.Color ToColor(float theX, float theY)
			{
				ColorSpaces.XYZ xyz = new ColorSpaces.XYZ();
				return XyzConverter.ToColor(xyz.InitWithGamut(theX, theY, 1f));
			}

			internal static System.Windows.Media.Color ToColor(float theX, float theY, float theBrightness)
			{
				ColorSpaces.XYZ xyz = new ColorSpaces.XYZ();
				return XyzConverter.ToColor(xyz.InitWithGamut(theX, theY, theBrightness));
			}

			/// <summary>
			/// Applies the XYZ-to-RGB matrix and clips negative linear values to 0, then applies
			/// the sRGB encoding. Linear values up to 0.0031308 are multiplied by 12.92, and larger
			/// ones use 1.055·v^(1/2.4) - 0.055. Example: linear 0.5 encodes to about 0.735, which
			/// ToRgbRange turns into 187.
			/// </summary>
			internal static System.Windows.Media.Color ToColor(ColorSpaces.XYZ item)
			{
				float x = item.X;
				float y = item.Y;
				float z = item.Z;
				float r = x * 3.2406f + y * -1.5372f + z * -0.4986f;
				float g = x * -0.9689f + y * 1.8758f + z * 0.0415f;
				float b = x * 0.0557f + y * -0.204f + z * 1.057f;
				float red = r < 0f ? 0f : (r > 0.0031308f ? 1.055f * (float)Math.Pow(r, 1f / 2.4f) - 0.055f : 12.92f * r);
				float green = g < 0f ? 0f : (g > 0.0031308f ? 1.055f * (float)Math.Pow(g, 1f / 2.4f) - 0.055f : 12.92f * g);
				float blue = b < 0f ? 0f : (b > 0.0031308f ? 1.055f * (float)Math.Pow(b, 1f / 2.4f) - 0.055f : 12.92f * b);
				return System.Windows.Media.Color.FromArgb(byte.MaxValue, (byte)XyzConverter.ToRgbRange(red), (byte)XyzConverter.ToRgbRange(green), (byte)XyzConverter.ToRgbRange(blue));
			}

			/// <summary>
			/// Scales a 0..1 value to a byte: NaN and negatives give 0, values above 255 give 255,
			/// and everything else is truncated, so 187.5 becomes 187.
			/// </summary>
			private static int ToRgbRange(float n)
			{
				double d = byte.MaxValue * (double)n;
				if (double.IsNaN(d) || d < 0.0)
					return 0;
				else if (d > byte.MaxValue)
					return (int)byte.MaxValue;
				return (int)d;
			}

			/// <summary>
			/// Undoes the sRGB encoding of a 0..1 channel. Up to 0.04045 the curve is linear (n /
			/// 12.92); above that it is ((n + 0.055)/1.055)^2.4. Example: 0.5 becomes about 0.214.
			/// </summary>
			private static float PivotRgb(float n)
			{
				return n > 0.04045f ? (float)Math.Pow((n + 0.055f) / 1.055f, 2.4f) : n / 12.92f;
			}
		}

		/// <summary>
		/// Converts between colours and Yxy, where Y1 holds the luminance Y and X and Y2 hold the
		/// chromaticity x and y.
		/// </summary>
		internal static class YxyConverter
		{
			/// <summary>
			/// A near-zero XYZ sum, as for black, gives x and y of 0, while Y1 keeps the luminance.
			/// </summary>
			internal static void ToColorSpace(System.Windows.Media.Color color, ref ColorSpaces.YXY item)
			{
				ColorSpaces.XYZ xyz = new ColorSpaces.XYZ();
				ColorSpaces.XyzConverter.ToColorSpace(color, ref xyz);
				float sum = xyz.Sum();
				item.Y1 = xyz.Y;
				item.X = FloatExtension.NearBy(sum, 0f) ? 0f : xyz.X / sum;
				item.Y2 = FloatExtension.NearBy(sum, 0f) ? 0f : xyz.Y / sum;
			}

			/// <summary>
			/// Rebuilds XYZ as X = x·Y/y and Z = (1 - x - y)·Y/y. A y of 0 makes X and Z 0, which
			/// leaves only Y.
			/// </summary>
			internal static System.Windows.Media.Color ToColor(ColorSpaces.YXY item)
			{
				return ColorSpaces.XyzConverter.ToColor(new ColorSpaces.XYZ()
				{
					X = item.Y2 == 0f ? 0f : item.X * (item.Y1 / item.Y2),
					Y = item.Y1,
					Z = item.Y2 == 0f ? 0f : (1f - item.X - item.Y2) * (item.Y1 / item.Y2)
				});
			}
		}

		/// <summary>
		/// Converts to and from HSL with every component, hue included, as a fraction in 0..1.
		/// </summary>
		internal static class HslConverter
		{
			/// <summary>
			/// L is the mean of the largest and smallest channels. S divides their spread by max +
			/// min when L is at most 0.5, and by 2 - max - min above that. The hue comes from which
			/// channel is largest, as in HsvConverter.
			/// </summary>
			internal static void ToColorSpace(System.Windows.Media.Color theColor, ref ColorSpaces.HSL theItem)
			{
				float red = (float)theColor.R / (float)byte.MaxValue;
				float green = (float)theColor.G / (float)byte.MaxValue;
				float blue = (float)theColor.B / (float)byte.MaxValue;
				float max = ColorSpaces.Max(ColorSpaces.Max(red, green), blue);
				float min = ColorSpaces.Min(ColorSpaces.Min(red, green), blue);
				float delta = max - min;
				theItem.H = 0.0f;
				if (delta != 0.0)
				{
					theItem.L = (float)(((double)max + (double)min) / 2.0);
					theItem.S = theItem.L > 0.5 ? delta / (2f - max - min) : delta / (max + min);
					float hue;
					if (red == max)
						hue = (float)(((double)green - (double)blue) / (double)delta + ((double)green < (double)blue ? 6.0 : 0.0));
					else
						hue = (double)green != (double)max ? 4f + (float)(((double)red - (double)green) / (double)delta) : 2f + (float)(((double)blue - (double)red) / (double)delta);
					theItem.H = hue / 6f;
				}
				else
				{
					theItem.S = 0.0f;
					theItem.L = max;
				}
			}

			/// <summary>
			/// q is the top of the channel range and p = 2L - q is the bottom. Each channel samples
			/// Hue2Rgb at the hue shifted by +1/3, 0 and -1/3. A saturation of 0 gives the grey at L.
			/// </summary>
			internal static System.Windows.Media.Color ToColor(ColorSpaces.HSL theItem)
			{
				float red;
				float green;
				float blue;
				if (FloatExtension.NearBy(theItem.S, 0f))
					red = green = blue = theItem.L;
				else
				{
					float q = theItem.L < 0.5 ? theItem.L * (1f + theItem.S) : theItem.L + theItem.S - theItem.L * theItem.S;
					float p = 2f * theItem.L - q;
					red = ColorSpaces.HslConverter.Hue2Rgb(p, q, theItem.H + 1f / 3f);
					green = ColorSpaces.HslConverter.Hue2Rgb(p, q, theItem.H);
					blue = ColorSpaces.HslConverter.Hue2Rgb(p, q, theItem.H - 1f / 3f);
				}
				return System.Windows.Media.Color.FromArgb(byte.MaxValue, (byte)FloatExtension.Round(red * (float)byte.MaxValue), (byte)FloatExtension.Round(green * (float)byte.MaxValue), (byte)FloatExtension.Round(blue * (float)byte.MaxValue));
			}

			/// <summary>
			/// Maps a hue position t to a channel value between p and q. t is first wrapped once
			/// into 0..1. The value then rises from p to q over the first sixth, stays at q up to
			/// one half, falls back to p by two thirds and stays at p after that. For pure red (p
			/// 0, q 1, H 0): red samples 1/3 and gets 1, green samples 0 and gets 0, and blue
			/// samples -1/3, wraps to 2/3 and gets 0.
			/// </summary>
			internal static float Hue2Rgb(float p, float q, float t)
			{
				if (t < 0.0)
					++t;
				else if (t > 1.0)
					--t;
				return t < 1.0 / 6.0 ? p + (q - p) * 6f * t : (t < 0.5 ? q : (t < 2.0 / 3.0 ? p + (q - p) * (2f / 3f - t) * 6f : p));
			}
		}

		/// <summary>
		/// Converts to and from HSV, where B is the value (the largest channel) and every component
		/// is a fraction in 0..1.
		/// </summary>
		internal static class HsvConverter
		{
			/// <summary>
			/// S is the spread divided by the largest channel, and 0 for black. The hue is found in
			/// sixths. With red largest it is (g - b)/delta, plus 6 when g &lt; b to keep it
			/// positive; with green largest it is 2 + (b - r)/delta; with blue largest it is 4 + (r
			/// - g)/delta. The result is divided by 6. Example: 255,128,0 gives H ≈ 0.084, S 1 and
			/// B 1. Greys keep H at 0.
			/// </summary>
			internal static void ToColorSpace(System.Windows.Media.Color theColor, ref ColorSpaces.HSB theItem)
			{
				float red = (float)theColor.R / (float)byte.MaxValue;
				float green = (float)theColor.G / (float)byte.MaxValue;
				float blue = (float)theColor.B / (float)byte.MaxValue;
				float max = ColorSpaces.Max(ColorSpaces.Max(red, green), blue);
				float min = ColorSpaces.Min(ColorSpaces.Min(red, green), blue);
				float delta = max - min;
				theItem.H = 0.0f;
				theItem.B = max;
				theItem.S = max == 0.0 ? 0.0f : delta / max;
				if (delta != 0.0)
				{
					float hue;
					if (red == max)
						hue = (float)(((double)green - (double)blue) / (double)delta + ((double)green < (double)blue ? 6.0 : 0.0));
					else
						hue = (double)green != (double)max ? 4f + (float)(((double)red - (double)green) / (double)delta) : 2f + (float)(((double)blue - (double)red) / (double)delta);
					theItem.H = hue / 6f;
				}
			}

			/// <summary>
			/// Splits the hue into one of six sectors and the fraction within it. p, q and t are
			/// the low, falling and rising channel levels, and the switch assigns them to R, G and
			/// B per sector. Example: H 0.084, S 1 and B 1 give sector 0.502, index 0, p 0 and t ≈
			/// 128, so the result is 255,128,0. An H of 1 gives sector 6, which the modulo folds
			/// into index 0, so it matches H 0.
			/// </summary>
			internal static System.Windows.Media.Color ToColor(ColorSpaces.HSB theItem)
			{
				float sector = theItem.H * 6f;
				int index = Convert.ToInt32(Math.Floor(sector)) % 6;
				float fraction = sector - (float)Math.Floor(sector);
				float value = theItem.B * (float)byte.MaxValue;
				float p = value * (1f - theItem.S);
				float q = value * (1f - fraction * theItem.S);
				float t = value * (1f - (1f - fraction) * theItem.S);
				switch (index)
				{
					case 0:
						return System.Windows.Media.Color.FromArgb(byte.MaxValue, (byte)FloatExtension.Round(value), (byte)FloatExtension.Round(t), (byte)FloatExtension.Round(p));
					case 1:
						return System.Windows.Media.Color.FromArgb(byte.MaxValue, (byte)FloatExtension.Round(q), (byte)FloatExtension.Round(value), (byte)FloatExtension.Round(p));
					case 2:
						return System.Windows.Media.Color.FromArgb(byte.MaxValue, (byte)FloatExtension.Round(p), (byte)FloatExtension.Round(value), (byte)FloatExtension.Round(t));
					case 3:
						return System.Windows.Media.Color.FromArgb(byte.MaxValue, (byte)FloatExtension.Round(p), (byte)FloatExtension.Round(q), (byte)FloatExtension.Round(value));
					case 4:
						return System.Windows.Media.Color.FromArgb(byte.MaxValue, (byte)FloatExtension.Round(t), (byte)FloatExtension.Round(p), (byte)FloatExtension.Round(value));
					default:
						return System.Windows.Media.Color.FromArgb(byte.MaxValue, (byte)FloatExtension.Round(value), (byte)FloatExtension.Round(p), (byte)FloatExtension.Round(q));
				}
			}
		}

		/// <summary>
		/// HSL value in fractions; every setter clamps to 0..1, so an out-of-range assignment
		/// saturates silently.
		/// </summary>
		public struct HSL
		{
			private float mH;
			private float mS;
			private float mL;

			public float H
			{
				get
				{
					return this.mH;
				}
				set
				{
					this.mH = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float S
			{
				get
				{
					return this.mS;
				}
				set
				{
					this.mS = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float L
			{
				get
				{
					return this.mL;
				}
				set
				{
					this.mL = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			/// <summary>
			/// Compares the stored fields exactly, with no tolerance.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj == null || this.GetType() != obj.GetType())
					return false;
				ColorSpaces.HSL hsl = (ColorSpaces.HSL)obj;
				return this.mH == hsl.mH &&
						this.mS == hsl.mS &&
						this.mL == hsl.mL;
			}

			public override int GetHashCode()
			{
				return this.GetType().GetHashCode() + this.mH.GetHashCode() + this.mS.GetHashCode() + this.mL.GetHashCode();
			}
		}

		/// <summary>
		/// HSB value with H, S and B clamped to 0..1 and an unclamped byte W.
		/// </summary>
		public struct HSB
		{
			private float mH;
			private float mS;
			private float mB;
			private byte mW;

			public float H
			{
				get
				{
					return this.mH;
				}
				set
				{
					this.mH = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float S
			{
				get
				{
					return this.mS;
				}
				set
				{
					this.mS = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float B
			{
				get
				{
					return this.mB;
				}
				set
				{
					this.mB = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public byte W
			{
				get
				{
					return this.mW;
				}
				set
				{
					this.mW = value;
				}
			}

			/// <summary>
			/// W takes no part in equality or in the hash code, so values that differ only in W
			/// compare equal.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj == null || this.GetType() != obj.GetType())
					return false;
				ColorSpaces.HSB hsb = (ColorSpaces.HSB)obj;
				return this.mH == hsb.mH &&
						this.mS == hsb.mS &&
						this.mB == hsb.mB;
			}

			public override int GetHashCode()
			{
				return this.GetType().GetHashCode() + this.mH.GetHashCode() + this.mS.GetHashCode() + this.mB.GetHashCode();
			}
		}

		/// <summary>
		/// CMYK value with each fraction clamped to 0..1.
		/// </summary>
		public struct CMYK
		{
			private float mC;
			private float mM;
			private float mY;
			private float mK;

			public float C
			{
				get
				{
					return this.mC;
				}
				set
				{
					this.mC = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float M
			{
				get
				{
					return this.mM;
				}
				set
				{
					this.mM = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float Y
			{
				get
				{
					return this.mY;
				}
				set
				{
					this.mY = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float K
			{
				get
				{
					return this.mK;
				}
				set
				{
					this.mK = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public override bool Equals(object obj)
			{
				if (obj == null || this.GetType() != obj.GetType())
					return false;
				ColorSpaces.CMYK cmyk = (ColorSpaces.CMYK)obj;
				return this.mC == cmyk.mC &&
						this.mM == cmyk.mM &&
						this.mY == cmyk.mY &&
						this.mK == cmyk.mK;
			}

			public override int GetHashCode()
			{
				return this.GetType().GetHashCode() + this.mC.GetHashCode() + this.mM.GetHashCode() + this.mY.GetHashCode() + this.mK.GetHashCode();
			}
		}

		/// <summary>
		/// CIE XYZ value; each component is clamped to 0..1 when assigned.
		/// </summary>
		public struct XYZ
		{
			private float mX;
			private float mY;
			private float mZ;

			/// <summary>
			/// Takes the brightness as a percentage, so 50 becomes 0.5.
			/// </summary>
			public ColorSpaces.XYZ InitWithGamut(float theX, float theY, int theBrightness)
			{
				return this.InitWithGamut(theX, theY, theBrightness / 100f);
			}

			public ColorSpaces.XYZ InitWithGamut(ColorSpaces.XY theXY, int theBrightness)
			{
				return this.InitWithGamut(theXY, theBrightness / 100f);
			}

			public ColorSpaces.XYZ InitWithGamut(ColorSpaces.XY theXY, float theBrightness)
			{
				return this.InitWithGamut(theXY.X, theXY.Y, theBrightness);
			}

			/// <summary>
			/// Builds XYZ from chromaticity x, y and a luminance. Y is the brightness, X = Y/y·x,
			/// and Z = X/x - X - Y, which equals (1 - x - y)·Y/y. Example: x 0.64, y 0.33 and
			/// brightness 0.2126 give X 0.4123 and Z 0.0193. The method changes this struct and
			/// returns a copy of it. X and Z read back the clamped fields, so a clamped X also
			/// feeds into Z.
			/// </summary>
			public ColorSpaces.XYZ InitWithGamut(float theX, float theY, float theBrightness)
			{
				this.Y = theBrightness;
				this.X = theY == 0.0 ? 0.0f : this.mY / theY * theX;
				this.Z = theX == 0.0 ? 0.0f : this.mX / theX - this.mX - this.mY;
				return this;
			}

			public float X
			{
				get
				{
					return this.mX;
				}
				set
				{
					this.mX = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float Y
			{
				get
				{
					return this.mY;
				}
				set
				{
					this.mY = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float Z
			{
				get
				{
					return this.mZ;
				}
				set
				{
					this.mZ = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			/// <summary>
			/// Returns true when X + Y + Z is near zero as judged by FloatExtension.NearBy; callers
			/// use it to avoid dividing by the sum.
			/// </summary>
			public bool IsNull()
			{
				return FloatExtension.NearBy(this.Sum(), 0.0f);
			}

			public float Sum()
			{
				return this.mX + this.mY + this.mZ;
			}

			/// <summary>
			/// Returns the chromaticity of this value, with 0,0 for a near-zero sum.
			/// </summary>
			public ColorSpaces.XY ToXY()
			{
				return new ColorSpaces.XY()
				{
					X = this.IsNull() ? 0f : this.mX / this.Sum(),
					Y = this.IsNull() ? 0f : this.mY / this.Sum()
				};
			}

			public void ToXY(ref ColorSpaces.XY theXY)
			{
				theXY.X = this.IsNull() ? 0.0f : this.mX / this.Sum();
				theXY.Y = this.IsNull() ? 0.0f : this.mY / this.Sum();
			}

			/// <summary>
			/// Fills Yxy: Y1 takes the luminance, and X and Y2 take the chromaticity.
			/// </summary>
			public void ToYXY(ref ColorSpaces.YXY theYXY)
			{
				float sum = this.Sum();
				theYXY.Y1 = this.Y;
				theYXY.X = this.IsNull() ? 0.0f : this.X / sum;
				theYXY.Y2 = this.IsNull() ? 0.0f : this.Y / sum;
			}

			public override bool Equals(object obj)
			{
				if (obj == null || this.GetType() != obj.GetType())
					return false;
				ColorSpaces.XYZ xyz = (ColorSpaces.XYZ)obj;
				return this.mX == xyz.mX &&
						this.mY == xyz.mY &&
						this.mZ == xyz.mZ;
			}

			public override int GetHashCode()
			{
				return this.GetType().GetHashCode() + this.mX.GetHashCode() + this.mY.GetHashCode() + this.mZ.GetHashCode();
			}

			/// <summary>
			/// Boxing each struct operand creates a new object, so the reference and null tests are
			/// never true and the result is that of Equals.
			/// </summary>
			public static bool operator ==(ColorSpaces.XYZ a, ColorSpaces.XYZ b)
			{
				return (object)a == (object)b || !((object)a == null || (object)b == null) && a.Equals((object)b);
			}

			public static bool operator !=(ColorSpaces.XYZ a, ColorSpaces.XYZ b)
			{
				return !(a == b);
			}
		}

		/// <summary>
		/// Yxy value: Y1 is the luminance and X and Y2 are the chromaticity x and y, each clamped
		/// to 0..1.
		/// </summary>
		public struct YXY
		{
			private float mY1;
			private float mX;
			private float mY2;

			public float X
			{
				get
				{
					return this.mX;
				}
				set
				{
					this.mX = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float Y1
			{
				get
				{
					return this.mY1;
				}
				set
				{
					this.mY1 = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float Y2
			{
				get
				{
					return this.mY2;
				}
				set
				{
					this.mY2 = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			/// <summary>
			/// Does the same computation as YxyConverter.ToColorSpace.
			/// </summary>
			internal static void ToColorSpace(System.Windows.Media.Color color, ref ColorSpaces.YXY item)
			{
				ColorSpaces.XYZ xyz = new ColorSpaces.XYZ();
				ColorSpaces.XyzConverter.ToColorSpace(color, ref xyz);
				float sum = xyz.Sum();
				item.Y1 = xyz.Y;
				item.X = FloatExtension.NearBy(sum, 0.0f) ? 0.0f : xyz.X / sum;
				item.Y2 = FloatExtension.NearBy(sum, 0.0f) ? 0.0f : xyz.Y / sum;
			}

			internal static System.Windows.Media.Color ToColor(ColorSpaces.YXY item)
			{
				return ColorSpaces.XyzConverter.ToColor(new ColorSpaces.XYZ()
				{
					X = item.Y2 == 0.0 ? 0.0f : item.X * (item.Y1 / item.Y2),
					Y = item.Y1,
					Z = item.Y2 == 0.0 ? 0.0f : (1f - item.X - item.Y2) * (item.Y1 / item.Y2)
				});
			}

			/// <summary>
			/// Inverts Yxy with X = x·Y/y and Z = (1 - x - y)·Y/y; a y of 0 gives X and Z of 0.
			/// </summary>
			public ColorSpaces.XYZ ToXYZ()
			{
				return new ColorSpaces.XYZ()
				{
					X = this.Y2 == 0.0 ? 0.0f : this.X * (this.Y1 / this.Y2),
					Y = this.Y1,
					Z = this.Y2 == 0.0 ? 0.0f : (1f - this.X - this.Y2) * (this.Y1 / this.Y2)
				};
			}

			public void ToXYZ(ref ColorSpaces.XYZ theXYZ)
			{
				theXYZ.X = this.Y2 == 0.0 ? 0.0f : this.X * (this.Y1 / this.Y2);
				theXYZ.Y = this.Y1;
				theXYZ.Z = this.Y2 == 0.0 ? 0.0f : (1f - this.X - this.Y2) * (this.Y1 / this.Y2);
			}

			public override bool Equals(object obj)
			{
				if (obj == null || this.GetType() != obj.GetType())
					return false;
				ColorSpaces.YXY yxy = (ColorSpaces.YXY)obj;
				return this.mX == yxy.mX &&
						this.mY1 == yxy.mY1 &&
						this.mY2 == yxy.mY2;
			}

			public override int GetHashCode()
			{
				return this.GetType().GetHashCode() + this.mX.GetHashCode() + this.mY1.GetHashCode() + this.mY2.GetHashCode();
			}

			public static bool operator ==(ColorSpaces.YXY a, ColorSpaces.YXY b)
			{
				return (object)a == (object)b || !((object)a == null || (object)b == null) && a.Equals((object)b);
			}

			public static bool operator !=(ColorSpaces.YXY a, ColorSpaces.YXY b)
			{
				return !(a == b);
			}
		}

		/// <summary>
		/// Four plain byte fields with no clamping; equality compares all four.
		/// </summary>
		public struct RGBW
		{
			public byte R;
			public byte G;
			public byte B;
			public byte W;

			public override bool Equals(object obj)
			{
				if (obj == null || this.GetType() != obj.GetType())
					return false;
				ColorSpaces.RGBW rgbw = (ColorSpaces.RGBW)obj;
				return this.R == rgbw.R &&
						this.G == rgbw.G &&
						this.B == rgbw.B &&
						this.W == rgbw.W;
			}

			public override int GetHashCode()
			{
				return this.GetType().GetHashCode() + this.R.GetHashCode() + this.G.GetHashCode() + this.B.GetHashCode() + this.W.GetHashCode();
			}

			public static bool operator ==(ColorSpaces.RGBW a, ColorSpaces.RGBW b)
			{
				return (object)a == (object)b || !((object)a == null || (object)b == null) && a.Equals((object)b);
			}

			public static bool operator !=(ColorSpaces.RGBW a, ColorSpaces.RGBW b)
			{
				return !(a == b);
			}
		}

		/// <summary>
		/// CIE xy chromaticity, with both coordinates clamped to 0..1.
		/// </summary>
		public struct XY
		{
			private float mX;
			private float mY;

			public float X
			{
				get
				{
					return this.mX;
				}
				set
				{
					this.mX = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public float Y
			{
				get
				{
					return this.mY;
				}
				set
				{
					this.mY = value > 1.0 ? 1f : (value < 0.0 ? 0.0f : value);
				}
			}

			public void InitWith(float theX, float theY)
			{
				this.X = theX;
				this.Y = theY;
			}

			/// <summary>
			/// Builds the same XYZ as the overload below.
			/// </summary>
			public ColorSpaces.XYZ ToXYZ()
			{
				ColorSpaces.XYZ xyz = new ColorSpaces.XYZ();
				this.ToXYZ(ref xyz);
				return xyz;
			}

			/// <summary>
			/// Builds XYZ at Y 1 with X = x/y and Z = X/x - X - 1, so x 0.2 and y 0.6 give X 0.333
			/// and Z 0.333. A y of 0 gives X 1, or 0 when x is also 0, and an x of 0 gives Z 0.
			/// </summary>
			public void ToXYZ(ref ColorSpaces.XYZ theXYZ)
			{
				theXYZ.Y = 1f;
				theXYZ.X = this.mY == 0.0 ? (this.mX == 0.0 ? 0.0f : 1f) : this.mX / this.mY;
				theXYZ.Z = this.mX == 0.0 ? 0.0f : theXYZ.X / this.mX - theXYZ.X - theXYZ.Y;
			}

			public override bool Equals(object obj)
			{
				if (obj == null || this.GetType() != obj.GetType())
					return false;
				ColorSpaces.XY xy = (ColorSpaces.XY)obj;
				return this.X == xy.X &&
						this.Y == xy.Y;
			}

			public override int GetHashCode()
			{
				return this.GetType().GetHashCode() + this.X.GetHashCode() + this.Y.GetHashCode();
			}

			public static bool operator ==(ColorSpaces.XY a, ColorSpaces.XY b)
			{
				return (object)a == (object)b || !((object)a == null || (object)b == null) && a.Equals((object)b);
			}

			public static bool operator !=(ColorSpaces.XY a, ColorSpaces.XY b)
			{
				return !(a == b);
			}
		}
	}
}
