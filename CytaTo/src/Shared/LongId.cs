/*
 * A request body that carries a single long id.
 */
namespace Shared;

public class LongId
{
    public long Id { get; set; }
}
