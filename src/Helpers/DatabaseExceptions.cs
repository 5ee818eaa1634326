namespace Elwig.Helpers {
    // Thrown by the database checks in Extensions.cs.
    public class DatabaseIntegrityException(string message) : Exception(message) { }
    public class DatabaseForeignKeyViolationException(string message) : Exception(message) { }
}
