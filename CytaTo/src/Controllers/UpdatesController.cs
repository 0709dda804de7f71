/*
 * Serves update files from a configured directory: Get returns the XML update file and Download
 * returns the installer. Both actions take a shared read lock before touching the directory and
 * return a problem response when the lock cannot be taken. The lock is released only when the
 * response completes, so it stays held while the file is streamed to the client.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;


namespace CytaTo.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class UpdatesController : ControllerBase
    {
        private ILogger<UpdatesController> _logger;
        private IConfiguration _config;

        public UpdatesController(ILogger<UpdatesController> logger, IConfiguration config)
        {
            _logger = logger;
            _config = config;
        }

        // GET: api/<UpdatesController>
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            // This return happens before the try block, so no release callback is registered for a
            // lock that was never taken.
            if (Generic.UPDATE_READ_WRITE_LOCK.TryEnterReadLock() == false)
                return Problem("Service Busy");

            try
            {
                if (_config[Generic.SECTION_UPDATES_DIRECTORY] == null)
                    return NotFound();

                string fullName = Path.Combine(_config[Generic.SECTION_UPDATES_DIRECTORY]!, Generic.UPDATE_XML_FILE_NAME);

                if (!System.IO.File.Exists(fullName))
                {
                    return NotFound();
                }

                // The returned file result owns this stream and disposes it after sending.
                var updateFile = new FileStream(fullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
                return File(updateFile, "text/xml");
            }
            catch (Exception ex)
            {
                // Only the message is logged, and rethrowing leaves the error response to the
                // framework.
                _logger.LogError(ex.Message);
                throw;
            }
            finally
            {
                // the file is sent after the action returns: the read lock is held until the response has completed
                Response.OnCompleted(() => { Generic.UPDATE_READ_WRITE_LOCK.ExitReadLock(); return Task.CompletedTask; });
            }
        }

        [HttpGet]
        [Route("[Action]/{fileName}")]
        public async Task<IActionResult> Download(string fileName)
        {

            if (Generic.UPDATE_READ_WRITE_LOCK.TryEnterReadLock() == false)
                return Problem("Service Busy");

            try
            {
                string fullName = Path.Combine(_config[Generic.SECTION_UPDATES_DIRECTORY]!, Generic.UPDATE_MSI_FILE_NAME);
                // If the installer is missing, this constructor throws FileNotFoundException,
                // which is logged and rethrown.
                var updateFile = new FileStream(fullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
                return File(updateFile, "application/x-ms-installer", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                throw;
            }
            finally
            {
                // the file is sent after the action returns: the read lock is held until the response has completed
                Response.OnCompleted(() => { Generic.UPDATE_READ_WRITE_LOCK.ExitReadLock(); return Task.CompletedTask; });
            }
        }
    }
}
