/*
 * A request naming an optional licence key and a required hardware id.
 */
namespace Shared;

public class LicenseRequest
{
    public string? Key { get; set; }

    public string HardwareId { get; set; } = null!;
}
