namespace EvraTor.Snippets
{
    /// <summary>
    /// A snippet being filled in, kept in the text view's properties while it runs; Tab then
    /// moves between its fields, so the star expansion leaves Tab alone.
    /// </summary>
    internal sealed class SnippetSession
    {
        public bool IsActive { get; set; }
    }
}
