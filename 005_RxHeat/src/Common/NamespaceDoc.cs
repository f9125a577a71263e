namespace RxHeat.Common
{
    /// <summary>
    /// holds common/ob extension methods for existing types and objects
    /// </summary>
    class NamespaceDoc
    {
    }
}
