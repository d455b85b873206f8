/*
 * Saves and loads one waveform per JSON file in the project's waveforms folder, returning and
 * accepting paths relative to the project folder.
 */
using System.Text.Json;
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Storage;

/// <summary>波形存储：JSON 文件存放在项目文件夹的 waveforms 子文件夹中。</summary>
public static class WaveformStore
{
    private const string Folder = "waveforms";

    public static async Task<string> SaveAsync(Project project, string fileName, CurveData data)
    {
        Directory.CreateDirectory(Path.Combine(project.FolderPath, Folder));
        // Saving the same name again, such as a rerun's "CH1_rising.json", overwrites the earlier
        // file.
        var relativePath = $"{Folder}/{fileName}";
        await File.WriteAllTextAsync(Path.Combine(project.FolderPath, relativePath), JsonSerializer.Serialize(data)).ConfigureAwait(false);
        return relativePath;
    }

    public static async Task<CurveData?> LoadAsync(Project project, string? relativePath)
    {
        // A null or empty path, or a file that no longer exists, yields null instead of an error.
        if (string.IsNullOrEmpty(relativePath)) return null;
        var path = Path.Combine(project.FolderPath, relativePath);
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<CurveData>(await File.ReadAllTextAsync(path).ConfigureAwait(false));
    }
}
