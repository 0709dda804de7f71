/*
 * A request or reply that carries one required string.
 */
namespace Shared;

public class StringData
{
    public string Value { get; set; } = null!;
}
