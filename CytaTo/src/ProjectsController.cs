using DataAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SecurityModels;
using Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CytaTo
{
    /// <summary>
    /// Controller for managing projects.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    public class ProjectsController : ControllerBase, IDisposable
    {
        /// <summary>
        /// Database context.
        /// </summary>
        private AgileDbContext _db;

        /// <summary>
        /// Logger for the controller.
        /// </summary>
        private Microsoft.Extensions.Logging.ILogger<ProjectsController> _logger;

        /// <summary>
        /// Constructor for the ProjectsController.
        /// </summary>
        /// <param name="db">Database context.</param>
        /// <param name="logger">Logger for the controller.</param>
        public ProjectsController(AgileDbContext db, Microsoft.Extensions.Logging.ILogger<ProjectsController> logger)
        {
            _db = db;
            _logger = logger;
        }

        /// <summary>
        /// Retrieves a list of all projects.
        /// </summary>
        /// <returns>A list of projects.</returns>
        [HttpGet]
        public async Task<List<Shared.Project>> GetProjects()
        {
            // Only enabled projects, reduced to Id and Name; AsNoTracking because the rows are not
            // changed.
            return await _db.Projects.Where(x => x.IsEnabled)
                .Select(project => new Shared.Project(project.Id, project.Name))
                .AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Retrieves a list of projects with extended information.
        /// </summary>
        /// <param name="onlyEnabled">Flag to include only enabled projects.</param>
        /// <param name="skipUndefined">Flag to skip undefined projects.</param>
        /// <returns>A list of projects with extended information.</returns>
        [HttpGet]
        [Route("GetProjectExtendedList")]
        public async Task<List<ProjectExtended>> GetProjectExtendedList(byte onlyEnabled = 1, byte skipUndefined = 1)
        {
            // Any value other than 1 switches a filter off: onlyEnabled == 1 keeps enabled
            // projects, and skipUndefined == 1 drops the project with Id 0. AdminName comes from
            // the admin's FullName.
            return await _db.Projects.Include(x=>x.AdminNavigation)
                .Where(x => 
                ((onlyEnabled == 1 ? x.IsEnabled : 0 == 0))
                &&
                ((skipUndefined == 1 ? x.Id != 0 : 1 == 1))
                )
                .Select(project => new ProjectExtended
                {
                    Id = project.Id,
                    AdminName = project.AdminNavigation.FullName,
                    Name = project.Name,
                    IdAdmin = project.Admin,
                    IsEnabled = project.IsEnabled
                })
                .AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Creates a new project.
        /// </summary>
        /// <param name="packet">Encrypted data packet containing project information.</param>
        /// <returns>HTTP OK with project ID if successful, otherwise conflict.</returns>
        [HttpPost]
        [XAuthorize("admin")]
        public async Task<IActionResult> Post(SecuredDataPacket packet)
        {

            // IdAdmin and IsEnabled are taken from the caller's packet as they are.
            var retProject = Generic.CryptoDeserialize<Shared.ProjectExtended>(packet);

            // Id is not taken from the packet; the database assigns it and the save writes it back
            // to project.Id.
            DataAccess.Project project = new DataAccess.Project
            {
                Name = retProject.Name,
                Admin = retProject.IdAdmin,
                IsEnabled = retProject.IsEnabled
            };
            // A failed save, such as a constraint violation, answers 409 Conflict instead of
            // throwing.
            try
            {
                await _db.Projects.AddAsync(project);
                await _db.SaveChangesAsync();
            }
            catch (DbUpdateException) { return Conflict(); }
            return Ok(new LongId() { Id = project.Id });
        }

        /// <summary>
        /// Updates an existing project.
        /// </summary>
        /// <param name="packet">Encrypted data packet containing updated project information.</param>
        /// <returns>HTTP OK if successful, otherwise not found or conflict.</returns>
        [HttpPost]
        [XAuthorize("admin")]
        [Route("Update")]
        public async Task<IActionResult> Update(SecuredDataPacket packet)
        {
            var retProject = Generic.CryptoDeserialize<Shared.ProjectExtended>(packet);

            // The lookup tracks the entity, so the field changes below are saved.
            DataAccess.Project? project = await this._db.Projects.FirstOrDefaultAsync(x => x.Id == retProject.Id);
            if (project == null)
            {
                return this.NotFound();
            }

            project.Name = retProject.Name;
            project.Admin = retProject.IdAdmin;
            project.IsEnabled = retProject.IsEnabled;

            try
            {
                // Update marks every property as modified, so all columns are written.
                _db.Projects.Update(project);
                await _db.SaveChangesAsync();
            }
            catch (DbUpdateException) { return Conflict(); }
            return Ok();
        }

        /// <summary>
        /// Deletes a specific project.
        /// </summary>
        /// <param name="packet">Encrypted data packet containing project ID to delete.</param>
        /// <returns>HTTP OK if successful, otherwise not found or conflict.</returns>
        [HttpPost]
        [XAuthorize("admin")]
        [Route("Delete")]
        public async Task<IActionResult> Delete(SecurityModels.SecuredDataPacket packet)
        {
            // The packet carries a bare id, not a ProjectExtended.
            var retId = Generic.CryptoDeserialize<long>(packet);

            DataAccess.Project? project = await _db.Projects.FirstOrDefaultAsync(x => x.Id == retId);
            if (project == null)
            {
                return NotFound();
            }

            // A delete the database refuses answers 409 Conflict.
            try
            {
                _db.Projects.Remove(project);
                await _db.SaveChangesAsync();
            }
            catch (DbUpdateException) { return Conflict(); }
            return Ok();
        }

        /// <summary>
        /// Disposes the database context.
        /// </summary>
        [NonAction]
        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
