/*
 * Setup values for the server: database server, name and login, licence key, and the directories
 * for client updates, server updates, images and logs, all declared non-null.
 */
namespace Shared;

public class SetupData
{
    public string DbServerName { get; set; } = null!;

    public string DbName { get; set; } = null!;

    public string DbUserName { get; set; } = null!;

    public string DbPassword { get; set; } = null!;

    public string LicenseKey { get; set; } = null!;

    public string ClientUpdatesDirectory { get; set; } = null!;

    public string ServerUpdatesDirectory { get; set; } = null!;

    public string ImagePath { get; set; } = null!;

    public string LogPath { get; set; } = null!;
}
