using System.Text.Json;

namespace DRARIRA.Jigsaw.Core.Storage;

/// <summary>
/// Reads and writes the library's JSON files. A damaged file reads as
/// <see cref="InvalidDataException" />, the one failure the library's callers expect of data.
/// </summary>
public static class JsonFile
{
    private static readonly JsonSerializerOptions _indented = new() { WriteIndented = true };

    /// <summary>The file's value, or null when there is no such file.</summary>
    public static T? Read<T>(string path)
        where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path));
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} is damaged: {exception.Message}", exception);
        }
    }

    /// <summary>Writes the value indented, replacing the file whole or not at all.</summary>
    public static void Write<T>(string path, T value) =>
        WriteAll(path, JsonSerializer.SerializeToUtf8Bytes(value, _indented));

    /// <summary>Rewrites the file without indentation; a missing file is left missing.</summary>
    public static void Compact(string path)
    {
        using var document = Read<JsonDocument>(path);
        if (document is not null)
        {
            WriteAll(path, JsonSerializer.SerializeToUtf8Bytes(document.RootElement));
        }
    }

    private static void WriteAll(string path, byte[] bytes)
    {
        // Written beside the file first, so a failure part-way leaves the old file as it was.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);

        if (File.Exists(path))
        {
            File.Replace(temporary, path, null);
        }
        else
        {
            File.Move(temporary, path);
        }
    }
}
