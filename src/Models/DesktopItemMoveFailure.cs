/*
 * One item that could not be moved, with its exception's message.
 */
namespace Fenster.Models;

public sealed class DesktopItemMoveFailure
{
    public required string ItemName { get; init; }

    public required string ErrorMessage { get; init; }
}
