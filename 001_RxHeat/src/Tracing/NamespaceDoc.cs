/*
 * Declares an empty internal class in RxHeat.Tracing, holding no members.
 */
using System.Runtime.CompilerServices;

namespace RxHeat.Tracing
{
    internal class NamespaceDoc
    {
    }
}
