/*
 * Serves department records over HTTP under api/v1/Departments. Anyone can read the list, while
 * add, update and delete require the admin role through XAuthorize. Each write request arrives as
 * a SecuredDataPacket, which Generic.CryptoDeserialize turns into a Shared.Department or a bare id
 * before it is applied through the injected AgileDbContext. A failed database save is answered
 * with 409 Conflict, and the controller disposes the context itself.
 */
using DataAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using SecurityModels;

namespace CytaTo.Controllers
{
    [Route("api/v1/[controller]")]
    [ApiController]
    public class DepartmentsController : ControllerBase, IDisposable
    {
        /// <summary>
        /// One context serves every action of a request and is released in Dispose.
        /// </summary>
        private AgileDbContext _db;
        private readonly ILogger<DepartmentsController> _logger;

        //#####################################################################################

        public DepartmentsController(AgileDbContext db, 
                               ILogger<DepartmentsController> logger)
        {
            _db = db;

            _logger = logger;
        }

        //#####################################################################################

        [HttpGet]
        public async Task<List<Shared.Department>> GetDepartment()
        {
            try
            {
                // Projecting to Shared.Department inside the query reads only Id and Name,
                // ordering by Id keeps the list order stable between calls, and AsNoTracking skips
                // change tracking because nothing is saved.
                return await _db.Departments
                             .Select(department => new Shared.Department { Id=department.Id, Name=department.Name })
                             .OrderBy(x => x.Id)
                             .AsNoTracking()
                             .ToListAsync();
            }
            catch
            {
                throw;
            }
        }

        //#####################################################################################
        //Add, Update, Delete

        [XAuthorize("admin")]
        [HttpPost]
        [Route("Add")]
        public async Task<IActionResult> Add(SecuredDataPacket packet)
        {
            // Decoding runs outside the try, so a packet that fails to decrypt or deserialize is
            // not turned into 409 but propagates as an exception.
            var department = Generic.CryptoDeserialize<Shared.Department>(packet);

            // Only Name is copied from the request; any Id it carries is ignored and the key comes
            // from the store.
            var result = new DataAccess.Department
            {
                Name = department.Name!,
            };

            try
            {
                await _db.Departments.AddAsync(result);
                await _db.SaveChangesAsync();

                // result.Id is read after SaveChangesAsync, once EF Core has written the generated
                // key back into the entity.
                return Ok(new Result<int>(result.Id));
            }
            catch (DbUpdateException)
            {
                // Any failure of the database write surfaces as DbUpdateException and is answered
                // with a bare 409 without detail.
                return Conflict();
            }
        }

        [XAuthorize("admin")]
        [HttpPost]
        [Route("Update")]
        public async Task<IActionResult> Update(SecuredDataPacket packet)
        {
            Shared.Department department = Generic.CryptoDeserialize<Shared.Department>(packet);

            // The row is loaded tracked so the name change can be saved; an unknown id gives 404
            // before anything is written.
            DataAccess.Department? dep = await _db.Departments.FirstOrDefaultAsync(x => x.Id == department.Id);

            if (dep == null)
            {
                return NotFound();
            }

            dep.Name = department.Name!;

            try
            {
                // Update marks the whole entity as modified, so every mapped column is written,
                // not only Name.
                _db.Departments.Update(dep);
                await _db.SaveChangesAsync();

                return Ok();
            }
            catch (DbUpdateException)
            {
                return Conflict();
            }
        }

        [XAuthorize("admin")]
        [HttpPost]
        [Route("Delete")]
        public async Task<IActionResult> Delete(SecuredDataPacket packet)
        {
            // The delete packet carries just the integer id, not a department object.
            int id = Generic.CryptoDeserialize<int>(packet);

            DataAccess.Department? dep = await _db.Departments.FirstOrDefaultAsync(x => x.Id == id);

            if (dep == null)
            {
                return NotFound();
            }

            try
            {
                // If the save fails, the request gets 409 and the row stays in the database.
                _db.Departments.Remove(dep);
                await _db.SaveChangesAsync();

                return Ok();
            }
            catch (DbUpdateException)
            {
                return Conflict();
            }
        }

        //#####################################################################################

        [NonAction]
        public void Dispose()
        {
            // ASP.NET Core disposes controllers that implement IDisposable at the end of the
            // request, which releases the context here.
            _db.Dispose();
        }

        //#####################################################################################
    }
}
