namespace DataAccess;

/// <summary>
/// A row of the database function GetWorkingEnvironment(): a property of EnvProperty and its value.
/// </summary>
public partial class EnvironmentVariable
{
    /// <summary>
    /// Keyless in the model, so rows are only ever read.
    /// </summary>
    public int Type { get; set; }

    public int Value { get; set; }
}
