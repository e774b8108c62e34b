/*
 * Stores the font level and five quantity presets as indented JSON in a per-user file and applies
 * the font level to application resources. The constructor reads the file and falls back to
 * defaults when it is missing, unreadable or malformed. Nothing is applied until ApplySaved or
 * SetLevel runs, and applying has effect only once Application.Current exists. Each setter
 * rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace Hts.App.Services;

/// <summary>文字サイズの設定。端末ごと (%LocalAppData%\Hts) に保持し、起動時に復元する。</summary>
public sealed class UiSettingsService
{
    /// <summary>
    /// A property, not a field, so each access builds a new array and callers cannot alter the
    /// shared defaults.
    /// </summary>
    public static int[] DefaultQuantityPresets => [1, 2, 3, 4, 5];

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;

    public UiSettingsService(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Hts", "ui-settings.json");
        var settings = Load();
        FontLevel = settings.FontLevel;
        QuantityPresets = settings.QuantityPresets;
    }

    public UiFontLevel FontLevel { get; private set; }

    /// <summary>発注数の候補になるボタンの数値。5 個分を必ず保持する。</summary>
    public IReadOnlyList<int> QuantityPresets { get; private set; } = DefaultQuantityPresets;

    public event EventHandler? QuantityPresetsChanged;

    public void SetQuantityPresets(IReadOnlyList<int> presets)
    {
        QuantityPresets = NormalizePresets(presets.ToArray());
        Save();
        QuantityPresetsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>文字サイズの段階とメインの文字サイズ・状態や補足に使う小さい文字サイズ。</summary>
    public static (double Base, double Small) SizesOf(UiFontLevel level)
    {
        // Any level other than the three listed, Small included, maps to 11 and 10.
        return level switch
        {
            UiFontLevel.Medium => (12, 11),
            UiFontLevel.Large => (13, 12),
            UiFontLevel.ExtraLarge => (14, 13),
            _ => (11, 10),
        };
    }

    public void SetLevel(UiFontLevel level)
    {
        FontLevel = level;
        Save();
        ApplyLevel(level);
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var data = new UiSettingsData { FontLevel = FontLevel, QuantityPresets = QuantityPresets.ToArray() };
        File.WriteAllText(_path, JsonSerializer.Serialize(data, JsonOptions));
    }

    public void ApplySaved()
    {
        ApplyLevel(FontLevel);
    }

    private static void ApplyLevel(UiFontLevel level)
    {
        var app = Application.Current;
        if (app is null)
            return;

        var (baseSize, smallSize) = SizesOf(level);
        app.Resources["UiFontSizeBase"] = baseSize;
        app.Resources["UiFontSizeSmall"] = smallSize;
        // Scale is relative to the smallest base size of 11: Large gives 13 / 11, about 1.18.
        UiScale.Instance.Scale = baseSize / 11.0;
    }

    private UiSettingsData Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new UiSettingsData();

            var data = JsonSerializer.Deserialize<UiSettingsData>(File.ReadAllText(_path));
            if (data is null)
                return new UiSettingsData();

            // An unknown numeric level stored in the file falls back to Small.
            if (!Enum.IsDefined(data.FontLevel))
                data.FontLevel = UiFontLevel.Small;
            data.QuantityPresets = NormalizePresets(data.QuantityPresets);

            return data;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new UiSettingsData();
        }
    }

    /// <summary>
    /// Always returns exactly five values. Missing entries take the default at that position, extra
    /// entries are dropped and values below 1 become 1, so [0, 7] becomes [1, 7, 3, 4, 5].
    /// </summary>
    private static int[] NormalizePresets(int[]? presets)
    {
        var defaults = DefaultQuantityPresets;
        var values = new int[defaults.Length];
        for (var i = 0; i < values.Length; i++)
            values[i] = presets != null && i < presets.Length
                ? Math.Max(1, presets[i])
                : defaults[i];
        return values;
    }

    private sealed class UiSettingsData
    {
        public UiFontLevel FontLevel { get; set; } = UiFontLevel.Small;
        /// <summary>
        /// Defaults used when the JSON omits a property; Load then normalizes whatever was read.
        /// </summary>
        public int[] QuantityPresets { get; set; } = DefaultQuantityPresets;
    }
}
