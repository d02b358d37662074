// Stand-in for SQL Server's EXEC, which PostgreSQL lacks: turns "EXEC name @a, @b" into PostgreSQL's
// call of the same routine, a function read as a table for queries, a procedure for commands.
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Stubs;

public partial class SqlServerExecInterceptor : DbCommandInterceptor
{
    [GeneratedRegex(@"^\s*EXEC\s+(\w+)\s*(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Exec();

    private static void Rewrite(DbCommand command, string format) =>
        command.CommandText = Exec().Replace(command.CommandText, m => string.Format(format, m.Groups[1].Value, m.Groups[2].Value));

    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
    {
        Rewrite(command, "SELECT * FROM {0}({1})");
        return result;
    }

    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
    {
        Rewrite(command, "SELECT * FROM {0}({1})");
        return ValueTask.FromResult(result);
    }

    public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
    {
        Rewrite(command, "CALL {0}({1})");
        return result;
    }

    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Rewrite(command, "CALL {0}({1})");
        return ValueTask.FromResult(result);
    }
}
