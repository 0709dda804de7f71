/*
 * Performs first-time installation through a rate-limited endpoint that takes encrypted setup
 * data. The endpoint creates the database from a script fetched from the license server, writes
 * settings and directories, activates the license and stores it. InitSystem drives a fixed order:
 * choose or build the connection string, refuse a differing existing configuration, create the
 * database only when no instance id is found, save settings and create folders outside containers,
 * read the instance id, activate remotely, save the license, and on Windows restart the service.
 * Database work uses raw SqlClient and SMO connections built from connection strings, not an
 * injected context.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Newtonsoft.Json;
using SecurityModels;
using Serilog;
using Serilog.Events;
using Shared;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;

namespace CytaTo.Controllers
{
    [ApiController]
    [Route("api/v1/[controller]")]
    [EnableRateLimiting("TenRequestsPerMinute")]
    public class SetupController : ControllerBase, IDisposable
    {
        private readonly ILogger<SetupController> _logger;
        private readonly IConfiguration _config;
        private readonly IHttpClientFactory _httpClientFactory;
        private IServiceProvider _serviceProvider;

        public SetupController(ILogger<SetupController> logger, IConfiguration configuration, IHttpClientFactory httpClientFactory, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _config = configuration;
            _httpClientFactory = httpClientFactory;
            _serviceProvider = serviceProvider;
        }

        [HttpGet]
        [Route("[Action]")]
        public IActionResult IsRunningInContainer()
        {
            try
            {
                // A failure is logged and its message is returned as the Problem detail.
                return Ok(ContainerDetector.IsRunningInContainer());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem(ex.Message);
            }
        }

        [HttpPost]
        [Route("[Action]")]
        public async Task<IActionResult> InitSystem(SecuredDataPacket packet)
        {
            try
            {
                var data = Generic.CryptoDeserialize<SetupData>(packet);

                bool isContainerized = ContainerDetector.IsRunningInContainer();

                // In a container, the configured DefaultConnection is used as is. Otherwise the
                // connection string is built from the server, database name and login in the setup
                // data.
                var connectionStringAgileDb = isContainerized ? _config.GetConnectionString(Generic.SUB_SECTION_DEFAULT_CONNECTION)! : GenerateConnectionString(data);

                var actualConnectionString = _config.GetConnectionString(Generic.SUB_SECTION_DEFAULT_CONNECTION);

                // This guards against re-running setup. A configured string that differs is
                // rejected. An identical one lets the run continue, and InitDbAsync then skips
                // creation if an instance id already exists.
                if (!string.IsNullOrEmpty(actualConnectionString) && actualConnectionString != connectionStringAgileDb)
                {
                    return BadRequest("System already has been initialized");
                }

                var initResponse = await InitDbAsync(data, connectionStringAgileDb);

                // The pause happens before initResponse is checked, so a failed initialisation
                // also waits two seconds.
                Thread.Sleep(2000);//pause for 2 seconds to let the ef watcher finalize process

                if (!initResponse.IsOK())
                    return initResponse;

                if (!isContainerized)
                {
                    SaveSettings(connectionStringAgileDb, data);

                    MakeDirectories(data);
                }

                // With silent false, a connection or query failure throws into the catch below. If
                // the function returns NULL instead, instanceId!.Value throws
                // InvalidOperationException, which also ends in the catch.
                Guid? instanceId = GetInstanceId(connectionStringAgileDb, false);

                var activationResponse = await Generic.ActivateCoreAsync(new LicenseRequest
                {
                    Key = data.LicenseKey,
                    HardwareId = instanceId!.Value.ToString()
                }, _config, _httpClientFactory);

                // The license is saved only on OkObjectResult. Any other activation result is
                // returned unchanged, after the Windows restart below, which runs whatever
                // activation returned.
                if (activationResponse is OkObjectResult okResult)
                {
                    StringData licData = (StringData)okResult.Value!;

                    ////Save license data
                    SaveLicense(data.LicenseKey, licData, connectionStringAgileDb);
                }

                if (OperatingSystem.IsWindows())
                {
                    // Process.Start does not wait, so the method goes on to return the activation
                    // response.
                    Restart();
                }

                return activationResponse;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem(ex.Message);
            }
        }

        [NonAction]
        private void SaveLicense(string licKey, StringData payLoad, string connectionString)
        {
            using SqlConnection cnn = new SqlConnection(connectionString);

            cnn.Open();

            // Delete and insert run as one batch, so the table ends with a single row. A null key
            // or payload is stored as an empty string.
            var insertCommand = "DELETE FROM License; INSERT INTO License (LicKey,LicData,CreationDate) VALUES (@licKey,@licData,GETDATE());";

            using SqlCommand cmd = new SqlCommand(insertCommand, cnn);
            cmd.Parameters.AddWithValue("@licKey", licKey ?? string.Empty);
            cmd.Parameters.AddWithValue("@licData", payLoad.Value ?? string.Empty);
            cmd.ExecuteNonQuery();
        }

        [NonAction]
        private void Restart()
        {
            // With &&, the wait and the restart run only if the previous step succeeded. The final
            // start launches sc.exe separately from the command shell.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C sc.exe stop CytaTo && timeout /T 3 /NOBREAK && start sc.exe start CytaTo",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            });
        }

        [NonAction]
        private async Task<IActionResult> InitDbAsync(SetupData data, string connectionStringAgileDb)
        {
            // The default silent mode turns any connection or query error into null. Null counts
            // as not yet initialised, so the script is fetched and run.
            Guid? instanceId = GetInstanceId(connectionStringAgileDb);

            if (!instanceId.HasValue)
            {
                var script = await GetDbScriptAsync(data);

                if (script is OkObjectResult okResult)
                {
                    var scriptValue = okResult.Value as string;
                    ServerConnection? connection = null;
                    Server? server = null;

                    try
                    {
                        // Connects with a SQL login through SMO. ServerConnection.ExecuteNonQuery
                        // accepts scripts split into batches by GO separators.
                        connection = new ServerConnection(data.DbServerName, data.DbUserName, data.DbPassword);
                        server = new Server(connection);
                        server.ConnectionContext.ExecuteNonQuery(scriptValue);
                    }
                    finally
                    {
                        // Both connections are closed even when the script throws; the exception
                        // then reaches InitSystem's catch.
                        server?.ConnectionContext.Disconnect();
                        connection?.Disconnect();
                    }
                }
                else
                    return script;
            }

            return Ok();
        }

        [NonAction]
        private void SaveSettings(string connectionStringAgileDb, SetupData data)
        {
            AppSettingsService appSettingsHelper = new AppSettingsService();
            // The connection string is written under the same key that InitSystem's re-run guard
            // reads on a later call.
            appSettingsHelper.UpdateAppSetting(Generic.SECTION_CONNECTION_STRINGS, Generic.SUB_SECTION_DEFAULT_CONNECTION, connectionStringAgileDb);   
            appSettingsHelper.UpdateAppSetting(Generic.SECTION_UPDATES_DIRECTORY, data.ClientUpdatesDirectory);  
            appSettingsHelper.UpdateAppSetting(Generic.SECTION_SERVER_UPDATES_DIRECTORY, data.ServerUpdatesDirectory);
            appSettingsHelper.UpdateAppSetting(Generic.SECTION_IMAGE_DIRECTORY, data.ImagePath);

            // Replaces Serilog's WriteTo with a single File sink that writes att.log under LogPath
            // and rolls daily. The path is joined with a backslash.
            WriteToEntry serilog = new WriteToEntry
            {
                Name = "File",
                Args = new Args
                {
                    Formatter = "Serilog.Formatting.Json.JsonFormatter, Serilog",
                    OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] [{SourceContext}] [{ActionName}] {Message}{NewLine}{Exception}",
                    Path = $"{data.LogPath}\\att.log",
                    RollingInterval = "Day"
                }
            };

            appSettingsHelper.UpdateAppSetting("Serilog", "WriteTo", new[] { serilog });

            // Nothing is written to the settings file until Save is called.
            appSettingsHelper.Save();
        }

        [NonAction]
        private void MakeDirectories(SetupData data)
        {
            // CreateDirectory also creates missing parent folders and does nothing for a folder
            // that already exists.
            Directory.CreateDirectory(data.LogPath);
            Directory.CreateDirectory(data.ServerUpdatesDirectory);
            Directory.CreateDirectory(data.ImagePath);
            Directory.CreateDirectory(data.ClientUpdatesDirectory);
        }

        [NonAction]
        private async Task<IActionResult> GetDbScriptAsync(SetupData data)
        {
            var licenseServerUrl = _config.GetValue<string>(Generic.SECTION_LICENSE_SERVER)!;

            HttpClient httpClient = _httpClientFactory.CreateClient();

            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The license key goes into the query string. The license server's base URL comes from
            // configuration.
            using (HttpResponseMessage response = await httpClient.GetAsync($"{licenseServerUrl}/licenses/GetScript?licenseKey={data.LicenseKey}"))
            {
                if (response.IsSuccessStatusCode)
                {
                    StringData payLoad = (await response.Content.ReadFromJsonAsync<StringData>())!;

                    // The payload is decrypted by a native call. Replace then swaps every
                    // occurrence of the default database name for the chosen one.
                    string script = NativeCalls.DecryptServerSym(payLoad.Value.GetPointer()).GetString()!;

                    script = script.Replace(Generic.DEFAULT_DATABASE_NAME, data.DbName);

                    return Ok(script);
                }
                else
                {
                    return await GenerateObjectResultAsync(response);
                }
            }
        }

        [NonAction]
        private async Task<IActionResult> GenerateObjectResultAsync(HttpResponseMessage response)
        {
            // The error body is parsed as JSON when it can be, so structured errors are relayed as
            // objects. Non-JSON text is relayed as a plain string.
            string responseBody = await response.Content.ReadAsStringAsync();

            object? error;

            try
            {
                error = JsonConvert.DeserializeObject<object>(responseBody);
            }
            catch (JsonException)
            {
                error = responseBody;
            }

            // An empty body deserialises to null, so, for example, a 404 with no body becomes a
            // bare StatusCodeResult(404).
            if (error == null)
            {
                return new StatusCodeResult((int)response.StatusCode);
            }

            return new ObjectResult(error)
            {
                StatusCode = (int)response.StatusCode
            };
        }

        [NonAction]
        private Guid? GetInstanceId(string connectionString, bool silent = true)
        {
            try
            {
                using SqlConnection cnn = new SqlConnection(connectionString);

                cnn.Open();

                using SqlCommand cmd = new SqlCommand("SELECT dbo.GetInstanceId()", cnn);

                object? id = cmd.ExecuteScalar();

                if (id == null || id == DBNull.Value)
                    return null;

                return (Guid)id;

            }
            catch
            {
                if (!silent)
                    throw;
            }

            return null;
        }

        [NonAction]
        private string GenerateConnectionString(SetupData data)
        {
            // Uses SQL Server authentication. For server db1 and database Agile, the result starts
            // "Server=db1;Database=Agile;User Id=" and ends with TrustServerCertificate=true, so
            // the server certificate is accepted without chain validation.
            String credentials = $"User Id={data.DbUserName}; Password={data.DbPassword}";

            return $"Server={data.DbServerName};Database={data.DbName};" + credentials + ";TrustServerCertificate=true;";
        }

        /// <summary>
        /// Holds no disposable resources of its own.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
