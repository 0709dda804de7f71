/*
 * Adds the database row's enabled flag, user id and transfer flag.
 */
namespace Shared;

public class SkillExtended : Skill
{
    public bool Enabled { get; set; }

    public long IdAppUser { get; set; }

    public bool IsTransfer { get; set; }
}
