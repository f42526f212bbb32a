namespace Teltalin.Views;

/// <summary>Implemented by every page so it can load data each time it is shown.</summary>
public interface IPage
{
    void OnShown();
}
