/*
 * Runs IPostgresqlClientService against a real PostgreSQL. Each test creates its own uniquely
 * named table and inserts rows through raw SQL with anonymous-object parameters. It reads them
 * back either with raw queries or with GetSelectedFieldsAsync, which builds the SELECT from a
 * projection expression and a where expression. Item's lowercase properties match the column
 * names, so rows map by name.
 */
using Npgsql;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Repositories.General;
using obrono.lib.helpers.Tests.Support;

namespace obrono.lib.helpers.Tests;

/// <summary>J14: PostgreSQL data access through IPostgresqlClientService, against the PostgreSQL that .ci/run starts.</summary>
public class PostgresqlTests
{
    public class Item
    {
        public long id { get; set; }
        public string? name { get; set; }
        public int? qty { get; set; }
    }

    /// <summary>
    /// Dashes are removed from the GUID, which keeps the table name a plain identifier that is
    /// unique to each test instance.
    /// </summary>
    private readonly string _table = "items_" + Guid.NewGuid().ToString("N");

    private async Task<IPostgresqlClientService> ServiceWithTable()
    {
        var provider = Library.Services(Library.Configuration(), wire: services => services
            .AddSingleton(NpgsqlDataSource.Create(Library.Postgres))
            .AddTransient<IPostgresqlClientService, PostgresqlClientService>());
        var postgres = provider.GetRequiredService<IPostgresqlClientService>();
        // The DDL runs through UpdateAsync with null parameters. createdtimestamp has no Item
        // property, so SELECT * reads must tolerate extra columns.
        await postgres.UpdateAsync($"CREATE TABLE {_table} (id bigserial PRIMARY KEY, name text, qty int, createdtimestamp timestamptz NOT NULL DEFAULT clock_timestamp())", null);
        return postgres;
    }

    [Fact]
    public async Task Creates_reads_updates_selects_and_deletes_rows()
    {
        var postgres = await ServiceWithTable();

        // CreateAsync returns the RETURNING id, which later statements pass as @id.
        var id = await postgres.CreateAsync($"INSERT INTO {_table} (name, qty) VALUES (@name, @qty) RETURNING id", new { name = "pen", qty = 7 });
        await postgres.CreateAsync($"INSERT INTO {_table} (name, qty) VALUES (@name, @qty) RETURNING id", new { name = "ink", qty = 2 });

        Assert.Equal("pen", (await postgres.GetByIdAsync<Item>($"SELECT * FROM {_table} WHERE id = @id", new { id }))!.name);
        Assert.Equal(2, (await postgres.GetAllAsync<Item>($"SELECT * FROM {_table}")).Count());
        Assert.True(await postgres.UpdateAsync($"UPDATE {_table} SET qty = @qty WHERE id = @id", new { id, qty = 8 }));

        // The projection may be an anonymous object or a single member. Both forms still yield
        // Item rows filtered on qty > 5.
        var selected = await postgres.GetSelectedFieldsAsync<Item>(x => new { x.name, x.qty }, _table, x => x.qty > 5);
        Assert.Equal(("pen", 8), (Assert.Single(selected).name, Assert.Single(selected).qty));
        Assert.Equal(8, Assert.Single(await postgres.GetSelectedFieldsAsync<Item>(x => x.qty, _table, x => x.qty > 5)).qty);

        Assert.True(await postgres.DeleteAsync($"DELETE FROM {_table} WHERE id = @id", new { id }));
        // DeleteAsync reports whether a row was removed, so a second delete of the same id returns
        // false.
        Assert.False(await postgres.DeleteAsync($"DELETE FROM {_table} WHERE id = @id", new { id }));
        Assert.Null(await postgres.GetByIdAsync<Item>($"SELECT * FROM {_table} WHERE id = @id", new { id }));
    }

    [Fact]
    public async Task Where_clauses_compare_captured_values_strings_and_null_as_parameters_with_and_or()
    {
        var postgres = await ServiceWithTable();
        // The last name is a quoted SQL fragment. If where values were spliced into the SQL text
        // it would match every row, so the results show that values are sent as parameters.
        foreach (var (name, qty) in new (string?, int?)[] { ("a", 7), ("b", 7), (null, 3), ("a' OR '1'='1", 1) })
            await postgres.CreateAsync($"INSERT INTO {_table} (name, qty) VALUES (@name, @qty) RETURNING id", new { name, qty });

        async Task<string> Names(System.Linq.Expressions.Expression<Func<Item, bool>> where)
            => string.Join(",", (await postgres.GetSelectedFieldsAsync<Item>(x => new { x.name, x.qty }, _table, where, orderByField: "id", orderByDirection: "ASC"))
                .Select(i => i.name ?? "null"));

        var wanted = 7;
        var letter = "b";
        // A captured local is read as its value: wanted = 7 matches both qty 7 rows, a and b.
        Assert.Equal("a,b", await Names(x => x.qty == wanted));
        Assert.Equal("b", await Names(x => x.qty == 7 && x.name == letter));
        // The null comparison must become a null test, since = NULL in SQL matches nothing, and
        // the null-name row is found.
        Assert.Equal("b,null", await Names(x => x.name == "b" || x.name == null));
        Assert.Equal("a,b,a' OR '1'='1", await Names(x => x.name != null && x.qty != 3));
        Assert.Equal("", await Names(x => x.name == "z' OR '1'='1"));
        // The negation keeps the rows with qty below 7, namely 3 and 1, in id order.
        Assert.Equal("null,a' OR '1'='1", await Names(x => !(x.qty >= 7)));
    }
}
