namespace Fenster.Infrastructure;

public interface IUiDispatcher
{
    /// <summary>
    /// Runs the action on the UI thread and returns when it has run.
    /// </summary>
    void Invoke(Action action);
}
