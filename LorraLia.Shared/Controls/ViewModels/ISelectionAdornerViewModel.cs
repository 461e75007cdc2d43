namespace LorraLia.Controls.ViewModels;

/// <summary>
/// The overlay on which the user draws a region with the mouse. Its members work on WPF elements
/// and coordinates, which this project does not reference; the window-capture editors only hold
/// one.
/// </summary>
public interface ISelectionAdornerViewModel
{
}
