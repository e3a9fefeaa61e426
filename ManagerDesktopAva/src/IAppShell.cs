namespace ManagerDesktop.Ava;

/// <summary>
/// What pages ask of the window that hosts them: switching pages and re-reading the service status.
/// </summary>
public interface IAppShell
{
    void Navigate(string page, object? param = null, string backPage = "Orders");

    void RefreshServiceStatus();
}
