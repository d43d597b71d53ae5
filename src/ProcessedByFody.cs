/// <summary>
/// Holds two version strings as compile-time constants for other code to read.
/// </summary>
internal class ProcessedByFody
{
    internal const string FodyVersion = "2.1.2";
    internal const string Costura = "1.6.2.0";
}
