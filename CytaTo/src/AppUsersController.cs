/*
 * ASP.NET Core API controller that manages application users and their sessions: it lists and
 * searches users, creates, edits and deletes them, and handles login, password change,
 * refresh-token exchange, logout and token revocation. Most actions first call
 * PartialSafeGetLicenseManager, so an invalid license becomes an InvalidLicense result unless the
 * acting user has id 1. Login and RequestAccessToken make that call only after identifying the
 * user, and pass that user's id. Login, UpdatePassword and RequestAccessToken share one flow:
 * verify the user, rotate the refresh token with UpdateRefreshToken, save, then return
 * GenerateAuthenticationPacket. Create and re-enable compare the count of enabled users against
 * the license's NumberOfUsers.
 */
using DataAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using SecurityModels;
using Shared;

namespace CytaTo
{
    [Route("api/v1/[controller]")]
    [ApiController]
    public class AppUsersController : ControllerBase, IDisposable
    {
        /// <summary>
        /// Injected context shared by every action; Dispose releases it.
        /// </summary>
        private AgileDbContext _db;
        private ILogger<AppUsersController> _logger;

        public AppUsersController(AgileDbContext db, ILogger<AppUsersController> logger)
        {
            _db = db;
            _logger = logger;
        }

        /// <summary>
        /// Returns the license manager, or null when the license is invalid and the acting user id
        /// is 1. Any other user gets the InvalidLicenseException rethrown, and each caller's catch
        /// turns it into InvalidLicense. An explicit userId takes precedence over the caller's
        /// claims, which lets actions without [XAuthorize] use it. Only Post and Update read the
        /// return value; the other actions call it only for the exception.
        /// </summary>
        [NonAction]
        private AgileLicenseManager? PartialSafeGetLicenseManager(AgileDbContext db, ILogger<AppUsersController> logger, long? userId = null)
        {
            try
            {
                return AgileLicenseManager.GetInstance(db, logger);
            }
            catch (InvalidLicenseException)
            {
                if (userId.HasValue)
                {
                    if (userId == 1L)
                        return null;

                    throw;
                }

                // Reached only when no userId was passed, so the id comes from the authenticated
                // principal's claims.
                if (User.GetId() == 1L)
                    return null;

                throw;
            }
        }

        [NonAction]
        public void Dispose()
        {
            // Disposes the injected context at the end of the request.
            _db.Dispose();
        }

        [XAuthorize]
        [HttpGet]
        public async Task<IActionResult> Get(int? idDepartment = null, byte showDisabled = 0)
        {
            List<User> db = new List<User>();

            try
            {
                // Result discarded; the call exists so an invalid license jumps to the catch
                // below.
                PartialSafeGetLicenseManager(_db, _logger);

                long id = User.GetId();

                // Admins see all users. showDisabled equal to 1 includes disabled users; any other
                // byte value, such as 2, behaves like 0. A null idDepartment means every
                // department.
                if (User.IsInRole("admin")) // include peer users
                {
                    db = await _db.AppUsers.Where(x => (showDisabled == 1 || x.IsEnabled) && (idDepartment == null || x.IdDepartment == idDepartment))
                                     .OrderBy(x => x.FullName)
                                     .Select(user => new User()
                                     {
                                         Id = user.Id,
                                         UserId = user.UserId,
                                         Name = user.FullName,
                                     }).ToListAsync();
                }
                else // only show the managed
                {
                    // Non-admins get only themselves plus users whose manager id is theirs, and
                    // only enabled ones. idDepartment and showDisabled are ignored on this path.
                    db = await _db.AppUsers.Where(x => (x.Id == id || x.IdAppUserManager == id) && x.IsEnabled)
                                    .OrderBy(x => x.FullName)
                                    .Select(user => new User()
                                    {
                                        Id = user.Id,
                                        UserId = user.UserId,
                                        Name = user.FullName,
                                    }).ToListAsync();
                }
             }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }

            return Ok(db);
        }

