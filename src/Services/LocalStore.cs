/*
 * Keeps the user's AppState in state.json under the data root, which is the per-user local
 * application data folder unless a root is given. Load normalizes what it reads; a file that can't
 * be read as a state is moved aside with an ".invalid-" suffix and the defaults are used, with a
 * LoadWarning for the shell's banner. Save writes through a temporary file and a rename, so a
 * failed write leaves the previous state whole.
 */
using System.Text.Json;
using DorreRio.App.Models;

namespace DorreRio.App.Services;

public sealed class LocalStore(string? root)
{
    public string Root { get; } = root ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorreRio");

    public string FilePath => Path.Combine(Root, "state.json");

    public string? LoadWarning { get; private set; }

    public AppState Load()
    {
        LoadWarning = null;
        var state = new AppState();
        try
        {
            if (File.Exists(FilePath))
                state = JsonSerializer.Deserialize<AppState>(File.ReadAllText(FilePath)) ?? throw new JsonException("Empty state");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            state = new AppState();
            LoadWarning = "本地设置无法读取，已恢复默认设置。";
            try { File.Move(FilePath, FilePath + ".invalid-" + Guid.NewGuid().ToString("N")); }
            catch (Exception moveError) when (moveError is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LoadWarning = "本地设置无法读取，已使用默认设置。";
        }
        state.Normalize();
        return state;
    }

    public bool Save(AppState state, out string? error)
    {
        var temporary = FilePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(temporary, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }),
                new System.Text.UTF8Encoding(false));
            File.Move(temporary, FilePath, overwrite: true);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "设置保存失败，请检查文件访问权限。";
            return false;
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
