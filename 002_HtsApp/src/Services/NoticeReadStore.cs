using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hts.App.Services;

/// <summary>
/// 사용자가 본 가장 최근 공지 번호. 단말별 (%LocalAppData%\Hts\notice-read.json)에 저장해 다음 실행에도 유지한다.
/// </summary>
public sealed class NoticeReadStore
{
    private readonly string _path;

    public NoticeReadStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Hts", "notice-read.json");
        LastSeenId = Load();
    }

    /// <summary>0 when nothing has been seen yet.</summary>
    public int LastSeenId { get; private set; }

    /// <summary>Only moves forward; an older id leaves the stored value alone.</summary>
    public void MarkSeen(int latestId)
    {
        if (latestId <= LastSeenId)
            return;

        LastSeenId = latestId;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(new NoticeReadData { LastSeenId = latestId }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 저장 실패 시 이번 실행 동안만 메모리 값으로 유지
        }
    }

    private int Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<NoticeReadData>(File.ReadAllText(_path))?.LastSeenId ?? 0
                : 0;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private sealed class NoticeReadData
    {
        [JsonPropertyName("lastSeenId")]
        public int LastSeenId { get; set; }
    }
}
