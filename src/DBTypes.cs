/// <summary>
/// Enum with two members, MariaDB and SQLite, valued 0 and 1 by default.
/// </summary>
public enum DBTypes { 
    MariaDB,
    SQLite,
}
