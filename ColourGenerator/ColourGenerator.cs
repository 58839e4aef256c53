/*
 * Picks a base colour, either given by the caller or drawn at random from a fixed pastel table,
 * and derives related colours from it. Each derived property converts the base to hue, saturation
 * and lightness with RGBtoHSL. It replaces some of those components and converts back with
 * HSLtoRGB. The two converters pass components through Hashtables keyed "hue", "saturation",
 * "lightness", "red", "green" and "blue", so every reader unboxes with casts that must match the
 * stored types exactly. Nothing is cached: each property read recomputes from the current base
 * colour, so a change to BaseColour or a ResetColour call shows up in the next read.
 */
using System;
using System.Collections;
using System.Drawing;

namespace ColourGenerator
{
    public class ColourGenerator
    {
        /// <summary>
        /// The only state; every derived colour is computed from it on demand.
        /// </summary>
        private Color baseColour;
        #region Constructors
        /// <summary>
        /// Starts from a random pastel, so two instances need not share a base.
        /// </summary>
        public ColourGenerator()
        {
            CreateBaseColour();
        }
        public ColourGenerator(Color baseColour)
        {
            this.baseColour = baseColour;
        }
        #endregion

        #region Properties
        public Color BaseColour
        {
            get { return baseColour; }
            set { baseColour = value; }
        }

        /// <summary>
        /// Draws a fresh random pastel, which may repeat the current one.
        /// </summary>
        public void ResetColour()
        {
            CreateBaseColour();
        }

        /// <summary>
        /// Keeps only the base hue and forces full saturation and lightness 0.5, giving the most
        /// vivid colour of that hue. For example, base (203,229,255) has hue 210, and HSL(210, 1,
        /// 0.5) comes back as (0,127,255).
        /// </summary>
        public Color NewColour
        {
            get
            {
                Hashtable hslColour;
                Hashtable rgbColour;
                hslColour = RGBtoHSL(baseColour.R, baseColour.G, baseColour.B);
                float lightness = 0.5f;
                rgbColour = HSLtoRGB((float)hslColour["hue"], 1.0f, lightness);
                return Color.FromArgb((int)rgbColour["red"], (int)rgbColour["green"], (int)rgbColour["blue"]);
            }
        }

        /// <summary>
        /// Keeps hue and saturation but fixes lightness at 0.3. For the same example base with
        /// saturation 1, this gives about (0,76,153).
        /// </summary>
        public Color DarkColour
        {
            get
            {
                Hashtable hslColour;
                Hashtable rgbColour;
                hslColour = RGBtoHSL(BaseColour.R, BaseColour.G, BaseColour.B);
                rgbColour = HSLtoRGB((float)hslColour["hue"], (float)hslColour["saturation"], 0.3f);
                return Color.FromArgb((int)rgbColour["red"], (int)rgbColour["green"], (int)rgbColour["blue"]);
            }
        }

        /// <summary>
        /// Returns the base unchanged; AwayColour builds on this value.
        /// </summary>
        public Color PresenceColour
        {
            get { return BaseColour; }
        }

        public Color AwayColour
        {
            get
            {
                Hashtable hslColour;
                Hashtable rgbColour;
                hslColour = RGBtoHSL(PresenceColour.R, PresenceColour.G, PresenceColour.B);
                float sat_level = 0.3f;
                float lum_level = 0.8f;
                // Scales the base's own saturation by 0.3 and lightness by 0.8 rather than
                // replacing them, so a grey base stays grey and only darkens.
                rgbColour = HSLtoRGB((float)hslColour["hue"], sat_level * (float)hslColour["saturation"], lum_level * (float)hslColour["lightness"]);
                return Color.FromArgb((int)rgbColour["red"], (int)rgbColour["green"], (int)rgbColour["blue"]);
            }
        }
        #endregion

