/*
 * Declares an empty internal class in RxHeat.Threading; it has no members.
 */
namespace RxHeat.Threading
{
    internal class NamespaceDoc
    {
    }
}
