/*
 * A department as the Departments routes send and return it; Name may be null.
 */
namespace Shared;

public class Department
{
    public int Id { get; set; }

    public string? Name { get; set; }
}
