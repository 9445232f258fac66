namespace Microsoft.Shell
{
    /// <summary>
    /// Window message identifiers, as the MessageHandler delegate receives them.
    /// </summary>
    public enum WM : uint
    {
    }
}
