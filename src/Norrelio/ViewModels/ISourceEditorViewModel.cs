namespace Norrelio.ViewModels;

/// <summary>
/// An editor of one source type; the window that shows it closes on Saved or Cancelled.
/// </summary>
public interface ISourceEditorViewModel
{
    string SourceType { get; }
    event Action? Saved;
    event Action? Cancelled;
}
