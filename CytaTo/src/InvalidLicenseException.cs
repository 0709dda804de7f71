/*
 * Thrown by AgileLicenseManager when no License row exists or its data cannot be decoded.
 */
namespace CytaTo
{
    public class InvalidLicenseException : Exception
    {
    }
}
