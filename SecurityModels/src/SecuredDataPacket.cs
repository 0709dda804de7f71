/*
 * Extends Packet with a settable Data string, built directly or by JSON deserialization.
 */
using System.Text.Json.Serialization;

namespace SecurityModels;

public class SecuredDataPacket : Packet
{
    /// <summary>
    /// Deserialization uses this constructor, so Reserved stays null unless JSON supplies it.
    /// </summary>
    [JsonConstructor]
    public SecuredDataPacket() : base(null) { }
    
    public SecuredDataPacket(string data, string reserved) 
        : base(reserved)
    {
        Data = data;
    }

    public string Data { get; set; }
}
