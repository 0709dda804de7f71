/*
 * Serves the admin-only endpoints that read, activate and deactivate this installation's license.
 * Activation and deactivation send the license key and this database's instance id, as the
 * hardware id, to a remote service through the Generic helpers. Local License rows change only
 * inside a transaction that is committed once the remote call has returned OK. AgileLicenseManager
 * is reached through GetInstance to read or rebuild the license and is cleared with Reset. Any
 * unexpected exception is logged and turned into a bare 500 Problem response.
 */
using DataAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SecurityModels;
using Shared;

namespace CytaTo.Controllers;

[ApiController]
[Route("api/v1/[controller]")]
public class LicensesController : ControllerBase, IDisposable
{
    private readonly AgileDbContext _db;
    private readonly ILogger<AppUsersController> _logger;
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpClientFactory;

    public LicensesController(AgileDbContext db, ILogger<AppUsersController> logger, IConfiguration configuration, IHttpClientFactory httpClientFactory)
    {
        _db = db;
        _logger = logger;
        _config = configuration;
        _httpClientFactory = httpClientFactory;
    }

    [HttpGet]
    [XAuthorize("admin")]
    [Route("[Action]")]
    public IActionResult GetLicense()
    {
        try
        {
            GetLicenseResult getLicenseResult = new GetLicenseResult();

            // When AgileLicenseManager throws InvalidLicenseException, the exception is swallowed
            // and the caller still gets 200, with Key and NumberOfUsers left at their defaults
            // instead of an error.
            try
            {
                var licManager = AgileLicenseManager.GetInstance(_db, _logger);
                getLicenseResult.Key = licManager.LicenseKey;

                getLicenseResult.NumberOfUsers = licManager.NumberOfUsers;
            }
            catch (InvalidLicenseException)
            { }

            return Ok(getLicenseResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return Problem();
        }
    }

    [HttpPost]
    [XAuthorize("admin")]
    [Route("[Action]")]
    public async Task<IActionResult> Activate(SecuredDataPacket packet)
    {
        try
        {
            // The encrypted packet carries only the plain license key string.
            string licenseKey = Generic.CryptoDeserialize<string>(packet);

            var licenseRequest = new LicenseRequest
            {
                Key = licenseKey,
                HardwareId = (await _db.GetCurrentInstanceIdAsync()).ToString()!
            };

            // Any result other than OkObjectResult, such as an error status from the license
            // service, is returned to the caller unchanged, and the database is left untouched.
            var activationResponse = await Generic.ActivateCoreAsync(licenseRequest, _config, _httpClientFactory);

            if (activationResponse is OkObjectResult okResult)
            {
                // ExecuteDelete runs immediately inside this transaction and removes every
                // existing License row, so only the new row remains after commit.
                using var transaction = _db.Database.BeginTransaction();
                _db.Licenses.ExecuteDelete();

                // The OK value is cast to StringData, and its Value is the license payload stored
                // in LicData and handed to the manager.
                var licData = ((StringData)okResult.Value!).Value;

                var license = new License
                {
                    CreationDate = DateTimeOffset.UtcNow,
                    LicData = licData,
                    LicKey = licenseKey
                };

                _db.Licenses.Add(license);

                await _db.SaveChangesAsync();

                // The manager is rebuilt from the new data before commit; if this throws, the
                // using disposes the uncommitted transaction and the old License rows are kept.
                var licManager = AgileLicenseManager.GetInstance(licData, licenseKey, _db, _logger);

                await transaction.CommitAsync();

                return Ok(new ActivateResult { NumberOfUsers = licManager.NumberOfUsers });
            }
            else
                return activationResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return Problem();
        }
    }

    [HttpPost]
    [XAuthorize("admin")]
    [Route("[Action]")]
    public async Task<IActionResult> Deactivate()
    {
        try
        {
            // The key is read from the stored license before its rows are deleted below.
            LicenseRequest licenseRequest = new LicenseRequest
            {
                Key = await _db.GetLicenseKeyAsync(),
                HardwareId = (await _db.GetCurrentInstanceIdAsync()).ToString()!
            };

            using var transaction = _db.Database.BeginTransaction();

            // The delete happens before the remote call but is committed only if deactivation
            // returns OkResult; on any other response the method returns early and disposing the
            // transaction rolls the delete back.
            _db.Licenses.ExecuteDelete();

            await _db.SaveChangesAsync();    

            var deactivationResponse = await Generic.DeactivateCoreAsync(licenseRequest, _config, _httpClientFactory);

            if (deactivationResponse is OkResult)
            {
                await transaction.CommitAsync();
                // Reset runs only after a successful commit.
                AgileLicenseManager.Reset();
                return Ok();
            }
            else
                return deactivationResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return Problem();
        }
    }

    public void Dispose()
    {
        _db.Dispose();
    }
}
