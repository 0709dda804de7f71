/*
 * Holds shared helpers for the service: configuration keys and constants, the writable
 * appsettings.json, calls to the license server, token creation and decryption, and the XAuthorize
 * request filter. GenerateAuthenticationToken serializes an AuthenticationToken and encrypts it
 * with NativeCalls.EncryptServerSym. XAuthorize later takes that string from the Authorization
 * header, decodes it with CryptoDeserialize(string), checks expiry and roles, and puts id and
 * userId claims on HttpContext.User, where GetId reads them back. AppSettingsService edits the
 * file that GetAppSettingsPath locates and writes it back on Save. ReaderWriterLockSlimEx is a
 * non-blocking counting lock, shared process-wide through UPDATE_READ_WRITE_LOCK.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;

namespace CytaTo
{
    public static class Generic
    {
        public const string SERVICE_NAME = "CytaTo";
        public const string DAILY_JOB_ID = "CheckForClientUpdates";

        /// <summary>
        /// Section names in appsettings.json; SECTION_LICENSE_SERVER is read by
        /// CallLicenseServerAsync.
        /// </summary>
        public const string SECTION_LICENSE_SERVER = "LicenseServer";
        public const string SECTION_UPDATES_DIRECTORY = "UpdatesDirectory";
        public const string SECTION_SERVER_UPDATES_DIRECTORY = "ServerUpdatesDirectory";
        public const string SECTION_IMAGE_DIRECTORY = "ImageDirectory";
        public const string SECTION_CONNECTION_STRINGS = "ConnectionStrings";

        public const string SUB_SECTION_DEFAULT_CONNECTION = "DefaultConnection";

        public const string VERSION_ONE = "1.0.0.0";
        public const string API_VERSION = "1";
        public const string UPDATE_XML_FILE_NAME = "Update.xml";
        public const string UPDATE_MSI_FILE_NAME = "ClientSetup.msi";
        public const string DEFAULT_DATABASE_NAME = "AgileDB";
        public const string DEFAULT_OWNER_LOGIN = "AGILE_OWNER_LOGIN";
        public const string DEFAULT_OWNER_USER = "AGILE_OWNER_USER";

        public const int REFRESH_TOKEN_LIFE_MINUTES = 43200;    // 30x24x60, 1 month
        /// <summary>
        /// Used for the expiry of each token built in GenerateAuthenticationToken and checked again
        /// in XAuthorize.
        /// </summary>
        public const int ACCESS_TOKEN_LIFE_MINUTES = 120;       // 60x2, 2 hours

        /// <summary>
        /// One instance per process; each successful TryEnter call must be paired with its matching
        /// Exit call, or later callers keep being refused.
        /// </summary>
        public static readonly ReaderWriterLockSlimEx UPDATE_READ_WRITE_LOCK = new ();

        /// <summary>
        /// Resolves appsettings.json under CommonApplicationData, company and product. On first use
        /// it creates the folder and copies the shipped file from the application base directory,
        /// so later edits are kept outside the install folder. If either assembly attribute is
        /// missing, Path.Combine receives null and throws ArgumentNullException.
        /// </summary>
        public static string GetAppSettingsPath()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string? company = assembly.GetCustomAttribute<System.Reflection.AssemblyCompanyAttribute>()?.Company;
            string? product = assembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product;

            string folderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), company!, product!);
            string filePath = System.IO.Path.Combine(folderPath, "appsettings.json");

            System.IO.Directory.CreateDirectory(folderPath);

            if (!System.IO.File.Exists(filePath))
            {
                string sourcePath = System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                // Copying happens only when the file is absent, so an edited copy is never
                // overwritten; File.Copy throws if the shipped source file does not exist.
                System.IO.File.Copy(sourcePath, filePath);
            }

            return filePath;
        }

        //#####################################################################################

        public static bool IsOK(this IActionResult result)
        {
            // Only OkResult and OkObjectResult count, so for example a CreatedResult (201) returns
            // false.
            return result is OkObjectResult || result is OkResult;
        }

        /// <summary>
        /// Posts to {LicenseServer}/licenses/{method} and maps the reply: success with a body gives
        /// OkObjectResult of StringData, success without a body gives OkResult, failure with a body
        /// gives an ObjectResult with the same status, and failure without one gives a
        /// StatusCodeResult. For example, a 404 with body "\"Not found\"" becomes ObjectResult("Not
        /// found") with status 404.
        /// </summary>
        public static async Task<IActionResult> CallLicenseServerAsync(string method, 
                                                                       StringContent httpContent,
                                                                       Microsoft.Extensions.Configuration.IConfiguration _config,
                                                                       IHttpClientFactory _httpClientFactory)
        {
            var url = _config.GetValue<string>(SECTION_LICENSE_SERVER);
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await httpClient.PostAsync(url + "/licenses/"+method, httpContent);

            if (response.IsSuccessStatusCode)
            {
                // A missing Content-Length, as with a chunked reply, counts as 0, so such a body
                // is treated as empty and not read.
                if (response.Content != null && (response.Content.Headers.ContentLength ?? 0) > 0)
                {
                    var data = await response.Content.ReadFromJsonAsync<Shared.StringData>();

                    return new OkObjectResult(data);
                }

                return new OkResult();
            }
            else
            {
                if (response.Content != null && (response.Content.Headers.ContentLength ?? 0) > 0)
                {
                    var message = await response.Content.ReadAsStringAsync();

                    // Every double quote is stripped, so a JSON-encoded error string comes back as
                    // plain text.
                    return new ObjectResult(message.Replace("\"",""))
                    {
                        StatusCode = (int)response.StatusCode
                    };
                }

                return new StatusCodeResult((int)response.StatusCode);
            }

        }

        //#####################################################################################

        public static async Task<IActionResult> ActivateCoreAsync(Shared.LicenseRequest licenseRequest,
                                                                  Microsoft.Extensions.Configuration.IConfiguration _config,
                                                                  IHttpClientFactory _httpClientFactory)
        {
            // The request is serialized to UTF-8 JSON and posted to the Activate path;
            // DeactivateCoreAsync differs only in the path name.
            IActionResult result = await Generic.CallLicenseServerAsync("Activate",
                                                new StringContent(Shared.Support.Serialize(licenseRequest), Encoding.UTF8, "application/json"),
                                                _config,
                                                _httpClientFactory);

            return result;
        }

        //#####################################################################################

        public static async Task<IActionResult> DeactivateCoreAsync(Shared.LicenseRequest licenseRequest,
                                                                    Microsoft.Extensions.Configuration.IConfiguration _config,
                                                                    IHttpClientFactory _httpClientFactory)
        {
            IActionResult result = await Generic.CallLicenseServerAsync("Deactivate",
                                                new StringContent(Shared.Support.Serialize(licenseRequest), Encoding.UTF8, "application/json"),
                                                _config,
                                                _httpClientFactory);

            return result;
        }

        //#####################################################################################

        public static string GenerateRefreshToken()
        {
            // 46 random bytes encode to 64 Base64 characters: 15 full groups of three bytes plus
            // one byte, which gives two characters and "==" padding.
            byte[] randomBytes = new byte[46];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
                return Convert.ToBase64String(randomBytes);
            }
        }

        //#####################################################################################

        public static long GetId(this System.Security.Claims.ClaimsPrincipal principal)
        {
            if (principal == null)
            {
                throw new ArgumentNullException(nameof(principal));
            }

            // The claim "id" is the one XAuthorize sets from AuthenticationToken.Id. A principal
            // without it throws NullReferenceException, and a non-numeric value throws
            // FormatException.
            return long.Parse(principal.FindFirst("id")!.Value);
        }

        public static Microsoft.AspNetCore.Mvc.StatusCodeResult InvalidLicense(this Microsoft.AspNetCore.Mvc.ControllerBase controller)
        {
            // Returns a bare status result with no body; the controller argument only lets
            // controllers call it as an extension.
            return new (402); //Payment Required
        }

        //#####################################################################################

        public static string GenerateAuthenticationToken(DataAccess.AppUser user)
        {
            // The token holds the user keys, the admin flag, an expiry 120 minutes from now in UTC
            // (issued 10:00 means it expires 12:00) and the current refresh token.
            Shared.AuthenticationToken at = new (user.Id, 
                                                user.UserId, 
                                                user.IsSysAdmin,
                                                DateTimeOffset.UtcNow.AddMinutes(ACCESS_TOKEN_LIFE_MINUTES),
                                                user.RefreshToken);

            // The string produced here is what XAuthorize decodes with CryptoDeserialize(string)
            // through DecryptServerSym, so the two must stay paired.
            return Shared.Support.GetString(NativeCalls.EncryptServerSym(Shared.Support.GetPointer(Shared.Support.Serialize(at))));
        }

        /// <summary>
        /// Both Data and Reserved are passed to DoubleDecrypt. When T is string the decrypted text
        /// is returned as is, and any other T is deserialized; the cast through object is needed
        /// because T cannot be converted to string directly.
        /// </summary>
        public static T CryptoDeserialize<T>(this SecurityModels.SecuredDataPacket packet)
        {
            var serializedObject = Shared.Support.GetString(NativeCalls.DoubleDecrypt(Shared.Support.GetPointer(packet.Data),Shared.Support.GetPointer(packet.Reserved)));

            if (typeof(T) == typeof(string))
            {
                return (T) (object) serializedObject;
            }
            else
            {
                return Shared.Support.Deserialize<T>(serializedObject);
            }
        }

        public static T CryptoDeserialize<T>(this string data)
        {
            // Uses DecryptServerSym, the counterpart of EncryptServerSym in
            // GenerateAuthenticationToken.
            var serializedObject = Shared.Support.GetString(NativeCalls.DecryptServerSym(Shared.Support.GetPointer(data)));

            if (typeof(T) == typeof(string))
            {
                return (T)(object)serializedObject;
            }
            else
            {
                return Shared.Support.Deserialize<T>(serializedObject);
            }
        }
    }

    public class CheckSecurityResult
    {
        public System.Net.HttpStatusCode? Result { get; set; }

        public Shared.AuthenticationToken? AuthenticationToken { get; set; }
        public string? Key { get; set; }
    }

    public class LicenseInfo : ILicenseInfo
    {
        public string Name { get; private set; }
        public string Email { get; private set; }
        public int NumberOfUsers { get; private set; }
    }

    /// <summary>
    /// Reads the settings file once in the constructor. UpdateAppSetting changes only the in-memory
    /// dictionary, and nothing reaches disk until Save rewrites the whole file.
    /// </summary>
    public class AppSettingsService : IDisposable
    {
        private readonly string _filePath;
        /// <summary>
        /// Kept only so Dispose can release it; jsonObject is deserialized from its raw text and
        /// does not depend on it.
        /// </summary>
        private readonly System.Text.Json.JsonDocument jsonDoc;
        private Dictionary<string, object> jsonObject;

        public AppSettingsService()
        {
            _filePath = Generic.GetAppSettingsPath();

            string json = File.ReadAllText(_filePath);
            // Default JsonDocument options reject comments and trailing commas, so a settings file
            // that contains them makes the constructor throw.
            jsonDoc = System.Text.Json.JsonDocument.Parse(json);
            jsonObject = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonDoc.RootElement.GetRawText())!;
        }

        public void UpdateAppSetting<T>(string section, T value)
        {
            // Without a key, the whole section value is replaced.
            UpdateAppSetting<T>(section, null, value);
        }

        public void UpdateAppSetting<T>(string section, string? key, T value)
        {
            if (jsonObject == null)
            {
                jsonObject = new Dictionary<string, object>();
            }

            if (String.IsNullOrEmpty(key))
            {
                // A null or empty key sets the top-level value directly, discarding whatever the
                // section held.
                jsonObject[section] = value!;
                return;
            }

            Dictionary<string, object>? sectionObject = null;

            if (jsonObject.ContainsKey(section))
            {
                try
                {
                    // Loaded values are JsonElement objects, so the section is round-tripped
                    // through JSON to get an editable dictionary. If it is not a JSON object, for
                    // example "ImageDirectory": "C:\\img", deserialization throws and the section
                    // is restarted empty, dropping the old value.
                    sectionObject = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(System.Text.Json.JsonSerializer.Serialize(jsonObject[section]));
                }
                catch
                {
                    sectionObject = new Dictionary<string, object>();
                }
            }

            // Deserialize returns null when the section holds JSON null, and a section that is
            // absent also leaves this null.
            if (sectionObject == null)
            {
                sectionObject = new Dictionary<string, object>();
            }

            sectionObject[key] = value!;

            // Other keys in the section survive: updating DefaultConnection under
            // ConnectionStrings keeps any sibling connection strings.
            jsonObject[section] = sectionObject;
        }

        public void Save()
        {
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };

            string save = System.Text.Json.JsonSerializer.Serialize(jsonObject, options);

            // The file is overwritten as a whole with the indented serialization of every section.
            File.WriteAllText(_filePath, save);
        }

        public void Dispose()
        {
            jsonDoc.Dispose();
        }
    }

    // Classes to deserialize Serilog config
    public class LoggingConfig
    {
        /// <summary>
        /// Initialized to an empty list, so a configuration without WriteTo yields an empty list
        /// instead of null.
        /// </summary>
        public List<WriteToEntry> WriteTo { get; set; } = new List<WriteToEntry>();
    }

    public class WriteToEntry
    {
        public string Name { get; set; }
        public Args Args { get; set; }
    }

    public class Args
    {
        public string Path { get; set; }
        public string Formatter { get; set; }
        public string RollingInterval { get; set; }
        public string OutputTemplate { get; set; }
    }

    //#####################################################################################

    public static class ContainerDetector
    {
        /// <summary>
        /// Environment variables are checked first, then the cgroup file of process 1. The variable
        /// values must equal "true" exactly, and for KUBERNETES_SERVICE_HOST presence alone is
        /// enough.
        /// </summary>
        public static bool IsRunningInContainer()
        {
            // Method 1: Check known env vars
            if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true" ||
                Environment.GetEnvironmentVariable("container") == "true" ||
                Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST") != null)
            {
                return true;
            }

            // Method 2: Inspect /proc/1/cgroup on Unix systems
            try
            {
                // Where this file does not exist, as on Windows, the check falls through to false;
                // read errors are swallowed and also give false.
                if (File.Exists("/proc/1/cgroup"))
                {
                    string cgroup = File.ReadAllText("/proc/1/cgroup");
                    // Plain substring match on the text of the cgroup file of process 1.
                    if (cgroup.Contains("docker") || cgroup.Contains("kubepods") || cgroup.Contains("containerd"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Ignore read errors
            }

            return false;
        }
    }

    /// <summary>
    /// Counts readers and writers under a monitor. Both Try methods return at once instead of
    /// waiting, so callers must handle a false result. Many readers may hold the lock together,
    /// while a writer needs zero readers and zero writers, which keeps writeCount at 0 or 1. Counts
    /// are not tied to threads, so an Exit from a different thread than its Enter is accepted.
    /// </summary>
    public class ReaderWriterLockSlimEx
    {
        private long writeCount;  // Count of active writers
        private long readCount;   // Count of active readers

        private object lockObject = new object();

        public ReaderWriterLockSlimEx()
        {
            
        }

        public bool TryEnterWriteLock()
        {
            lock (lockObject)
            {
                // With two readers active, readCount is 2 and the writer is refused immediately.
                if (readCount > 0 || writeCount > 0)
                {
                    // If readers or writers are active, deny the write lock
                    return false;
                }

                // Acquire write lock
                writeCount++;

                return true;
            }
        }

        public bool TryEnterReadLock()
        {
            lock (lockObject)
            {
                // Only an active writer blocks a reader; existing readers do not.
                if (writeCount > 0)
                {
                    // Writers are active, deny the read lock
                    return false;
                }

                // Acquire read lock
                readCount++;

                return true;
            }
        }

        public void ExitWriteLock()
        {
            lock (lockObject)
            {
                // An Exit without a matching Enter throws and leaves the counter at zero instead
                // of going negative.
                if (writeCount == 0)
                {
                    throw new SynchronizationLockException();
                }

                // Release write lock
                writeCount--;
            }
        }

        public void ExitReadLock()
        {
            lock (lockObject)
            {
                if (readCount == 0)
                {
                    throw new SynchronizationLockException();
                }

                // Release read lock
                readCount--;
            }
        }
    }

    //######################################################################################

    class Http403Result : ActionResult
    {
        /// <summary>
        /// Sets only the 403 status and writes no response body.
        /// </summary>
        public override void ExecuteResult(ActionContext context)
        {
            context.HttpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
        }
    }

    /// <summary>
    /// Runs before the action and short-circuits it by setting context.Result. When no Role is
    /// given, any token that decrypts and has not expired passes.
    /// </summary>
    public sealed class XAuthorizeAttribute : Attribute, IAuthorizationFilter
    {
        private string[]? _roles;

        public XAuthorizeAttribute(string? Role=null)
        {
            // The list is split on commas without trimming, so "admin, user" yields " user" with a
            // leading space, which matches no role.
            _roles = Role?.Split(",");
        }

        public void OnAuthorization(AuthorizationFilterContext? context)
        {

            // A null context leaves the request untouched.
            if (context is not null)
            {
                string? token = context.HttpContext.Request.Headers[Microsoft.Net.Http.Headers.HeaderNames.Authorization];

                if (!String.IsNullOrEmpty(token))
                {
                    // The header must be exactly "<scheme> <token>", and the scheme itself is not
                    // checked: "Bearer abc" yields "abc", while "abc" alone or "Bearer  abc" with
                    // two spaces splits into a different count and gets 401.
                    var split= token!.Split(" ");

                    if (split.Length != 2 )
                    {
                        context.Result = new UnauthorizedResult();
                        return;
                    }

                    token = split[1];
                }
                else
                {
                    context.Result = new UnauthorizedResult();
                    return;
                }

                try
                {
                    // A decryption or deserialization failure falls into the catch below and gives
                    // 401.
                    Shared.AuthenticationToken authenticationToken = Generic.CryptoDeserialize<Shared.AuthenticationToken>(token);

                    // Compared in UTC; a token whose expiry equals the current instant still
                    // passes.
                    if (authenticationToken.ExpiryDate < DateTimeOffset.UtcNow)
                    {
                        context.Result = new UnauthorizedResult();
                        return;
                    }

                    // The only role a token can carry is "admin", taken from IsSysAdmin.
                    string[] userRoles = (authenticationToken.IsSysAdmin ? new string[] { "admin" } : Array.Empty<string>());


                    if (_roles != null)
                    {

                        bool found = false;
                        foreach (var role in _roles)
                        {
                            // A single match among the required roles is enough, compared
                            // case-insensitively.
                            if (userRoles.Contains(role, StringComparer.OrdinalIgnoreCase))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            // A valid token that lacks the role gets 403 instead of 401, so
                            // clients can tell the two apart.
                            context.Result = new Http403Result();
                            return;
                        }
                        
                    }

                    // GetId later reads the "id" claim, and the roles make IsInRole("admin") work.
                    // The ClaimsIdentity has no authentication type, so Identity.IsAuthenticated
                    // reports false.
                    context.HttpContext.User = new System.Security.Principal.GenericPrincipal(new System.Security.Claims.ClaimsIdentity(new[]
                                                                                {
                                                                                    new System.Security.Claims.Claim("id", authenticationToken.Id.ToString()),
                                                                                    new System.Security.Claims.Claim("userId", authenticationToken.UserId)
                                                                                }), userRoles);

                }
                catch
                {
                    context.Result = new UnauthorizedResult();
                    return;
                }

            }
        }
    }
}
