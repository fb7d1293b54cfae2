using System.Diagnostics;
using System.Media;
using DRARIRA.Jigsaw.Core.Audio;

namespace DRARIRA.Jigsaw.App.Common;

/// <summary>
/// Plays the snap of joining pieces: the library's own snap.wav where the player put one,
/// else the built-in sound. Without a sound device nothing plays and nothing fails.
/// </summary>
internal sealed class SoundEffects : IDisposable
{
    private readonly string _rootDirectory;
    private SoundPlayer? _snap;

    public SoundEffects(string rootDirectory)
    {
        _rootDirectory = rootDirectory;
    }

    public void PlaySnap()
    {
        try
        {
            _snap ??= CreateSnap();
            _snap.Play();
        }
        catch (Exception exception) when (UiHelpers.IsFileFailure(exception) || exception is InvalidOperationException)
        {
            Trace.TraceWarning($"Snap not played: {exception.Message}");
        }
    }

    public void Dispose() => _snap?.Dispose();

    private SoundPlayer CreateSnap()
    {
        var custom = Path.Combine(_rootDirectory, SnapSound.OverrideFileName);
        var player = File.Exists(custom) ? new SoundPlayer(custom) : new SoundPlayer(new MemoryStream(SnapSound.CreateWave()));

        // Loaded now, so a damaged file fails here rather than on some later snap.
        player.Load();
        return player;
    }
}
