/// <summary>
/// Two-valued mode enum with explicit values; Original is the zero default.
/// </summary>
public enum MD1_HexieMode
{
    Original = 0,
    Hexie = 1,
}
