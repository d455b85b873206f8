/*
 * Stores projects as folders under ProjectsRoot, each holding an indented project.json with enums
 * written as names. CreateAsync makes the folder and saves the new project. ListAsync loads every
 * folder that has the file. LoadAsync restores FolderPath, which the JSON does not carry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Storage;

/// <summary>项目存储：每个项目一个文件夹，内含 project.json。</summary>
public sealed class ProjectStore
{
    private const string FileName = "project.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public string ProjectsRoot { get; set; } = "";

    public async Task<IReadOnlyList<Project>> ListAsync()
    {
        if (!Directory.Exists(ProjectsRoot)) return [];
        var projects = new List<Project>();
        // Folders without project.json are skipped. The rest load one by one and are returned
        // newest first.
        foreach (var dir in Directory.EnumerateDirectories(ProjectsRoot))
            if (File.Exists(Path.Combine(dir, FileName)))
                projects.Add(await LoadAsync(dir).ConfigureAwait(false));
        return projects.OrderByDescending(p => p.CreatedAt).ToList();
    }

    public async Task<Project> CreateAsync(string name, string serialNumber, string model, string tester)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names become '_'. So "A/B" and "A_B" map to the same
        // folder, and the second create throws.
        var folder = Path.Combine(ProjectsRoot, new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()));
        if (Directory.Exists(folder)) throw new InvalidOperationException($"项目已存在：{name}");
        Directory.CreateDirectory(folder);
        var project = new Project
        {
            Name = name, FolderPath = folder, Tester = tester, CreatedAt = DateTime.Now,
            Dut = { SerialNumber = serialNumber, Model = model },
        };
        await SaveAsync(project).ConfigureAwait(false);
        return project;
    }

    /// <summary>
    /// Requires FolderPath to be set, which is true after CreateAsync or LoadAsync.
    /// </summary>
    public Task SaveAsync(Project project) =>
        File.WriteAllTextAsync(Path.Combine(project.FolderPath, FileName), JsonSerializer.Serialize(project, Json));

    public async Task<Project> LoadAsync(string folder)
    {
        var json = await File.ReadAllTextAsync(Path.Combine(folder, FileName)).ConfigureAwait(false);
        var project = JsonSerializer.Deserialize<Project>(json, Json)!;
        project.FolderPath = folder;
        return project;
    }
}
