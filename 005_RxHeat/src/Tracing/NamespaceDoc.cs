namespace RxHeat.Tracing
{
    /// <summary>
    /// holds disposable/tracing/diagnostic/monitoring extension methods
    /// </summary>
    class NamespaceDoc
    {
    }
}