        #region Private functions
        /// <summary>
        /// Takes hue in degrees (0–360) and saturation and lightness in 0–1, and returns channels
        /// as boxed ints in 0–255. The int cast truncates, so 0.5 maps to 127, not 128.
        /// </summary>
        private Hashtable HSLtoRGB(float hue, float saturation, float lightness)
        {
            Hashtable result = new Hashtable();
            // Zero saturation means grey: all three channels equal lightness scaled to 255. These
            // values are stored as ints directly, skipping the float stage of the other branch.
            if (saturation == 0)
            {
                /* ------ Sat = 0 ------ */
                result["red"] = (int)(lightness * 255);
                result["blue"] = (int)(lightness * 255);
                result["green"] = (int)(lightness * 255);
            }
            else
            {
                float v1, v2;
                /* ---- if sat != 0 ---- */
                if (lightness < 0.5)
                    v2 = lightness * (1 + saturation);
                else
                    v2 = (lightness + saturation) - (lightness * saturation);
                // v2 is the top and v1 the bottom of the channel range. For saturation 1 and
                // lightness 0.5, v2 = 1 and v1 = 0.
                v1 = 2 * lightness - v2;

                // Each channel samples one shared curve at the hue offset by a third of a turn:
                // red ahead, blue behind. The wrap checks pull offsets back into 0–1, such as a
                // red hue of 1.25 becoming 0.25.
                hue = hue / 360;
                float redHue = hue + (0.6666667f / 2f);
                if (redHue < 0) redHue++;
                if (redHue > 1) redHue--;
                float greenHue = hue ;
                if (greenHue < 0) greenHue++;
                if (greenHue > 1) greenHue--;
                float blueHue = hue - (0.6666667f / 2f);
                if (blueHue < 0) blueHue++;
                if (blueHue > 1) blueHue--;

                // The curve for a position t rises from v1 to v2 over t < 1/6 and holds v2 up to
                // 1/2. It falls back over t < 2/3 and stays at v1 after that. Green and blue
                // repeat this test with their own positions.
                if ((6 * redHue) < 1)
                    result["red"] = (v1 + (v2 - v1) * 6 * redHue);
                else if ((2 * redHue) < 1)
                    result["red"] = v2;
                else if ((3 * redHue) < 2)
                    result["red"] = (v1 + (v2 - v1) * (0.6666667f - redHue) * 6);
                else
                    result["red"] = v1;

                if ((6 * greenHue) < 1)
                    result["green"] = (v1 + (v2 - v1) * 6 * greenHue);
                else if ((2 * greenHue) < 1)
                    result["green"] = v2;
                else if ((3 * greenHue) < 2)
                    result["green"] = (v1 + (v2 - v1) * (0.6666667f - greenHue) * 6);
                else
                    result["green"] = v1;

                   if ((6 * blueHue) < 1)
                   result["blue"] = (v1 + (v2 - v1) * 6 * blueHue);
                else if ((2 * blueHue) < 1)
                    result["blue"] = v2;
                else if ((3 * blueHue) < 2)
                    result["blue"] = (v1 + (v2 - v1) * (0.6666667f - blueHue) * 6);
                else
                    result["blue"] = v1;

                // The channel values are still boxed floats here, so they must be unboxed as float
                // before scaling. Unboxing them as int would throw.
                result["red"] = (int)((float)result["red"] * 255);
                result["green"] = (int)((float)result["green"] * 255);
                result["blue"] = (int)((float)result["blue"] * 255);
            }
            return result;
        }

        /// <summary>
        /// Returns hue in degrees in 0–360, plus saturation and lightness in 0–1, all as boxed
        /// floats. Callers unbox with (float), which requires exactly that type.
        /// </summary>
        private Hashtable RGBtoHSL(int red, int green, int blue)
        {
            Hashtable result = new Hashtable();
            float baseRed = (float)red / 255;
            float baseGreen = (float)green / 255;
            float baseBlue = (float)blue / 255;
            float max = Max(baseRed, baseGreen, baseBlue);
            float min = Min(baseRed, baseGreen, baseBlue);

            result["lightness"] = (max + min) / 2;


            // When all three channels are equal there is no hue. The 0f literals keep the boxed
            // values floats; storing int 0 would make the callers' (float) unboxing throw.
            if (max == min)
            {
                result["hue"] = 0f;
                result["saturation"] = 0f;
            }
            else
            {
                // The channel holding the maximum picks which 60-degree sextant the hue falls in.
                // For (203,229,255), blue is the maximum, giving (4 + (203−229)/52) × 60 = 210.
                if (baseRed == max)
                    result["hue"] = ((baseGreen - baseBlue) / (max - min)) * 60;
                else if (baseGreen == max)
                    result["hue"] = (2 + (baseBlue - baseRed) / (max - min)) * 60;
                else
                    result["hue"] = (4 + (baseRed - baseGreen) / (max - min)) * 60;

                // Only the red-maximum case can go negative, down to −60, so adding 360 once is
                // enough to wrap it.
                if ((float)result["hue"] < 0)
                {
                    result["hue"] = (float)result["hue"] + 360;
                }

                // Both denominators are positive here because max ≠ min excludes the all-black and
                // all-white cases. Above half lightness, the formula measures the spread against
                // the distance from white instead of from black.
                if ((float)result["lightness"] < 0.5)
                    result["saturation"] = (max - min) / (max + min);
                if ((float)result["lightness"] >= 0.5)
                    result["saturation"] = (max - min) / (2 - max - min);
            }
            return result;
        }

        private float Max(float first, float second, float third)
        {
            return Math.Max(first, Math.Max(second, third));
        }

        private float Min(float first, float second, float third)
        {
            return Math.Min(first, Math.Min(second, third));
        }

