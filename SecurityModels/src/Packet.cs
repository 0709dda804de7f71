/*
 * Base packet type holding one settable string, Reserved, taken from the primary constructor.
 */
namespace SecurityModels;

public class Packet(string reserved)
{
    public string Reserved { get; set; } = reserved;
}
