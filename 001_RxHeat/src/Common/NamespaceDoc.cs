/*
 * Declares an empty internal class in RxHeat.Common with no members.
 */
using System.Runtime.CompilerServices;

namespace RxHeat.Common
{
    internal class NamespaceDoc
    {
    }
}
