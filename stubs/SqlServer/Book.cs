// Part of the SQL Server stand-in (see Program.cs): one session on one AutoCount book, a SQLite
// database. It translates only the T-SQL that the reader and the invoice observer send, and serves
// the sys views they read, computed from the book's real schema.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

/// <summary>
/// Opens one SQLite file as a SQL Server database session. The constructor registers the scalar
/// functions the queries call and builds sys catalog views from the file's own schema. Execute
/// splits a batch, rewrites a few T-SQL forms with regexes, runs each statement and returns its
/// rows with SQL Server type names. Begin and End keep at most one transaction open, and Reset
/// rolls back any open one.
/// </summary>
sealed class BookInfo { public string Name, File, DatabaseGuid, FamilyGuid, RecoveryForkGuid; public int Id; public bool Snapshot; }
sealed class Column { public string Name, Type; public byte Scale; }
// Columns is null for a statement that returns no rows.
sealed class Result { public List<Column> Columns; public List<object[]> Rows = new List<object[]>(); public long Count; }
sealed class SqlError : Exception { public readonly int Number; public SqlError(int number, string message) : base(message) { Number = number; } }

sealed class Session : IDisposable {
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    static readonly Dictionary<string, int> TypeIds = new Dictionary<string, int> {
        { "bigint", 127 }, { "int", 56 }, { "smallint", 52 }, { "tinyint", 48 }, { "bit", 104 }, { "decimal", 106 }, { "numeric", 108 }, { "float", 62 },
        { "datetime", 61 }, { "datetimeoffset", 43 }, { "uniqueidentifier", 36 }, { "char", 175 }, { "varchar", 167 }, { "nchar", 239 }, { "nvarchar", 231 } };
    static readonly Dictionary<string, int> Sizes = new Dictionary<string, int> {
        { "bigint", 8 }, { "int", 4 }, { "smallint", 2 }, { "tinyint", 1 }, { "bit", 1 }, { "decimal", 9 }, { "numeric", 9 }, { "float", 8 }, { "datetime", 8 }, { "datetimeoffset", 10 }, { "uniqueidentifier", 16 } };
    readonly SqliteConnection db;
    readonly BookInfo book;
    readonly Dictionary<string, long> objects = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (string type, byte scale)> declared = new Dictionary<string, (string, byte)>(StringComparer.OrdinalIgnoreCase);
    SqliteTransaction tx;
    bool snapshotRefused;
    public int LockTimeout = -1;

