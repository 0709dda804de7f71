/*
 * Maps the application's tables and views for Entity Framework Core and adds three direct queries.
 * OnModelCreating names each table and links AppUser to its manager and Project to its admin
 * through optional foreign keys with no inverse collection. It keys License by its key string and
 * marks EnvironmentVariable and AllStatView as keyless, so their rows can be read but not tracked
 * or saved.
 */
using Microsoft.EntityFrameworkCore;

namespace DataAccess;

public partial class AgileDbContext : DbContext
{
    public AgileDbContext(DbContextOptions<AgileDbContext> options)
        : base(options)
    {
    }

    public virtual DbSet<AppUser> AppUsers { get; set; }

    public virtual DbSet<Department> Departments { get; set; }

    public virtual DbSet<Project> Projects { get; set; }

    public virtual DbSet<Skill> Skills { get; set; }

    public virtual DbSet<License> Licenses { get; set; }

    public virtual DbSet<EnvironmentVariable> EnvironmentVariables { get; set; }

    public virtual DbSet<AllStatView> AllStatViews { get; set; }

    public async Task<int> GetCountOfEnabledUsersAsync()
    {
        return await AppUsers.CountAsync(x => x.IsEnabled);
    }

    public async Task<Guid?> GetCurrentInstanceIdAsync()
    {
        // The connection is opened by hand so the raw command runs on the context's own
        // connection; finally closes it even when the scalar call throws.
        await Database.OpenConnectionAsync();
        try
        {
            using var cmd = Database.GetDbConnection().CreateCommand();
            cmd.CommandText = "SELECT dbo.GetInstanceId()";
            // A result that is not a Guid, such as DBNull, becomes null through the as cast.
            return await cmd.ExecuteScalarAsync() as Guid?;
        }
        finally
        {
            await Database.CloseConnectionAsync();
        }
    }

    public async Task<string?> GetLicenseKeyAsync()
    {
        // Null when the License table has no row.
        return await Licenses.Select(x => x.LicKey).FirstOrDefaultAsync();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AppUser>(entity =>
        {
            entity.ToTable("AppUser");
            entity.HasOne(d => d.IdAppUserManagerNavigation).WithMany().HasForeignKey(d => d.IdAppUserManager);
        });

        modelBuilder.Entity<Department>().ToTable("Department");

        modelBuilder.Entity<Project>(entity =>
        {
            entity.ToTable("Project");
            entity.HasOne(d => d.AdminNavigation).WithMany().HasForeignKey(d => d.Admin);
        });

        modelBuilder.Entity<Skill>().ToTable("Skill");

        modelBuilder.Entity<License>(entity =>
        {
            entity.ToTable("License");
            // LicKey does not follow the Id naming convention, so its key must be declared here.
            entity.HasKey(e => e.LicKey);
        });

        modelBuilder.Entity<EnvironmentVariable>().HasNoKey();

        modelBuilder.Entity<AllStatView>(entity =>
        {
            entity.HasNoKey();
            entity.ToView("AllStatView");
        });
    }
}
