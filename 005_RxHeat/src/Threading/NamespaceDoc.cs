namespace RxHeat.Threading
{
    /// <summary>
    /// holds threading/concurrency extension methods 
    /// </summary>
    class NamespaceDoc
    {
    }
}
