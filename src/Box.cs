/// <summary>
/// A box on the Field: its cell and its type.
/// </summary>
public class Box {
    public int Row;
    public int Col;
    public int Type;
}
