/*
 * A row of the License table, keyed by LicKey; AgileLicenseManager decodes LicData.
 */
namespace DataAccess;

public partial class License
{
    public string LicKey { get; set; } = null!;

    public string LicData { get; set; } = null!;

    public DateTimeOffset CreationDate { get; set; }
}
