/*
 * Tests that a board colour picked from a drawn picture keeps its hue away from a coloured picture
 * and turns green for a grey one, and that the built-in snap sound is a complete mono WAV. Each
 * test gets its own library folder, removed on Dispose.
 */
using DRARIRA.Jigsaw.Core.Audio;
using DRARIRA.Jigsaw.Core.Generation;

namespace DRARIRA.Jigsaw.Tests;

/// <summary>The board colour picked from a picture, and the built-in snap sound.</summary>
public sealed class PictureAndSoundTests : IDisposable
{
    private readonly TestLibrary _test = new();

    public void Dispose() => _test.Dispose();

    [Fact]
    public void BoardTakesAHueFarFromAColouredPicture()
    {
        using var picture = Image.FromFile(_test.DrawPicture(Color.Red, Color.OrangeRed));

        var board = BoardColorPicker.Pick(picture);

        // The gradient runs between hues 0 and about 16, so 5 sits inside it; the board must lie
        // over 120 degrees from it.
        Assert.True(BoardColorPicker.HueDistance(board.GetHue(), 5) > 120, $"hue {board.GetHue()}");
        Assert.True(board.GetSaturation() > 0.3);
    }

    [Fact]
    public void GreyPictureGetsTheMutedGreen()
    {
        using var picture = Image.FromFile(_test.DrawPicture(Color.Black, Color.White));

        var board = BoardColorPicker.Pick(picture);

        Assert.InRange(board.GetHue(), 145, 155);
    }

    [Fact]
    public void SnapIsACompleteMonoWave()
    {
        var wave = SnapSound.CreateWave();
        // Reads four bytes at the offset as ASCII characters.
        string Tag(int offset) => new(wave.Skip(offset).Take(4).Select(value => (char)value).ToArray());

        Assert.Equal(("RIFF", "WAVE", "fmt ", "data"), (Tag(0), Tag(8), Tag(12), Tag(36)));
        // The RIFF size field counts every byte after the first eight.
        Assert.Equal(wave.Length - 8, BitConverter.ToInt32(wave, 4));
        // Offsets 20, 22 and 24 hold the PCM format code, channel count and sample rate.
        Assert.Equal((1, 1, SnapSound.SampleRate), (BitConverter.ToInt16(wave, 20), BitConverter.ToInt16(wave, 22), BitConverter.ToInt32(wave, 24)));
        Assert.Equal(6174, BitConverter.ToInt32(wave, 40));
        // The whole file is the 44-byte header plus the data chunk.
        Assert.Equal(44 + 6174, wave.Length);
    }
}
