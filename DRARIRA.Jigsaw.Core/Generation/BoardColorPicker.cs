namespace DRARIRA.Jigsaw.Core.Generation;

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

/// <summary>
/// Picks the jigsaw board's background colour from the picture it will hold.
///
/// The board takes the hue the picture's own colours keep furthest away from,
/// and the lightness the picture uses least, so that the pieces stand clear of
/// it. A picture with little colour to speak of gets a muted green instead.
/// </summary>
public static class BoardColorPicker
{
    /// <summary>The board colour to use when there is no picture to match.</summary>
    public static readonly Color StandardColor = Color.FromArgb(38, 66, 52);

    /// <summary>The picture is reduced to this many pixels square before its colours are counted.</summary>
    private const int SampleSize = 96;

    /// <summary>Hue is measured in ten-degree steps.</summary>
    private const int HueBins = 36;

    /// <summary>Lightness in twentieths of the range.</summary>
    private const int LightnessBins = 20;

    /// <summary>Each lightness is judged together with this many bins either side of it.</summary>
    private const int LightnessSmoothing = 2;

    /// <summary>The darkest a board is willing to be.</summary>
    private const int DarkestBin = 2;

    /// <summary>The lightest a board is willing to be.</summary>
    private const int LightestBin = 16;

    /// <summary>The colour put on the board once its hue is chosen.</summary>
    private const double BoardSaturation = 0.5;

    /// <summary>Below this average saturation there is no hue worth following.</summary>
    private const double ColourlessPicture = 0.04;

    public static Color Pick(Image picture)
    {
        ArgumentNullException.ThrowIfNull(picture);

        var (hues, lightnesses, meanSaturation, meanLightness) = Measure(picture);
        var lightness = PickLightness(lightnesses, meanLightness);

        if (meanSaturation < ColourlessPicture)
        {
            // A nearly colourless picture gets a muted green.
            return FromHsl(150, 0.27, lightness);
        }

        var hue = FindFurthestHue(hues);

        // The centre of the bin: bin 12 gives 12.5 × 10 = 125 degrees.
        return FromHsl((hue + 0.5) * 360.0 / HueBins, BoardSaturation, lightness);
    }

