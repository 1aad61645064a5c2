using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// RecordService's store on SQLite: grants (TokenRecord), subscriptions (Options), a
/// subscription's members (Transaction, owned by the subscription's author) and what its sync
/// target wrote back. The schema (schema.sql beside the program) is applied on open.
/// </summary>
internal sealed class SqliteStore {
    private readonly string connectionString;

    public SqliteStore(string path) {
        connectionString = new SQLiteConnectionStringBuilder { DataSource = path }.ToString();
        var schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"), Encoding.UTF8);
        using(var connection = Open()) Execute(connection, schema);
    }

    private SQLiteConnection Open() {
        var connection = new SQLiteConnection(connectionString);
        connection.Open();
        return connection;
    }

    private static int Execute(SQLiteConnection connection, string sql, params object[] values) {
        using(var command = Command(connection, sql, values)) return command.ExecuteNonQuery();
    }

    private int Execute(string sql, params object[] values) {
        using(var connection = Open()) return Execute(connection, sql, values);
    }

    /// <summary>
    /// The values go in as @p0, @p1, ... in order.
    /// </summary>
    private static SQLiteCommand Command(SQLiteConnection connection, string sql, object[] values) {
        var command = new SQLiteCommand(sql, connection);
        for(var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return command;
    }

    private List<T> Query<T>(Func<SQLiteDataReader, T> read, string sql, params object[] values) {
        var rows = new List<T>();
        using(var connection = Open())
        using(var command = Command(connection, sql, values))
        using(var reader = command.ExecuteReader())
            while(reader.Read()) rows.Add(read(reader));
        return rows;
    }

    private static string Text(SQLiteDataReader reader, string column) {
        var value = reader[column];
        return value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static TokenRecord ReadGrant(SQLiteDataReader reader) {
        return new TokenRecord {
            Id = Text(reader, "id"), Name = Text(reader, "name"),
            Secret = reader["secret"] as byte[], Description = Text(reader, "description"),
            Serial = Text(reader, "username"), Subject = Text(reader, "token"), Organisation = Text(reader, "contact"),
            Email = Text(reader, "scope"), ExpiresOn = Text(reader, "expires_on"), CreatedAt = Text(reader, "created_at")
        };
    }

    private static Options ReadSubscription(SQLiteDataReader reader) {
        return new Options {
            Name = Text(reader, "name"), Title = Text(reader, "title"), Author = Text(reader, "author"),
            Publisher = Text(reader, "publisher"), Language = Text(reader, "language"),
            IsPublished = Convert.ToInt64(reader["is_published"], CultureInfo.InvariantCulture) != 0,
            Url = Text(reader, "url"), Path = Text(reader, "path"), Notes = Text(reader, "notes"),
            Status = Text(reader, "keywords"), Category = Text(reader, "category"), Start = Text(reader, "version")
        };
    }

    private static Transaction ReadMember(SQLiteDataReader reader) {
        return new Transaction {
            Owner = Text(reader, "owner"), Code = Text(reader, "code"), Description = Text(reader, "description"),
            IsActive = Convert.ToInt64(reader["is_active"], CultureInfo.InvariantCulture) != 0
        };
    }

    private static T First<T>(List<T> rows) where T : class {
        return rows.Count == 0 ? null : rows[0];
    }

    // Grants.

    public TokenRecord GetGrant(string id) {
        return First(Query(ReadGrant, "SELECT * FROM grants WHERE id = @p0", id));
    }

    public TokenRecord FindGrantByName(string name) {
        return First(Query(ReadGrant, "SELECT * FROM grants WHERE name = @p0", name));
    }

    public List<TokenRecord> GetGrants() {
        return Query(ReadGrant, "SELECT * FROM grants ORDER BY name");
    }

    public void SaveGrant(TokenRecord grant) {
        Execute("INSERT OR REPLACE INTO grants (id, name, secret, description, username, token, contact, scope, expires_on, created_at) "
            + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
            grant.Id, grant.Name, grant.Secret, grant.Description, grant.Serial, grant.Subject, grant.Organisation, grant.Email, grant.ExpiresOn, grant.CreatedAt);
    }

    public void RemoveGrant(string id) {
        Execute("DELETE FROM grants WHERE id = @p0", id);
    }

    /// <summary>
    /// Whether a subscription still publishes through the grant.
    /// </summary>
    public bool IsGrantInUse(string id) {
        return Query(reader => true, "SELECT 1 FROM subscriptions WHERE publisher = @p0 LIMIT 1", id).Count > 0;
    }

    // Subscriptions.

    public Options GetSubscription(string name) {
        return First(Query(ReadSubscription, "SELECT * FROM subscriptions WHERE name = @p0", name));
    }

    public Options FindSubscriptionByAuthor(string author) {
        return First(Query(ReadSubscription, "SELECT * FROM subscriptions WHERE author = @p0", author));
    }

    public List<Options> GetSubscriptions() {
        return Query(ReadSubscription, "SELECT * FROM subscriptions ORDER BY title, name");
    }

    public void SaveSubscription(Options subscription) {
        Execute("INSERT OR REPLACE INTO subscriptions (name, title, author, publisher, language, is_published, url, path, notes, keywords, category, version) "
            + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
            subscription.Name, subscription.Title, subscription.Author, subscription.Publisher, subscription.Language, subscription.IsPublished ? 1 : 0,
            subscription.Url, subscription.Path, subscription.Notes, subscription.Status, subscription.Category, subscription.Start);
    }

    /// <summary>
    /// False when there was no such subscription.
    /// </summary>
    public bool RemoveSubscription(string name) {
        return Execute("DELETE FROM subscriptions WHERE name = @p0", name) > 0;
    }

    // Members, by the author of their subscription.

    public List<Transaction> GetMembers(string owner) {
        return Query(ReadMember, "SELECT * FROM members WHERE owner = @p0", owner);
    }

    /// <summary>
    /// Adds the key as a member with its flag set; a member already there gets its flag back.
    /// </summary>
    public void AddMember(string owner, string key) {
        Execute("INSERT INTO members (owner, code, is_active) VALUES (@p0, @p1, 1) ON CONFLICT (owner, code) DO UPDATE SET is_active = 1", owner, key);
    }

    /// <summary>
    /// Removes the member; false when there was none.
    /// </summary>
    public bool RemoveMember(string owner, string key) {
        return Execute("DELETE FROM members WHERE owner = @p0 AND code = @p1", owner, key) > 0;
    }

    public bool SetMemberFlag(string owner, string key, bool flag) {
        return Execute("UPDATE members SET is_active = @p2 WHERE owner = @p0 AND code = @p1", owner, key, flag ? 1 : 0) > 0;
    }

    public bool SetMemberNote(string owner, string key, string note) {
        return Execute("UPDATE members SET description = @p2 WHERE owner = @p0 AND code = @p1", owner, key, note) > 0;
    }

    // Sync targets.

    /// <summary>
    /// Keeps what the subscription's sync target wrote back, with the time it did.
    /// </summary>
    public void SaveSyncStatus(string subscription, string status, string cursor) {
        Execute("INSERT OR REPLACE INTO sync_status (subscription, status, cursor, updated_at) VALUES (@p0, @p1, @p2, @p3)",
            subscription, status, cursor, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The status, cursor and time its sync target last wrote back; nulls when it never did.
    /// </summary>
    public void ReadSyncStatus(string subscription, out string status, out string cursor, out string updatedAt) {
        var row = First(Query(reader => new[] { Text(reader, "status"), Text(reader, "cursor"), Text(reader, "updated_at") },
            "SELECT status, cursor, updated_at FROM sync_status WHERE subscription = @p0", subscription));
        status = row == null ? null : row[0];
        cursor = row == null ? null : row[1];
        updatedAt = row == null ? null : row[2];
    }
}
