using System;
using System.IO;

namespace DRARIRA.Jigsaw.Core.Audio;

/// <summary>
/// A 16-bit mono WAV snap roughly 70 ms long: a noise click layered with a tone, a higher
/// highlight and a low sub component, with a quick attack and exponential decay. The result is
/// peak-normalized to about -3 dBFS. The waveform is synthesized deterministically.
/// </summary>
public static class SnapSound
{
    public const int SampleRate = 44100;
    public const int DurationMilliseconds = 70;

    /// <summary>Optional sound-override file name.</summary>
    public const string OverrideFileName = "snap.wav";

    /// <summary>
    /// 0.7 of full scale is roughly -3 dBFS.
    /// </summary>
    private const double PeakLevel = 0.7;

    /// <summary>Synthesizes the snap as a complete RIFF/WAVE file image.</summary>
    public static byte[] CreateWave()
    {
        double[] samples = CreateSamples();
        int dataSize = samples.Length * sizeof(short);

        using MemoryStream stream = new(44 + dataSize);
        using BinaryWriter writer = new(stream);

        writer.Write("RIFF"u8.ToArray());
        // The RIFF size counts everything after this field: the 44-byte header minus 8, plus the
        // data.
        writer.Write(36 + dataSize);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        writer.Write(16); // PCM fmt chunk size
        writer.Write((short)1); // PCM
        writer.Write((short)1); // mono
        writer.Write(SampleRate);
        writer.Write(SampleRate * sizeof(short)); // byte rate
        writer.Write((short)sizeof(short)); // block align
        writer.Write((short)16); // bits per sample
        writer.Write("data"u8.ToArray());
        writer.Write(dataSize);

        foreach (double sample in samples)
        {
            writer.Write((short)Math.Round(sample * short.MaxValue));
        }

        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>The normalized samples, before WAV encoding.</summary>
    private static double[] CreateSamples()
    {
        // 44100 * 70 / 1000 gives 3087 samples, so the data chunk holds 6174 bytes.
        int count = SampleRate * DurationMilliseconds / 1000;
        double[] samples = new double[count];
        // The fixed seed makes the noise, and so the whole file, identical on every call.
        Random noise = new(1);
        double peak = 0;

        for (int index = 0; index < count; index++)
        {
            double time = (double)index / SampleRate;
            // Sample 0 is always silent, and full level is reached after about 18 samples.
            double envelope = Math.Min(1, time / 0.0004); // 0.4 ms attack ramp
            double click = (noise.NextDouble() * 2 - 1) * Math.Exp(-time / 0.0015);
            double tone = Math.Sin(2 * Math.PI * 2100 * time) * Math.Exp(-time / 0.006);
            double highlight = Math.Sin(2 * Math.PI * 3500 * time) * Math.Exp(-time / 0.004) * 0.5;
            double sub = Math.Sin(2 * Math.PI * 190 * time) * Math.Exp(-time / 0.012) * 0.6;

            samples[index] = envelope * (click * 0.8 + tone + highlight + sub);
            peak = Math.Max(peak, Math.Abs(samples[index]));
        }

        for (int index = 0; index < count; index++)
        {
            // Scaling to 0.7 keeps every value within ±0.7, so the cast to short cannot overflow.
            samples[index] = samples[index] / peak * PeakLevel;
        }

        return samples;
    }
}
