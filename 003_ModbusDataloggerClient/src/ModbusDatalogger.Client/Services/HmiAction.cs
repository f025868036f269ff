namespace ModbusDatalogger.Client.Services;

/// <summary>One step of an authored action list (click, key or event of a widget, scene or 3D object).</summary>
public class HmiAction
{
    /// <summary>write, toggle, setvar, navigate, popup, closepopup, back, faceplate, trend, url, script, scene, notify.</summary>
    public string Type { get; set; } = "";
    public string? Target { get; set; }
    public string? Value { get; set; }
    public string? Script { get; set; }
    public Dictionary<string, string>? Params { get; set; }
}

/// <summary>What an action list needs from the page it runs on.</summary>
public interface IHmiActionHost
{
    HmiLiveData Data { get; }
    bool CanControl { get; }
    void Changed();
    Task NavigateAsync(string target, IReadOnlyDictionary<string, string>? parameters);
    Task PopupAsync(string target, IReadOnlyDictionary<string, string>? parameters);
    Task ClosePopupAsync(string? target);
    Task BackAsync();
    Task FaceplateAsync(string kind, string equip);
    Task TrendAsync(IReadOnlyList<string> tags);
    void Notify(string text, string level);
    void OpenUrl(string path);
    Task<bool> ConfirmWritesAsync(IReadOnlyList<PendingWrite> writes, string source);
    Task SceneAsync(string command, string? value);
}
