/*
 * A project's id and name, both set through the primary constructor.
 */
namespace Shared;

public class Project(long id, string name)
{
    public long Id { get; set; } = id;

    public string Name { get; set; } = name;
}
