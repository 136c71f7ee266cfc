/*
 * The direction a Fenster opens in, stored per Fenster as OpenDirection.
 */
namespace Fenster.Models;

public enum FensterOpenDirection
{
    TopToBottom,
    BottomToTop
}
