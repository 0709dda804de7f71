/*
 * A skill's project, budget, amount consumed, subject and creation time, without the database
 * row's user and approval fields.
 */
namespace Shared;

public class Skill
{
    public long Id { get; set; }

    public long idProject { get; set; }

    public decimal Budget { get; set; }

    public decimal Consumed { get; set; }

    public string? Subject { get; set; }

    public DateTimeOffset CreationDate { get; set; }
}
