/*
 * Keeps layout snapshots keyed by slot number in one JSON file. LoadAll returns the whole
 * dictionary and SaveAll replaces it, so a caller changing one slot loads, edits and saves the
 * full set.
 */
using System.Text.Json;

namespace Hts.App.Services;

/// <summary>레이아웃 슬롯 저장소. 단말별(%LocalAppData%\Hts\layouts.json)에 슬롯 번호별 스냅샷을 보관한다.</summary>
public sealed class LayoutStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;

    public LayoutStore(string? path = null)
    {
        // With no path given, the file goes under the local application data folder, in
        // Hts\layouts.json.
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Hts", "layouts.json");
    }

    /// <summary>저장된 슬롯 전체. 파일이 없거나 읽을 수 없으면 빈 목록.</summary>
    public Dictionary<int, LayoutSnapshot> LoadAll()
    {
        try
        {
            if (!File.Exists(_path))
                return new Dictionary<int, LayoutSnapshot>();
            // A file holding JSON null deserializes to null, which falls back to an empty
            // dictionary like a missing file.
            return JsonSerializer.Deserialize<Dictionary<int, LayoutSnapshot>>(File.ReadAllText(_path))
                ?? new Dictionary<int, LayoutSnapshot>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<int, LayoutSnapshot>();
        }
    }

    /// <summary>슬롯 전체를 덮어쓴다. 쓰기 오류(IOException/UnauthorizedAccessException)는 호출자에게 넘긴다.</summary>
    public void SaveAll(IReadOnlyDictionary<int, LayoutSnapshot> layouts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Rewrites the whole file, so any slot left out of the dictionary is gone from disk.
        File.WriteAllText(_path, JsonSerializer.Serialize(layouts, JsonOptions));
    }
}
