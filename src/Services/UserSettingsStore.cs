/*
 * Saves the current device, storage and report option objects as one indented JSON document under
 * the keys Devices, Storage and Report, with enums written as names. The file is usersettings.json
 * in a per-user local application data folder. SaveAsync creates the folder if needed and
 * overwrites any earlier file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;

namespace SSPCTester.UI.Services;

/// <summary>用户设置：保存为 App 配置可读回的 JSON。</summary>
public sealed class UserSettingsStore(IOptions<DeviceOptions> devices, IOptions<StorageOptions> storage, IOptions<ReportOptions> report)
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string SettingsPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SSPCTester", "usersettings.json");

    public async Task SaveAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var payload = new { Devices = devices.Value, Storage = storage.Value, Report = report.Value };
        await File.WriteAllTextAsync(SettingsPath, JsonSerializer.Serialize(payload, JsonOptions)).ConfigureAwait(false);
    }
}