        [XAuthorize("admin")]
        [HttpGet("GetUserExtendedListByDepartment")]
        public async Task<IActionResult> GetUserExtendedListByDepartment(int idDepartment, byte showDisabled = 0)
        {
            List<UserExtended> db = new List<UserExtended>();

            try
            {
                PartialSafeGetLicenseManager(_db, _logger);

                // Include loads the manager row so its FullName can be projected. ManagerName
                // becomes an empty string when the user has no manager.
                db = await _db.AppUsers.Include(x => x.IdAppUserManagerNavigation)
                                 .Where(x => (showDisabled == 1 || x.IsEnabled) && x.IdDepartment == idDepartment)
                                 .OrderBy(x => x.FullName)
                                 .Select(user => new UserExtended()
                                 {
                                     Id = user.Id,
                                     UserId = user.UserId,
                                     Name = user.FullName,
                                     IdDepartment = user.IdDepartment,
                                     IdManager = user.IdAppUserManager,
                                     IsEnabled = user.IsEnabled,
                                     IsSysAdmin = user.IsSysAdmin,
                                     ManagerName = user.IdAppUserManager != null ? user.IdAppUserManagerNavigation.FullName : "",
                                     StartDate = user.StartDate,
                                     TerminationDate = user.TerminationDate
                                 }).ToListAsync();
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }

            return Ok(db);
        }

        [XAuthorize("admin")]
        [HttpGet("GetByName")]
        public async Task<IActionResult> GetByName(string name, byte showDisabled = 0)
        {
            List<User> db = new List<User>();

            try
            {
                PartialSafeGetLicenseManager(_db, _logger);

                // Substring match on FullName, filtered and ordered the same way as Get's admin
                // path.
                db = await _db.AppUsers.Where(x => (showDisabled == 1 || x.IsEnabled) && x.FullName.Contains(name))
                                 .OrderBy(x => x.FullName)
                                 .Select(user => new User()
                                 {
                                     Id = user.Id,
                                     UserId = user.UserId,
                                     Name = user.FullName,
                                 }).ToListAsync();
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }

            return Ok(db);
        }


        /// <summary>
        /// No [XAuthorize]: this is the entry point that issues credentials.
        /// </summary>
        [HttpPost("Login")]
        public async Task<IActionResult> Login(SecuredDataPacket packet)
        {
            try
            {
                AuthorizationToken token = packet.CryptoDeserialize<AuthorizationToken>();
                // The password is hashed here and compared to the stored hash inside the query.
                // UserId is matched case-insensitively by lowering both sides. If
                // SingleOrDefaultAsync finds more than one match it throws, which the general
                // catch turns into Problem.
                string passwordHash = Support.GetHash(token.Password);

                AppUser? user = await _db.AppUsers.SingleOrDefaultAsync(x => x.UserId.ToLower() == token.UserId.ToLower() && x.PasswordHash == passwordHash && x.IsEnabled);
                if (user != null)
                {
                    // The license check runs only after a user matches, using that user's id
                    // because there is no authenticated principal yet.
                    PartialSafeGetLicenseManager(_db, _logger, user.Id);
                    // Issues a new refresh token and expiry on every login, replacing whatever was
                    // stored before, so an earlier refresh token no longer matches.
                    UpdateRefreshToken(user);
                    _db.AppUsers.Update(user);
                    await _db.SaveChangesAsync();
                    return Ok(GenerateAuthenticationPacket(user));
                }
                else
                    return Unauthorized();
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem();
            }
        }

        [XAuthorize("admin")]
        [HttpPost]
        public async Task<IActionResult> Post(SecuredDataPacket packet)
        {
            try
            {
                // Post keeps the manager because it needs NumberOfUsers for the seat check.
                AgileLicenseManager? _licenseManager = PartialSafeGetLicenseManager(_db, _logger);
                UserExtended token = packet.CryptoDeserialize<UserExtended>();
                string hash = Support.GetHash(token.Password!);

                int enabledUsers = await _db.GetCountOfEnabledUsersAsync();
                // A null manager, possible only for user id 1 with an invalid license, blocks
                // creation. The count covers users already enabled, regardless of the new user's
                // IsEnabled. Example: with NumberOfUsers 10, 10 enabled users means rejection and
                // 9 means the insert goes ahead.
                if (_licenseManager == null || enabledUsers >= _licenseManager.NumberOfUsers)
                    return this.InvalidLicense();

                AppUser user = new AppUser()
                {
                    StartDate = token.StartDate,
                    TerminationDate = token.TerminationDate,
                    UserId = token.UserId,
                    FullName = token.Name!,
                    IdAppUserManager = token.IdManager,
                    IdDepartment = token.IdDepartment,
                    IsEnabled = token.IsEnabled,
                    IsSysAdmin = token.IsSysAdmin,
                    PasswordHash = hash,
                };

                await _db.AppUsers.AddAsync(user);
                // SaveChangesAsync fills user.Id with the generated key, which is then returned.
                await _db.SaveChangesAsync();

                return Ok(new LongId() { Id = user.Id });
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }
            catch (DbUpdateException)
            {
                // A database update failure, such as a constraint violation, is reported as
                // Conflict.
                return Conflict();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem();
            }
        }

