namespace Fenvavik.App;

/// <summary>A page that re-reads what it shows each time the shell puts it on screen.</summary>
public interface IRefreshable
{
    void Refresh();
}
