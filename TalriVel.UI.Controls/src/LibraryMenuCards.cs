namespace TalriVel.UI.Controls
{
    /// <summary>
    /// Marks an item that the menu library can show as a card.
    /// </summary>
    public interface ILibraryMenuCardData
    {
    }

    /// <summary>
    /// A display toggle from a menu library card or date group: Target is the group or card the
    /// toggle belongs to.
    /// </summary>
    public sealed record MenuLibraryDisplayToggleRequest(object? Target, bool IsChecked);
}
