/*
 * Wraps MySQL identifiers in backticks and doubles any backtick inside them, so names containing
 * spaces, reserved words or backticks keep their exact spelling in the generated SQL.
 */
namespace DBCompare.SqlGeneration.MySql;

/// <summary>
/// Stellt MySQL-konforme Bezeichner-Quotierung bereit.
/// </summary>
internal static class MySqlIdentifierQuoter
{
    /// <summary>
    /// Quotiert einen MySQL-Bezeichner mit Backticks.
    /// </summary>
    /// <param name="identifier">Der Bezeichner.</param>
    /// <returns>Der quotierte Bezeichner.</returns>
    public static string Quote(string identifier)
    {
        // Null, empty or whitespace-only names throw. For example, my`col becomes `my``col`.
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);

        string escaped = identifier.Replace(
            "`",
            "``",
            StringComparison.Ordinal);

        return $"`{escaped}`";
    }

    /// <summary>
    /// Quotiert einen qualifizierten MySQL-Bezeichner.
    /// </summary>
    /// <param name="databaseName">Der Datenbankname.</param>
    /// <param name="objectName">Der Objektname.</param>
    /// <returns>Der quotierte qualifizierte Bezeichner.</returns>
    public static string QuoteQualified(
        string databaseName,
        string objectName)
    {
        // Each part is quoted separately, so a dot inside a name stays part of that name: db and
        // a.b give `db`.`a.b`.
        return $"{Quote(databaseName)}.{Quote(objectName)}";
    }
}