    public Session(BookInfo book, IEnumerable<BookInfo> books, string instance, string transport) {
        this.book = book;
        db = new SqliteConnection("Data Source=" + book.File + ";Pooling=False");
        db.Open();
        db.CreateFunction("DB_NAME", () => book.Name);
        db.CreateFunction("DB_ID", () => (long)book.Id);
        db.CreateFunction("SERVERPROPERTY", (string name) => name == "MachineName" ? Environment.MachineName.ToUpperInvariant() : name == "InstanceName" ? instance : name == "ServerName" ? Environment.MachineName.ToUpperInvariant() + "\\" + instance : null);
        db.CreateFunction("CONNECTIONPROPERTY", (string name) => name == "net_transport" ? transport : null);
        db.CreateFunction("TYPE_NAME", (long id) => TypeIds.Where(x => x.Value == id).Select(x => x.Key).FirstOrDefault());
        db.CreateFunction("OBJECT_ID", (string name) => objects.TryGetValue(Regex.Replace(name ?? "", "\\A(?:\\[?dbo\\]?\\.)", ""), out var id) ? id : (long?)null);
        // Returns the time as text, while SQL Server returns a datetimeoffset value.
        db.CreateFunction("SYSDATETIMEOFFSET", () => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CI));
        db.CreateFunction("to_text", (object value) => value == null ? null : Convert.ToString(value, CI));
        db.CreateFunction("to_int", (object value) => value == null ? (long?)null : Convert.ToInt64(value, CI));
        Catalog(books);
    }

    void Run(string sql, params object[] values) {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    List<object[]> Rows(string sql) {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read()) { var row = new object[reader.FieldCount]; reader.GetValues(row); rows.Add(row); }
        return rows;
    }

    static (string type, int length, int precision, int scale) Parse(string declaredType) {
        var m = Regex.Match(declaredType ?? "", "\\A\\s*(\\w+)\\s*(?:\\(\\s*(\\d+)\\s*(?:,\\s*(\\d+)\\s*)?\\))?");
        string type = m.Groups[1].Value.ToLowerInvariant();
        int size = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        int scale = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
        if (type == "decimal" || type == "numeric") return (type, size <= 9 ? 5 : size <= 19 ? 9 : size <= 28 ? 13 : 17, size == 0 ? 18 : size, scale);
        // nvarchar(max) has no digits and gets max_length 0 here, where SQL Server reports -1.
        if (type == "nvarchar" || type == "nchar") return (type, size * 2, 0, 0);
        return (type, Sizes.TryGetValue(type, out int length) ? length : size, 0, 0);
    }

    // The sys views live in an attached in-memory database named sys, filled from the book's own
    // tables, columns, indexes and foreign keys.
    void Catalog(IEnumerable<BookInfo> books) {
        Run("ATTACH DATABASE ':memory:' AS sys");
        foreach (var ddl in new[] {
            "databases(database_id INT, name NVARCHAR(128), snapshot_isolation_state TINYINT, is_read_only BIT, state_desc NVARCHAR(60))",
            "database_recovery_status(database_id INT, database_guid UNIQUEIDENTIFIER, family_guid UNIQUEIDENTIFIER, recovery_fork_guid UNIQUEIDENTIFIER)",
            "schemas(schema_id INT, name NVARCHAR(128))",
            "tables(object_id INT, name NVARCHAR(128), schema_id INT)",
            "columns(object_id INT, column_id INT, name NVARCHAR(128), system_type_id TINYINT, max_length SMALLINT, precision TINYINT, scale TINYINT, is_nullable BIT)",
            "indexes(object_id INT, index_id INT, name NVARCHAR(128), type TINYINT, is_unique BIT, is_primary_key BIT, is_disabled BIT, has_filter BIT)",
            "index_columns(object_id INT, index_id INT, index_column_id INT, column_id INT, key_ordinal TINYINT)",
            "foreign_keys(object_id INT, name NVARCHAR(128), parent_object_id INT, referenced_object_id INT, is_disabled BIT, is_not_trusted BIT)",
            "foreign_key_columns(constraint_object_id INT, constraint_column_id INT, parent_object_id INT, parent_column_id INT, referenced_object_id INT, referenced_column_id INT)" })
        {
            Run("CREATE TABLE sys." + ddl);
            string table = ddl.Substring(0, ddl.IndexOf('('));
            foreach (var c in Rows("PRAGMA sys.table_info(\"" + table + "\")")) declared[table + "." + c[1]] = (Parse((string)c[2]).type, 0);
        }
        foreach (var b in books) {
            Run("INSERT INTO sys.databases VALUES($0,$1,$2,0,'ONLINE')", b.Id, b.Name, b.Snapshot ? 1 : 0);
            Run("INSERT INTO sys.database_recovery_status VALUES($0,$1,$2,$3)", b.Id, b.DatabaseGuid, b.FamilyGuid, b.RecoveryForkGuid);
        }
        Run("INSERT INTO sys.schemas VALUES(1,'dbo')");
        long next = 1000;
        var names = Rows("SELECT name FROM main.sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY rowid").Select(r => (string)r[0]).ToList();
        foreach (var table in names) objects[table] = next += 100;
        var columnIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in names) {
            long id = objects[table];
            Run("INSERT INTO sys.tables VALUES($0,$1,1)", id, table);
            foreach (var c in Rows("PRAGMA main.table_info(\"" + table + "\")")) {
                var t = Parse((string)c[2]);
                declared[table + "." + c[1]] = (t.type, (byte)t.scale);
                columnIds[table + "." + c[1]] = (long)c[0] + 1;
                // A declared type missing from TypeIds is listed as nvarchar (231).
                Run("INSERT INTO sys.columns VALUES($0,$1,$2,$3,$4,$5,$6,$7)", id, (long)c[0] + 1, c[1], TypeIds.TryGetValue(t.type, out int typeId) ? typeId : 231, t.length, t.precision, t.scale, (long)c[3] == 0 ? 1 : 0);
            }
        }
        foreach (var table in names) {
            long id = objects[table], indexId = 1;
            foreach (var index in Rows("PRAGMA main.index_list(\"" + table + "\")").OrderBy(r => (string)r[3] == "pk" ? 0 : 1)) {
                bool primary = (string)index[3] == "pk";
                long ix = primary ? 1 : ++indexId;
                Run("INSERT INTO sys.indexes VALUES($0,$1,$2,$3,$4,$5,0,$6)", id, ix, primary ? "PK_" + table : index[1], primary ? 1 : 2, index[2], primary ? 1 : 0, index[4]);
                foreach (var c in Rows("PRAGMA main.index_info(\"" + index[1] + "\")"))
                    Run("INSERT INTO sys.index_columns VALUES($0,$1,$2,$3,$4)", id, ix, (long)c[0] + 1, (long)c[1] + 1, (long)c[0] + 1);
            }
            foreach (var fk in Rows("PRAGMA main.foreign_key_list(\"" + table + "\")").GroupBy(r => (long)r[0])) {
                long fkId = ++next;
                string referenced = (string)fk.First()[2];
                Run("INSERT INTO sys.foreign_keys VALUES($0,$1,$2,$3,0,0)", fkId, "FK_" + table + "_" + referenced + "_" + fk.Key, id, objects[referenced]);
                foreach (var c in fk)
                    Run("INSERT INTO sys.foreign_key_columns VALUES($0,$1,$2,$3,$4,$5)", fkId, (long)c[1] + 1, id, columnIds[table + "." + c[3]], objects[referenced], columnIds[referenced + "." + c[4]]);
            }
        }
    }

    public void Begin(int isolation) {
        if (tx != null) throw new SqlError(3902, "New transaction is not allowed because there is already a transaction in progress.");
        // The requested isolation level is not applied: every transaction is a deferred SQLite
        // one, and only the snapshot refusal imitates SQL Server.
        tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable, deferred: true);
        snapshotRefused = isolation == 5 && !book.Snapshot;
    }

    public void End(bool commit) {
        if (tx == null) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (commit) tx.Commit(); else tx.Rollback();
        tx.Dispose(); tx = null; snapshotRefused = false;
    }

    public void Reset() { if (tx != null) End(false); LockTimeout = -1; }

    static IEnumerable<string> Statements(string sql) {
        int start = 0; char quote = '\0';
        for (int i = 0; i < sql.Length; i++) {
            char c = sql[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; }
            else if (c == '\'' || c == '"') quote = c;
            else if (c == '[') quote = ']';
            else if (c == ';') { yield return sql.Substring(start, i - start); start = i + 1; }
        }
        yield return sql.Substring(start);
    }

    string Translate(string sql) {
        sql = Regex.Replace(sql, "\\bdbo\\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, "\\bOPTION\\s*\\(\\s*MAXDOP\\s+\\d+\\s*\\)", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, "\\bISNULL\\s*\\(", "IFNULL(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, "\\bCONVERT\\s*\\(\\s*n?(?:var)?char\\s*\\(\\s*\\d+\\s*\\)\\s*,", "to_text(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, "\\bCONVERT\\s*\\(\\s*(?:big)?int\\s*,", "to_int(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, "@@LOCK_TIMEOUT", LockTimeout.ToString(CI), RegexOptions.IgnoreCase);
        var top = Regex.Match(sql, "\\A\\s*SELECT\\s+TOP\\s*\\(\\s*(\\d+)\\s*\\)", RegexOptions.IgnoreCase);
        if (top.Success) sql = "SELECT" + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
        return sql;
    }

    public List<Result> Execute(string batch, Dictionary<string, object> parameters) {
        var results = new List<Result>();
        foreach (var statement in Statements(batch)) {
            if (statement.Trim() == "") continue;
            var set = Regex.Match(statement, "\\A\\s*SET\\s+LOCK_TIMEOUT\\s+(-?\\d+)\\s*\\z", RegexOptions.IgnoreCase);
            // The timeout is only recorded for @@LOCK_TIMEOUT and never bounds a lock wait, unlike
            // SQL Server.
            if (set.Success) { LockTimeout = int.Parse(set.Groups[1].Value, CI); results.Add(new Result()); continue; }
            if (snapshotRefused) throw new SqlError(3952, "Snapshot isolation transaction failed accessing database '" + book.Name + "' because snapshot isolation is not allowed in this database. Use ALTER DATABASE to allow snapshot isolation.");
            using var command = db.CreateCommand();
            command.CommandText = Translate(statement);
            command.Transaction = tx;
            foreach (var p in parameters) if (Regex.IsMatch(command.CommandText, Regex.Escape(p.Key) + "\\b")) command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            try {
                using var reader = command.ExecuteReader();
                var result = new Result();
                if (reader.FieldCount > 0) {
                    var schema = reader.GetSchemaTable();
                    result.Columns = new List<Column>();
                    for (int i = 0; i < reader.FieldCount; i++) {
                        string table = schema.Rows[i]["BaseTableName"] as string, column = schema.Rows[i]["BaseColumnName"] as string;
                        var known = table != null && column != null && declared.TryGetValue(table + "." + column, out var d) ? d : (null, (byte)0);
                        result.Columns.Add(new Column { Name = reader.GetName(i), Type = known.type, Scale = known.scale });
                    }
                    while (reader.Read()) { var row = new object[reader.FieldCount]; reader.GetValues(row); result.Rows.Add(row); }
                    // Expression columns get a type guessed from their values, so an empty result
                    // reports nvarchar, while SQL Server takes the type from the expression.
                    for (int i = 0; i < result.Columns.Count; i++) if (result.Columns[i].Type == null) result.Columns[i].Type = Infer(result.Rows.Select(r => r[i]));
                    result.Count = result.Rows.Count;
                } else result.Count = Math.Max(0, reader.RecordsAffected);
                results.Add(result);
            } catch (SqliteException e) {
                var missing = Regex.Match(e.Message, "no such (table|column|function): ([\\w.\\[\\]]+)");
                if (missing.Success && missing.Groups[1].Value == "table") throw new SqlError(208, "Invalid object name '" + missing.Groups[2].Value + "'.");
                if (missing.Success && missing.Groups[1].Value == "column") throw new SqlError(207, "Invalid column name '" + missing.Groups[2].Value + "'.");
                if (missing.Success) throw new SqlError(195, "'" + missing.Groups[2].Value + "' is not a recognized built-in function name.");
                // Every other SQLite error becomes number 102, where SQL Server gives each kind of
                // error its own number.
                throw new SqlError(102, "Incorrect syntax: " + e.Message);
            }
        }
        return results;
    }

    // The type of an expression column, from the values it holds.
    static string Infer(IEnumerable<object> values) {
        var present = values.Where(v => v != null && v != DBNull.Value).ToList();
        if (present.Count == 0) return "nvarchar";
        if (present.All(v => v is long)) return present.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? "int" : "bigint";
        if (present.All(v => v is long || v is double)) return "float";
        if (present.All(v => v is string s && Regex.IsMatch(s, "\\A\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d(\\.\\d+)?[+-]\\d\\d:\\d\\d\\z"))) return "datetimeoffset";
        return "nvarchar";
    }

    public void Dispose() { tx?.Dispose(); db.Dispose(); }
}