    /// <summary>
    /// WCAG's contrast ratio between two colours, from 1:1 (none) to 21:1 (black
    /// on white). 4.5:1 is the minimum for ordinary text.
    /// </summary>
    public static double Contrast(Color first, Color second)
    {
        var a = Luminance(first);
        var b = Luminance(second);
        var lighter = Math.Max(a, b);
        var darker = Math.Min(a, b);

        // The 0.05 keeps pure black from dividing by zero: black on white is 1.05 / 0.05 = 21.
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>A colour that paints the same hue only <paramref name="factor"/> as bright.</summary>
    public static Color Darken(Color color, double factor) =>
        Color.FromArgb((int)(color.R * factor), (int)(color.G * factor), (int)(color.B * factor));

    /// <summary>
    /// The difference between two hues, which is zero when they are the same
    /// and 180 when they are complementary.
    /// </summary>
    public static double HueDistance(double first, double second)
    {
        // For 350 and 10 this is 340, folded to 20.
        var distance = Math.Abs(first - second) % 360;

        return distance > 180 ? 360 - distance : distance;
    }

    /// <summary>
    /// Counts, over a reduced copy of the picture, two things: how saturated
    /// each hue is, added up per hue bin weighted by how far from black or
    /// white that pixel is (so white and black, whose hue is meaningless, count
    /// for nothing); and how bright the picture is overall, spread over twenty
    /// lightness bins. A picture that never leaves grey therefore has a hue
    /// histogram that is all zeros.
    /// </summary>
    private static (double[] Hues, double[] Lightnesses, double Saturation, double Lightness) Measure(Image picture)
    {
        using var sampled = new Bitmap(SampleSize, SampleSize, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(sampled))
        {
            graphics.DrawImage(picture, 0, 0, SampleSize, SampleSize);
        }

        var area = new Rectangle(0, 0, SampleSize, SampleSize);
        // Stride can be more than 4 × width, so offsets are taken from it, not from the width.
        var data = sampled.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var pixels = new byte[data.Stride * SampleSize];
        var hues = new double[HueBins];
        var lightnesses = new double[LightnessBins];
        double saturation = 0, lightness = 0;

        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        // Unlocked only after the copy; the loop reads the copy, not the bitmap.
        sampled.UnlockBits(data);

        for (var y = 0; y < SampleSize; y++)
        {
            for (var x = 0; x < SampleSize; x++)
            {
                var offset = y * data.Stride + x * 4; // Format32bppArgb is B, G, R, A.
                var color = Color.FromArgb(pixels[offset + 2], pixels[offset + 1], pixels[offset]);
                var brightness = color.GetBrightness();
                // Greys have saturation 0 and black or white a factor of 0, so either adds
                // nothing.
                var strength = color.GetSaturation() * (1 - Math.Abs(2 * brightness - 1));
                // The modulo keeps a hue that rounds up to 360 in bin 0.
                var bin = (int)(color.GetHue() / 360.0 * HueBins) % HueBins;

                hues[bin] += strength;
                // A brightness of exactly 1 would make bin 20; it is clamped into 19.
                lightnesses[Math.Min(LightnessBins - 1, (int)(brightness * LightnessBins))]++;
                saturation += strength;
                lightness += brightness;
            }
        }

        var pixelCount = SampleSize * SampleSize;

        for (var bin = 0; bin < LightnessBins; bin++)
        {
            lightnesses[bin] /= pixelCount;
        }

        return (hues, lightnesses, saturation / pixelCount, lightness / pixelCount);
    }

    /// <summary>
    /// Finds the hue bin least present in the picture, counting every bin's
    /// colour by how close round the wheel it lies, so the chosen hue keeps as
    /// far from the picture's colours as it can.
    /// </summary>
    private static int FindFurthestHue(double[] hues)
    {
        var best = 0;
        var bestPull = double.MaxValue;

        for (var candidate = 0; candidate < HueBins; candidate++)
        {
            var pull = 0.0;

            for (var bin = 0; bin < HueBins; bin++)
            {
                var radians = BinDistance(candidate, bin) * Math.PI / 180;
                // Raised cosine: 1 at the same hue, 0.5 at 90 degrees, 0 at the opposite one, and
                // squared below so near colours dominate.
                var weight = (1 + Math.Cos(radians)) / 2;

                pull += hues[bin] * weight * weight;
            }

            // Strictly less, so an all-zero histogram picks bin 0 and ties keep the lower bin.
            if (pull < bestPull)
            {
                bestPull = pull;
                best = candidate;
            }
        }

        return best;
    }

    private static double BinDistance(int first, int second) => HueDistance(first * 360.0 / HueBins, second * 360.0 / HueBins);

    /// <summary>
    /// Picks a lightness for the board: the centre of the window of bins,
    /// between <see cref="DarkestBin" /> and <see cref="LightestBin" />, in
    /// which the picture has the fewest pixels. Among windows that tie, the one
    /// farthest from the picture's mean brightness is taken.
    /// </summary>
    private static double PickLightness(double[] lightnesses, double meanLightness)
    {
        var bin = DarkestBin;
        double smallest = double.MaxValue;
        double bestDistance = -1;

        for (var candidate = DarkestBin; candidate <= LightestBin; candidate++)
        {
            double pixels = 0;

            // With smoothing 2 each candidate sums five bins; outside the range the end bin is
            // counted again.
            for (var offset = -LightnessSmoothing; offset <= LightnessSmoothing; offset++)
            {
                pixels += lightnesses[Math.Clamp(candidate + offset, 0, LightnessBins - 1)];
            }

            var distance = Math.Abs((candidate + 0.5) / LightnessBins - meanLightness);
            // Sums within 0.001 are a tie, so float noise does not decide between equal windows.
            var tied = Math.Abs(pixels - smallest) <= 0.001;

            if (pixels < smallest - 0.001 || (tied && distance > bestDistance))
            {
                smallest = pixels;
                bin = candidate;
                bestDistance = distance;
            }
        }

        // The bin's centre: bin 2 gives 2.5 / 20 = 0.125.
        return (bin + 0.5) / LightnessBins;
    }

    /// <summary>HSL to sRGB, hue in degrees.</summary>
    private static Color FromHsl(double hue, double saturation, double lightness)
    {
        var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        var section = hue / 60;
        var second = chroma * (1 - Math.Abs(section % 2 - 1));
        var match = lightness - chroma / 2;

        // A hue of exactly 360 or more falls to the last case.
        var (red, green, blue) = (int)section switch
        {
            0 => (chroma, second, 0.0),
            1 => (second, chroma, 0.0),
            2 => (0.0, chroma, second),
            3 => (0.0, second, chroma),
            4 => (second, 0.0, chroma),
            _ => (chroma, 0.0, second),
        };

        return Color.FromArgb(ToByte(red + match), ToByte(green + match), ToByte(blue + match));
    }

    private static int ToByte(double value) => Math.Clamp((int)Math.Round(value * 255), 0, 255);

    private static double Luminance(Color color)
    {
        static double Channel(int value)
        {
            var channel = value / 255.0;

            // The sRGB linearisation WCAG uses, with its 0.03928 threshold.
            return channel <= 0.03928 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }
}