        [XAuthorize("admin")]
        [HttpPost("Update")]

        public async Task<IActionResult> Update(SecuredDataPacket packet)
        {
            try
            {
                AgileLicenseManager? _licenseManager = PartialSafeGetLicenseManager(_db, _logger);
                UserExtended token = packet.CryptoDeserialize<UserExtended>();
                string? hash = null;

                // An empty Password means keep the current hash; anything else replaces it.
                if (token.Password != "")
                    hash = Support.GetHash(token.Password!);

                // UserId is not among the fields copied below, so a user's login name cannot be
                // changed here.
                AppUser? user = await _db.AppUsers.FirstOrDefaultAsync(x => x.Id == token.Id);

                if (user == null)
                    return NotFound();

                // The seat check applies only when a disabled user is being enabled. Edits to
                // users who are already enabled, or disablings, skip it.
                if (token.IsEnabled && !user.IsEnabled)
                {
                    int enabledUsers = await _db.GetCountOfEnabledUsersAsync();
                    if (_licenseManager == null || enabledUsers >= _licenseManager.NumberOfUsers)
                        return this.InvalidLicense();
                }

                user.FullName = token.Name!;
                user.IdAppUserManager = token.IdManager;
                user.IdDepartment = token.IdDepartment;
                user.IsEnabled = token.IsEnabled;
                user.IsSysAdmin = token.IsSysAdmin;

                // Disabling clears the stored refresh token, so RequestAccessToken rejects that
                // user afterwards.
                if (!token.IsEnabled)
                {
                    user.RefreshToken = null;
                    user.RefreshTokenExpiryTime = null;
                }

                // A new password also clears the refresh token, ending any session that depends on
                // it.
                if (hash != null)
                {
                    user.PasswordHash = hash;
                    user.RefreshToken = null;
                    user.RefreshTokenExpiryTime = null;
                }

                user.StartDate = token.StartDate;
                user.TerminationDate = token.TerminationDate;

                _db.AppUsers.Update(user);
                await _db.SaveChangesAsync();

                return Ok();
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }
            catch (DbUpdateException)
            {
                return Conflict();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem();
            }
        }

        [XAuthorize("admin")]
        [HttpPost("Delete")]
        public async Task<IActionResult> Delete(SecuredDataPacket packet)
        {
            try
            {
                PartialSafeGetLicenseManager(_db, _logger);
                // The body carries only the encrypted id of the user to delete.
                long id = packet.CryptoDeserialize<long>();
                AppUser? db = await _db.AppUsers.FirstOrDefaultAsync(x => x.Id == id);
                if (db == null)
                    return NotFound();

                // A failure while saving the removal is reported as Conflict by the catch below.
                _db.AppUsers.Remove(db);
                await _db.SaveChangesAsync();

                return Ok();
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }
            catch (DbUpdateException)
            {
                return Conflict();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem();
            }
        }

        [XAuthorize]
        [HttpPost("UpdatePassword")]
        public async Task<IActionResult> UpdatePassword(SecuredDataPacket packet)
        {
            try
            {
                PartialSafeGetLicenseManager(_db, _logger);
                ChangePasswordToken token = packet.CryptoDeserialize<ChangePasswordToken>();
                string hashOldPassword = Support.GetHash(token.OldPassword);
                string hashNewPassword = Support.GetHash(token.NewPassword);

                // The user must be the caller, be enabled, and supply the correct old password. A
                // mismatch returns status 418, not Unauthorized.
                AppUser? user = await _db.AppUsers.FirstOrDefaultAsync(x => x.Id == User.GetId() && x.PasswordHash == hashOldPassword && x.IsEnabled);

                if (user != null)
                {
                    user.PasswordHash = hashNewPassword;
                    // Rotates the refresh token and returns a fresh packet, so the client
                    // continues with new credentials after the change.
                    UpdateRefreshToken(user);
                    _db.AppUsers.Update(user);
                    await _db.SaveChangesAsync();
                    return Ok(GenerateAuthenticationPacket(user));
                }
                else
                    return StatusCode(StatusCodes.Status418ImATeapot);
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem();
            }
        }

