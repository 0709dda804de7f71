/*
 * Wraps a single value; Departments/Add returns the new id this way in the tests.
 */
namespace CytaTo
{
    public class Result<T>(T value)
    {
        public T Value { get; set; } = value;
    }
}