        /// <summary>
        /// Rebuilds the list and a new Random on each call, then picks one entry uniformly. Every
        /// entry has channels of 203 or more, so the base is always light.
        /// </summary>
        private void CreateBaseColour()
        {

            ArrayList pastels = new ArrayList();
            pastels.Add(Color.FromArgb(203, 229, 255));
            pastels.Add(Color.FromArgb(203, 255, 203));
            pastels.Add(Color.FromArgb(203, 255, 229));
            pastels.Add(Color.FromArgb(203, 255, 255));
            pastels.Add(Color.FromArgb(220, 238, 220));
            pastels.Add(Color.FromArgb(220, 238, 238));
            pastels.Add(Color.FromArgb(229, 203, 255));
            pastels.Add(Color.FromArgb(229, 255, 203));
            pastels.Add(Color.FromArgb(238, 220, 238));
            pastels.Add(Color.FromArgb(238, 238, 220));
            pastels.Add(Color.FromArgb(255, 203, 204));
            pastels.Add(Color.FromArgb(255, 229, 203));
            pastels.Add(Color.FromArgb(255, 255, 203));
            Random r = new Random();
            baseColour = (Color)pastels[r.Next(pastels.Count)];
        }

        /// <summary>
        /// Maps 0 to 255 and 1 to 204. Every other input, negative ones included, gets 153.
        /// </summary>
        private int ColourValueForNumber(int number)
        {
            int result;
            if (number == 0)
                result = 255;
            else if (number == 1)
                result = 204;
            else
                result = 153;
            return result;
        }
        #endregion

        #region Testing Functions
        /// <summary>
        /// Writes the red, green and blue ints for four sample hue, saturation and lightness inputs
        /// to the debug output. Two of the inputs use fractional saturation or lightness to
        /// exercise both v2 formulas.
        /// </summary>
        private void TestHSLtoRGB()
        {
            Hashtable result = new Hashtable();

            System.Diagnostics.Debug.WriteLine("-------------------------");
            result = HSLtoRGB((float)30.125523, 1, (float)0.5);
            System.Diagnostics.Debug.WriteLine(result["red"].ToString());
            System.Diagnostics.Debug.WriteLine(result["green"].ToString());
            System.Diagnostics.Debug.WriteLine(result["blue"].ToString());
            System.Diagnostics.Debug.WriteLine("");


            result = HSLtoRGB((float)200.33473, 1, (float)0.375);
            System.Diagnostics.Debug.WriteLine(result["red"].ToString());
            System.Diagnostics.Debug.WriteLine(result["green"].ToString());
            System.Diagnostics.Debug.WriteLine(result["blue"].ToString());
            System.Diagnostics.Debug.WriteLine("");


            result = HSLtoRGB((float)301.25522, 1, (float)0.125);
            System.Diagnostics.Debug.WriteLine(result["red"].ToString());
            System.Diagnostics.Debug.WriteLine(result["green"].ToString());
            System.Diagnostics.Debug.WriteLine(result["blue"].ToString());
            System.Diagnostics.Debug.WriteLine("");


            result = HSLtoRGB((float)180.75314, (float)0.33333334, (float)0.375);
            System.Diagnostics.Debug.WriteLine(result["red"].ToString());
            System.Diagnostics.Debug.WriteLine(result["green"].ToString());
            System.Diagnostics.Debug.WriteLine(result["blue"].ToString());
        }
        /// <summary>
        /// Writes the HSL of four sample colours to the debug output. Each component is rescaled to
        /// a 0–240 range: hue is divided by 360 first, while saturation and lightness are
        /// multiplied directly.
        /// </summary>
        private void TestRGBtoHSL()
        {
            Hashtable result = new Hashtable();

            System.Diagnostics.Debug.WriteLine("---------------------------");
            result = RGBtoHSL(255, 128, 0);
            System.Diagnostics.Debug.WriteLine((((float)result["hue"] / 360) * 240).ToString());
            System.Diagnostics.Debug.WriteLine((((float)result["saturation"]) * 240).ToString());
            System.Diagnostics.Debug.WriteLine((((float)result["lightness"]) * 240).ToString());
            System.Diagnostics.Debug.WriteLine("");

            result = RGBtoHSL(0, 128, 192);
            System.Diagnostics.Debug.WriteLine((((float)result["hue"] / 360) * 240).ToString());
            System.Diagnostics.Debug.WriteLine((((float)result["saturation"]) * 240).ToString());
            System.Diagnostics.Debug.WriteLine((((float)result["lightness"]) * 240).ToString());
            System.Diagnostics.Debug.WriteLine("");

            result = RGBtoHSL(64, 0, 64);
            System.Diagnostics.Debug.WriteLine((((float)result["hue"] / 360) * 240).ToString());
            System.Diagnostics.Debug.WriteLine((((float)result["saturation"]) * 240).ToString());
            System.Diagnostics.Debug.WriteLine((((float)result["lightness"]) * 240).ToString());
            System.Diagnostics.Debug.WriteLine("");

            result = RGBtoHSL(64, 128, 128);
            System.Diagnostics.Debug.WriteLine((((float)result["hue"] / 360) * 240).ToString());
            System.Diagnostics.Debug.WriteLine((((float)result["saturation"]) * 240).ToString());
            System.Diagnostics.Debug.WriteLine((((float)result["lightness"]) * 240).ToString());
        }
        #endregion
    }
}