        [HttpGet("RequestAccessToken")]
        public async Task<IActionResult> RequestAccessToken(string accessToken)
        {
            try
            {
                // The query-string value is Base64Url text; it is decoded and then decrypted into
                // the id and refresh token pair.
                accessToken = Base64UrlEncoder.Decode(accessToken);
                AuthenticationToken token = accessToken.CryptoDeserialize<AuthenticationToken>();
                AppUser? user = await _db.AppUsers.SingleOrDefaultAsync(x => x.Id == token.Id && x.IsEnabled);

                // Rejects an unknown or disabled user, a refresh token other than the stored one,
                // or an expiry earlier than now in UTC.
                if (user is null || user.RefreshToken != token.RefreshToken || user.RefreshTokenExpiryTime < DateTime.UtcNow)
                    return BadRequest();

                // License check only after the token is validated, passing the user's id because
                // this action has no [XAuthorize].
                PartialSafeGetLicenseManager(_db, _logger, user.Id);

                // Rotation makes each refresh token single-use: the one just presented stops
                // matching once this is saved.
                UpdateRefreshToken(user);
                _db.AppUsers.Update(user);
                await _db.SaveChangesAsync();

                return Ok(GenerateAuthenticationPacket(user));
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem();
            }
        }

        [XAuthorize]
        [HttpPost("Logout")]
        public async Task<IActionResult> Logout()
        {
            try
            {
                PartialSafeGetLicenseManager(_db, _logger);
                long id = User.GetId();
                AppUser? db = await _db.AppUsers.FirstOrDefaultAsync(x => x.Id == id);
                if (db == null)
                    return Unauthorized();

                // Clearing the token and expiry makes later RequestAccessToken calls for this user
                // fail until the next login.
                db.RefreshToken = null!;
                db.RefreshTokenExpiryTime = null;
                _db.AppUsers.Update(db);
                await _db.SaveChangesAsync();

                return Ok();
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem();
            }
        }

        [XAuthorize("admin")]
        [HttpPost("RevokeRefreshToken")]
        public async Task<IActionResult> RevokeRefreshToken(SecuredDataPacket packet)
        {
            try
            {
                PartialSafeGetLicenseManager(_db, _logger);
                long idAdmin = User.GetId();
                long id = packet.CryptoDeserialize<long>();
                // Typed BigInt parameters carry the target id and the acting admin id into the
                // stored procedure.
                var idParam = new Microsoft.Data.SqlClient.SqlParameter("@id", System.Data.SqlDbType.BigInt)
                { Value = id, Direction = System.Data.ParameterDirection.Input };
                var idAdminParam = new Microsoft.Data.SqlClient.SqlParameter("@idAdmin", System.Data.SqlDbType.BigInt)
                { Value = idAdmin, Direction = System.Data.ParameterDirection.Input };

                // updatedRows is the affected-row count the procedure reports; zero is returned as
                // Conflict.
                int updatedRows = await _db.Database.ExecuteSqlRawAsync("EXEC dbo.RevokeRefreshToken @id, @idAdmin", idParam, idAdminParam);

                if (updatedRows == 0)
                    return Conflict();

                return Ok();
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem();
            }
        }

        [XAuthorize("admin")]
        [HttpPost("RevokeAllRefreshTokens")]
        public async Task<IActionResult> RevokeAllRefreshTokens()
        {
            try
            {
                PartialSafeGetLicenseManager(_db, _logger);
                long idAdmin = User.GetId();
                var idAdminParam = new Microsoft.Data.SqlClient.SqlParameter("@idAdmin", System.Data.SqlDbType.BigInt)
                { Value = idAdmin, Direction = System.Data.ParameterDirection.Input };

                // Same pattern as RevokeRefreshToken, passing only the acting admin's id to the
                // procedure.
                int updatedRows = await _db.Database.ExecuteSqlRawAsync("EXEC dbo.RevokeAllRefreshTokens @idAdmin", idAdminParam);

                if (updatedRows == 0)
                    return Conflict();

                return Ok();
            }
            catch (InvalidLicenseException)
            {
                return this.InvalidLicense();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return Problem();
            }
        }

        [NonAction]
        private void UpdateRefreshToken(AppUser user)
        {
            user.RefreshToken = Generic.GenerateRefreshToken();
            // 30 * 24 * 60 = 43200 minutes, which is 30 days. It uses UTC to match the UtcNow
            // comparison in RequestAccessToken.
            user.RefreshTokenExpiryTime = DateTime.UtcNow.AddMinutes(30 * 24 * 60);
        }

        [NonAction]
        private AuthenticationPacket GenerateAuthenticationPacket(AppUser user)
        {
            // The access token is built from the user entity, and IsAdmin mirrors IsSysAdmin so
            // the client knows the role.
            return new AuthenticationPacket()
            {
                AccessToken = Generic.GenerateAuthenticationToken(user),
                Id = user.Id,
                IsAdmin = user.IsSysAdmin
            };
        }
    }
}
