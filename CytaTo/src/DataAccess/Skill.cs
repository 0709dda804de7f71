/*
 * A row of the Skill table: a budget and amount consumed for one project, with a user id, an
 * approver id and flags for enabled and transfer.
 */
namespace DataAccess;

public partial class Skill
{
    public long Id { get; set; }

    public long IdProject { get; set; }

    public decimal Budget { get; set; }

    public decimal Consumed { get; set; }

    public string? Subject { get; set; }

    public DateTimeOffset CreationDate { get; set; }

    public bool Enabled { get; set; }

    public long IdAppUser { get; set; }

    public bool IsTransfer { get; set; }

    public long ApprovedBy { get; set; }
}
