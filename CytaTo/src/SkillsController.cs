/*
 * Exposes an authenticated REST API over skill records: the caller's own enabled skills, another
 * user's skills, and creating, updating and deleting skills. Create, update and delete read their
 * input from a SecuredDataPacket via CryptoDeserialize, and the database context is released in
 * Dispose. Reads project rows into Shared.Skill or SkillExtended objects and run untracked. Writes
 * answer 409 Conflict when saving throws DbUpdateException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataAccess;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SecurityModels;
using Shared;
using Microsoft.EntityFrameworkCore;

namespace CytaTo;

[Route("api/v1/[controller]")]
[ApiController]
public class SkillsController : ControllerBase, IDisposable
{
    private AgileDbContext _db;
    private ILogger<SkillsController> _logger;
    public SkillsController(AgileDbContext db,
        ILogger<SkillsController> logger)
    {
        _db = db;
        _logger = logger;
    }

    [HttpGet]
    [XAuthorize]
    public async Task<List<Shared.Skill>> GetSkills(bool isTransfer = false, long? idProject = null)
    {
        // Rows are limited to the caller's id from the claims. A null idProject matches every
        // project, and disabled skills are never returned. Because isTransfer defaults to false,
        // transfer skills appear only when the client asks for them.
        var ret = _db.Skills.Where(x =>
                x.IdAppUser == User.GetId() &&
                (idProject == null || x.IdProject == idProject) && x.Enabled && x.IsTransfer == isTransfer)
            .Select(skill => new Shared.Skill
            {
                idProject = skill.IdProject,
                Budget = skill.Budget,
                Consumed = skill.Consumed,
                Subject = skill.Subject,
                Id = skill.Id,
                CreationDate = skill.CreationDate
            });
        
        // Results are only read, so AsNoTracking spares the context from tracking them.
        return await ret.AsNoTracking().ToListAsync();
    }

    /// <summary>
    /// Get user skills
    /// </summary>
    [HttpGet]
    [XAuthorize]
    [Route("GetUserSkills")]
    public async Task<IActionResult> GetUserSkills(long userId, bool? isTransfer = null)
    {
        // Access is granted to the user themself, to an admin, or to the user's manager.
        if (userId != User.GetId())
        {
            if (!User.IsInRole("admin"))
            {
                // FirstAsync throws when no user has this id, so an unknown id ends in an
                // exception rather than a 403.
                var userDb = await _db.AppUsers.FirstAsync(x => x.Id == userId);
                // A user with no manager can be listed only by themself or an admin.
                if (userDb.IdAppUserManager == null || userDb.IdAppUserManager != User.GetId())
                    return new Http403Result();
            }
        }

        // Unlike GetSkills, disabled skills are included, and a null isTransfer returns both
        // transfer and non-transfer skills.
        var ret = _db.Skills.Where(x =>
            x.IdAppUser == userId && (isTransfer == null || x.IsTransfer == isTransfer)).Select(skill => new SkillExtended
        {
            idProject = skill.IdProject,
            Budget = skill.Budget,
            Consumed = skill.Consumed,
            Subject = skill.Subject,
            Id = skill.Id,
            CreationDate = skill.CreationDate,
            Enabled = skill.Enabled,
            IdAppUser = skill.IdAppUser,
            IsTransfer = skill.IsTransfer
        });
        
        return Ok(await ret.AsNoTracking().ToListAsync());
    }

    [XAuthorize]
    [HttpPost]
    public async Task<IActionResult> Post(SecuredDataPacket packet)
    {
        var skillExtended = packet.CryptoDeserialize<SkillExtended>();

        // A non-admin may create skills only for a user whose IdAppUserManager equals the caller's
        // id. If no user matches IdAppUser from the payload, the result is 403.
        if (!User.IsInRole("admin"))
        {
            var dbUser = await _db.AppUsers.FirstOrDefaultAsync(x => x.Id == skillExtended.IdAppUser);
            if (dbUser == null || dbUser.IdAppUserManager != User.GetId())
                return new Http403Result();
        }

        // ApprovedBy, CreationDate and Consumed are set on the server, so any values the client
        // sends for them are ignored.
        DataAccess.Skill skill = new()
        {
            IdProject = skillExtended.idProject,
            Budget = skillExtended.Budget,
            ApprovedBy = User.GetId(),
            CreationDate = DateTimeOffset.UtcNow,
            Consumed = 0,
            Enabled = skillExtended.Enabled,
            IdAppUser = skillExtended.IdAppUser,
            IsTransfer = skillExtended.IsTransfer,
            Subject = skillExtended.Subject
        };

        try
        {
            await _db.Skills.AddAsync(skill);
            await _db.SaveChangesAsync();
            // EF Core fills in the generated key on save, so the new Id can be returned.
            return Ok(new LongId() {Id = skill.Id});
        }
        catch (DbUpdateException)
        {
            return Conflict();
        }
    }
    
    [XAuthorize]
    [HttpPost]
    [Route("Update")]
    public async Task<IActionResult> Update(SecuredDataPacket packet)
    {
        var token = packet.CryptoDeserialize<SkillExtended>();

        // An unknown id gives 404 before any permission check is made.
        var db = await _db.Skills.FirstOrDefaultAsync(x => x.Id == token.Id);
        if (db == null)
        {
            return NotFound();
        }

        if (!User.IsInRole("admin"))
        {
            var dbUser = await _db.AppUsers.FirstAsync(x => x.Id == db.IdAppUser);
            if (dbUser.IdAppUserManager == null || dbUser.IdAppUserManager != User.GetId())
                return new Http403Result();
        }

        // Only Budget, Subject and Enabled are taken from the payload. IdProject, IdAppUser,
        // IsTransfer and Consumed keep their stored values, and ApprovedBy becomes the caller.
        db.Budget = token.Budget;
        db.Subject = token.Subject;
        db.Enabled = token.Enabled;
        db.ApprovedBy = User.GetId();

        try
        {
            _db.Skills.Update(db);
            await _db.SaveChangesAsync();
            return Ok();
        }
        catch (DbUpdateException)
        {
            return Conflict();
        }
    }
    
    [XAuthorize]
    [HttpPost]
    [Route("Delete")]
    public async Task<IActionResult> Delete(SecuredDataPacket packet)
    {
        // The payload holds only the id of the skill to delete.
        var id = packet.CryptoDeserialize<long>();
        
        var db = await _db.Skills.FirstOrDefaultAsync(x => x.Id == id);
        if (db == null)
        {
            return NotFound();
        }

        if (!User.IsInRole("admin"))
        {
            var dbUser = await _db.AppUsers.FirstAsync(x=>x.Id == db.IdAppUser);
            if (dbUser.IdAppUserManager == null || dbUser.IdAppUserManager != User.GetId())
                return new Http403Result();
        }

        try
        {
            _db.Skills.Remove(db);
            await _db.SaveChangesAsync();
            return Ok();
        }
        catch (DbUpdateException)
        {
            return Conflict();
        }
    }
    
    /// <summary>
    /// NonAction keeps this public method from being routed as an endpoint.
    /// </summary>
    [NonAction]
    public void Dispose()
    {
        _db.Dispose();
    }
}
