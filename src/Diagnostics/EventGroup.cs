/*
 * Declares two event groups with explicit values; Ad is zero, the default.
 */
namespace Calvevel.Diagnostics
{
    public enum EventGroup
    {
        Ad = 0,
        Game = 1
    }
}
