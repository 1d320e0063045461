namespace PSTReader.PST;

/// <summary>A property of a message: its id and decoded value (string, int, bool, DateTime, byte[], ...).</summary>
public class Property
{
    public ushort Id { get; set; }
    public string CsvId => Id.ToString("x4");
    public dynamic Value { get; set; }
}
