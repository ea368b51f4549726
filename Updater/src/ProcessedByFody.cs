/// <summary>
/// Records, as two string constants, the Fody and Costura version numbers.
/// </summary>
internal class ProcessedByFody
{
    internal const string FodyVersion = "2.1.0";
    internal const string Costura = "1.6.2.0";
}
