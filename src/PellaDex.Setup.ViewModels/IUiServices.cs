using System.Threading.Tasks;

namespace PellaDex.Setup.ViewModels;

/// <summary>
/// Dialogs, shell actions and a way to let the UI render before a slow operation starts.
/// </summary>
public interface IUiServices
{
    /// <summary>
    /// A null result means no path was chosen, so callers must check for it before using the path.
    /// </summary>
    string? PickFolder(string title);
    string? PickFile(string title, string filter);
    Task<bool> ConfirmAsync(string title, string message, string yes, string no);
    bool CopyToClipboard(string text);
    void OpenUrl(string url);
    void OpenFolder(string path);
    void RestartComputer();
    void CloseApp();

    /// <summary>
    /// Wait until the UI has rendered pending changes.
    /// </summary>
    Task PumpUiForRenderAsync();
}
