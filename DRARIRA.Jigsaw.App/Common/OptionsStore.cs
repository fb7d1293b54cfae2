using System.Diagnostics;
using DRARIRA.Jigsaw.Core.Model;
using DRARIRA.Jigsaw.Core.Storage;

namespace DRARIRA.Jigsaw.App.Common;

/// <summary>Keeps the player's options in the library's options file.</summary>
internal sealed class OptionsStore
{
    private readonly string _path;

    public OptionsStore(string path)
    {
        _path = path;
    }

    /// <summary>The saved options; the defaults when there are none or they cannot be read.</summary>
    public JigsawOptions Load()
    {
        try
        {
            return JsonFile.Read<JigsawOptions>(_path) ?? new JigsawOptions();
        }
        catch (Exception exception) when (UiHelpers.IsFileFailure(exception))
        {
            Trace.TraceWarning($"Options not read, defaults used: {exception.Message}");
            return new JigsawOptions();
        }
    }

    public void Save(JigsawOptions options) => JsonFile.Write(_path, options);
}
