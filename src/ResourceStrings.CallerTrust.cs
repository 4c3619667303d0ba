/// <summary>
/// The other part of ResourceStrings: who called it first, as its static constructor records it.
/// </summary>
internal static partial class ResourceStrings
{
    [System.Flags]
    internal enum CallerTrust
    {
        Reflection = 1,
        Unknown = 2,
        Foreign = 4,
        Own = 8
    }
}
