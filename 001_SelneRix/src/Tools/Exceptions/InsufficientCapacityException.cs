/*
 * Declares an internal class with no members, base type or behavior.
 */
namespace SelneRix.Tools.Exceptions
{
    class InsufficientCapacityException
    {
    }
}
