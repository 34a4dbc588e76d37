namespace Brivatia
{
    /// <summary>
    /// Query helpers, imported with "using static" by the chunk query code; none of its methods are called yet.
    /// </summary>
    public static class QueryMethods
    {
    }
}
