/*
 * Holds one message party's role, display name and address, the sender included as Originator.
 */
namespace PSTReader.PST;

public class Recipient
{
    public RecipientType RecipientType { get; set; }
    public string DisplayName { get; set; }
    public string Address { get; set; }
}
