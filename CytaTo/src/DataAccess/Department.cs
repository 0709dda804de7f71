/*
 * A row of the Department table: an int id and a required name.
 */
namespace DataAccess;

public partial class Department
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;
}
