/*
 * Declares an empty internal class in the RxHeat namespace, without members.
 */
namespace RxHeat
{
    internal class NamespaceDoc
    {
    }
}
