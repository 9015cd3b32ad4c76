/*
 * Runs one list of script batches against many databases at once and reports progress through a
 * message callback. RunAsync starts one task per DatabaseRun, throttled by a semaphore to
 * MaxParallelism. Each task opens its own connection, runs every batch as many times as its
 * RepeatCount, and records results, errors and status on its run. In transaction mode each
 * connection begins a transaction and checks @@TRANCOUNT and XACT_STATE after every batch, and a
 * successful run keeps its connection in Held. VerifyAllAsync, Commit and RollbackAllAsync later
 * act on those held connections, ending in Release, which clears Held and records the final
 * TxOutcome.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using EvraTor.Diagnostics;

namespace EvraTor.ScriptCast
{
    /// <summary>Runs one compiled script against every target database, concurrently.</summary>
    internal static class CastRunner
    {
        /// <summary>
        /// Returns once every run has finished. Status and results are written to each DatabaseRun
        /// as it goes, and onMessage can be called from several tasks at once.
        /// </summary>
        public static async Task RunAsync(IReadOnlyList<DatabaseRun> runs, IReadOnlyList<ScriptBatch> batches,
            CastOptions options, Action<CastMessage> onMessage, CancellationToken ct)
        {
            // A linked source lets auto rollback cancel every run without cancelling the caller's
            // token, while cancelling ct still cancels this one.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            int autoRolledBack = 0;
            var onFailed = options.InTransaction && options.AutoRollback
                ? new Action<DatabaseRun>(failed =>
                {
                    // Exchange lets only the first failure announce and cancel. Later failures,
                    // including errors raised by databases that are already being cancelled,
                    // return here.
                    if (Interlocked.Exchange(ref autoRolledBack, 1) != 0) return;
                    Say(failed, onMessage, "Auto rollback: this database failed, so every database is being rolled back and the rest cancelled.", true);
                    // Cancel runs registered callbacks synchronously, such as each command's
                    // cmd.Cancel from ExecuteBatch, so running it on a separate task keeps that
                    // work off the failing run's thread. If RunAsync has already disposed the
                    // source, the ObjectDisposedException is ignored.
                    Task.Run(() => { try { stop.Cancel(); } catch (ObjectDisposedException) { } });
                })
                : null;

            // Gives at least one slot, so a MaxParallelism of 0 or less runs the databases one at
            // a time.
            using var gate = new SemaphoreSlim(Math.Max(1, options.MaxParallelism));
            await Task.WhenAll(runs.Select(run => Task.Run(async () =>
            {
                // A run still waiting for a slot when cancellation comes never connects, and it is
                // marked Cancelled without a message.
                try { await gate.WaitAsync(stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { run.Status = CastStatus.Cancelled; return; }
                // Only runs that got a slot reach this Release, which keeps the semaphore count
                // balanced.
                try { await RunOneAsync(run, batches, options, onMessage, onFailed, stop.Token).ConfigureAwait(false); }
                finally { gate.Release(); }
            }))).ConfigureAwait(false);

            // A transaction still held after a cancellation is rolled back.
            if (options.InTransaction && stop.IsCancellationRequested)
                await RollbackAllAsync(runs.Where(r => r.Held != null).ToList(), onMessage).ConfigureAwait(false);
        }

        /// <summary>
        /// Script errors, connection failures and cancellation are all caught here and turned into
        /// messages and a final Status. In transaction mode the connection is then either kept in
        /// Held or rolled back.
        /// </summary>
        private static async Task RunOneAsync(DatabaseRun run, IReadOnlyList<ScriptBatch> batches,
            CastOptions options, Action<CastMessage> onMessage, Action<DatabaseRun> onFailed, CancellationToken ct)
        {
            void say(string text, bool isError)
                => onMessage(new CastMessage { Server = run.Server, Database = run.Database, Text = text, IsError = isError });

            void fail(string text)
            {
                // Every error counts, but only the first is kept as FirstError, flattened to one
                // line. Each error also calls onFailed, which starts auto rollback on the first
                // one.
                run.ErrorCount++;
                if (string.IsNullOrEmpty(run.FirstError))
                    run.FirstError = text.Replace("\r\n", " ").Replace('\n', ' ');
                say(text, true);
                onFailed?.Invoke(run);
            }

            var clock = Stopwatch.StartNew();
            // Script line of the current batch's first line. The InfoMessage handler reads it to
            // turn batch-relative line numbers into script lines.
            int currentBatchStart = 1;
            SqlConnection conn = null;
            try
            {
                run.Status = CastStatus.Connecting;
                conn = SqlConnectionFactory.Create(ConnectionStringFor(run.Target, pooled: !options.InTransaction));
                // With this flag, errors of severity 16 or below arrive through InfoMessage
                // instead of ending the command as a SqlException. A batch can then report several
                // errors and keep returning results.
                conn.FireInfoMessageEventOnUserErrors = true;
                conn.InfoMessage += (_, e) =>
                {
                    foreach (SqlError error in e.Errors)
                    {
                        // Severity above 10 is an error and counts as a failure; 10 and below,
                        // such as PRINT output, is only passed on.
                        if (error.Class > 10)
                            fail(FormatError(error, currentBatchStart));
                        else
                            onMessage(new CastMessage { Server = run.Server, Database = run.Database, Text = error.Message });
                    }
                };
                await conn.OpenAsync(ct).ConfigureAwait(false);

                run.Status = CastStatus.Running;
                if (options.InTransaction)
                {
                    // BEGIN TRANSACTION runs as its own command before any batch, so @@TRANCOUNT
                    // is 1 when the script starts.
                    ExecuteScalar(conn, "BEGIN TRANSACTION");
                    run.Transaction = TxOutcome.Open;
                }

                // The ordinal keeps result sets in server order for the merge, across all batches.
                int ordinal = 0;
                bool stopped = false;
                foreach (ScriptBatch batch in batches)
                {
                    currentBatchStart = batch.StartLine;
                    // A batch followed by GO 3 runs three times in a row on the same connection.
                    // Setting stopped also ends the repeats early.
                    for (int repeat = 0; repeat < batch.RepeatCount && !stopped; repeat++)
                    {
                        // Checked before each execution, so a cancel between batches stops before
                        // more work is sent.
                        ct.ThrowIfCancellationRequested();
                        // A false return with the connection still open means the batch's errors
                        // were already reported, and the script goes on to the next batch. In
                        // transaction mode the transaction check still runs after such a batch. A
                        // closed connection ends this database.
                        if (!ExecuteBatch(conn, batch, run, options, ref ordinal, say, fail, ct)
                            && conn.State != ConnectionState.Open)
                        {
                            fail("The connection was closed; the rest of the script was not run on this database.");
                            stopped = true;
                        }
                        else if (options.InTransaction && !CheckTransaction(conn, run, batch, fail))
                        {
                            // A batch the server rolled back (an error beyond XACT_ABORT's reach) or XACT_STATE -1.
                            stopped = true;
                        }
                    }
                    if (stopped) break;
                }
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // Once cancellation is requested, any exception is treated as cancellation,
                // including the SqlException raised by cmd.Cancel. Only a run with no earlier
                // errors says "Cancelled."
                if (run.ErrorCount == 0) say("Cancelled.", false);
            }
            catch (SqlException ex)
            {
                // Errors thrown outside ExecuteBatch's own handler land here, such as a failed
                // open or a failed transaction query, using the line of the batch last started.
                foreach (SqlError error in ex.Errors)
                    fail(FormatError(error, currentBatchStart));
            }
            catch (Exception ex)
            {
                fail(ex.Message);
                EvraTorLog.Warning("ScriptCast", $"Cast to {run.Server} / {run.Database} failed", ex);
            }

            run.Duration = clock.Elapsed;
            // Errors win over cancellation, so a run that failed and was then cancelled by auto
            // rollback reports Failed.
            run.Status = run.ErrorCount > 0 ? CastStatus.Failed
                       : ct.IsCancellationRequested ? CastStatus.Cancelled : CastStatus.Succeeded;

            // A green database holds its transaction open until Commit All or Rollback All.
            if (conn != null && run.Transaction == TxOutcome.Open)
            {
                // Held is set before the decision because Rollback and Release both work through
                // run.Held.
                run.Held = conn;
                // Only a clean, uncancelled run keeps its transaction; any other outcome rolls it
                // back now.
                if (run.Status == CastStatus.Succeeded && !ct.IsCancellationRequested)
                    say("Succeeded. The transaction stays open until Commit All or Rollback All.", false);
                else
                    await Task.Run(() => Rollback(run, onMessage, TxOutcome.RolledBack)).ConfigureAwait(false);
            }
            else
                conn?.Dispose();
        }

        // ---- Transactions ------------------------------------------------------------------

        /// <summary>Acts on the transaction after a batch. False when the script can't sensibly continue on it.</summary>
        private static bool CheckTransaction(SqlConnection conn, DatabaseRun run, ScriptBatch batch, Action<string> fail)
        {
            // A count of 0 means the transaction is gone, so it is marked Lost and its connection
            // is disposed. XACT_STATE -1 leaves Transaction Open, and because fail makes the run
            // Failed, RunOneAsync rolls it back. A count above 1 passes here and is caught at
            // Commit.
            var (count, xactState) = ReadTransactionState(conn);
            if (count == 0)
            {
                run.Transaction = TxOutcome.Lost;
                fail($"The transaction was no longer open after the batch at line {batch.StartLine}: the script committed or rolled it back, or an error " +
                     "(XACT_ABORT, a severe error) rolled it back. Work from that batch may already be committed. The rest of the script was not run.");
                return false;
            }
            if (xactState == -1)
            {
                fail($"The transaction can't be committed after the batch at line {batch.StartLine} (XACT_STATE() = -1), so it is rolled back. The rest of the script was not run.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on the script's own connection, so it sees that session's transaction. XACT_STATE()
        /// comes back as a smallint, hence Convert rather than GetInt32.
        /// </summary>
        private static (int TranCount, int XactState) ReadTransactionState(SqlConnection conn)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT @@TRANCOUNT, XACT_STATE()";
            cmd.CommandTimeout = 30;
            using var reader = cmd.ExecuteReader();
            reader.Read();
            return (Convert.ToInt32(reader.GetValue(0)), Convert.ToInt32(reader.GetValue(1)));
        }

        /// <summary>
        /// Runs short transaction-control statements with a fixed 60-second timeout. It returns the
        /// first column of the first row, or null when there is none.
        /// </summary>
        private static object ExecuteScalar(SqlConnection conn, string sql)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = 60;
            return cmd.ExecuteScalar();
        }

        /// <summary>Every held transaction must still be committable; any that isn't is rolled back instead of failing the commit.</summary>
        public static async Task<bool> VerifyAllAsync(IReadOnlyList<DatabaseRun> held, Action<CastMessage> onMessage)
        {
            // Checks every held connection in parallel, and a run passes only with exactly one
            // open, committable transaction. Each failing check rolls back or releases its own
            // run. All checks finish before the results are combined, so one failure does not stop
            // the others from being checked.
            var results = await Task.WhenAll(held.Select(run => Task.Run(() =>
            {
                try
                {
                    var (count, xactState) = ReadTransactionState(run.Held);
                    // A count of 2, for example, means the script left a nested transaction open,
                    // which a single COMMIT would not finish.
                    if (count == 1 && xactState == 1) return true;
                    Say(run, onMessage, $"Not committable at Commit All (@@TRANCOUNT {count}, XACT_STATE() {xactState}); rolled back.", true);
                    Rollback(run, onMessage, TxOutcome.Lost);
                    return false;
                }
                catch (Exception ex)
                {
                    // A query that throws is taken to mean the connection is gone, so the run is
                    // released as Lost without trying ROLLBACK.
                    Say(run, onMessage, "The transaction's connection is gone (" + ex.Message + "). The server rolls back the open transaction of a session that ends.", true);
                    Release(run, TxOutcome.Lost);
                    return false;
                }
            }))).ConfigureAwait(false);
            return results.All(ok => ok);
        }

        /// <summary>
        /// Does nothing for a run with no held connection. Otherwise every path ends in Release,
        /// leaving Held null and Transaction set to the outcome.
        /// </summary>
        public static void Commit(DatabaseRun run, Action<CastMessage> onMessage)
        {
            SqlConnection conn = run.Held;
            if (conn == null) return;
            try
            {
                // COMMIT and the count go in one batch. With one open transaction it commits and
                // returns 0. With 2 open it skips the COMMIT and returns 2, and that transaction
                // is then rolled back.
                int remaining = Convert.ToInt32(ExecuteScalar(conn, "IF @@TRANCOUNT = 1 COMMIT TRANSACTION; SELECT @@TRANCOUNT;"));
                if (remaining == 0)
                {
                    Say(run, onMessage, "Committed.", false);
                    Release(run, TxOutcome.Committed);
                }
                else
                {
                    Say(run, onMessage, $"Not committed: {remaining} transactions were open where one was expected (a procedure left one open). Rolled back.", true);
                    Rollback(run, onMessage, TxOutcome.CommitFailed);
                }
            }
            catch (Exception ex)
            {
                // A COMMIT whose network failure was ambiguous: the transaction may or may not have committed.
                bool stillOpen = false;
                // A live connection still holding one transaction means the COMMIT did not take
                // effect, so it is rolled back. Otherwise the result is reported as unknown.
                try { stillOpen = conn.State == ConnectionState.Open && ReadTransactionState(conn).TranCount == 1; }
                catch { /* the connection is gone too */ }
                if (stillOpen)
                {
                    Say(run, onMessage, "Commit failed: " + ex.Message + " Rolled back.", true);
                    Rollback(run, onMessage, TxOutcome.CommitFailed);
                }
                else
                {
                    Say(run, onMessage, "Commit outcome unknown: the connection failed during COMMIT (" + ex.Message + "). Check this database by hand.", true);
                    Release(run, TxOutcome.CommitUnknown);
                }
            }
        }

        /// <summary>
        /// Rolls back every given run in parallel; Rollback returns at once for a run with no held
        /// connection.
        /// </summary>
        public static Task RollbackAllAsync(IReadOnlyList<DatabaseRun> held, Action<CastMessage> onMessage)
            => Task.WhenAll(held.Select(run => Task.Run(() => Rollback(run, onMessage, TxOutcome.RolledBack))));

        /// <summary>
        /// Issues ROLLBACK only on an open connection with a transaction, then always releases, so
        /// the connection is disposed even if ROLLBACK throws. Only the RolledBack outcome prints
        /// "Rolled back."; callers passing other outcomes send their own message.
        /// </summary>
        private static void Rollback(DatabaseRun run, Action<CastMessage> onMessage, TxOutcome outcome)
        {
            SqlConnection conn = run.Held;
            if (conn == null) return;
            try
            {
                if (conn.State == ConnectionState.Open)
                    ExecuteScalar(conn, "IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION");
                if (outcome == TxOutcome.RolledBack)
                    Say(run, onMessage, "Rolled back.", false);
            }
            catch (Exception ex)
            {
                // A server whose transaction state we can't repair: closing the session rolls it back too.
                Say(run, onMessage, "ROLLBACK failed (" + ex.Message + "); the connection was closed instead, which ends the session and rolls the transaction back.", true);
            }
            Release(run, outcome);
        }

        /// <summary>
        /// Clears Held before disposing, so a later Commit or Rollback on the same run returns at
        /// once. Disposal errors are ignored, and the outcome is recorded either way.
        /// </summary>
        public static void Release(DatabaseRun run, TxOutcome outcome)
        {
            SqlConnection conn = run.Held;
            run.Held = null;
            try { conn?.Dispose(); } catch { /* best effort */ }
            run.Transaction = outcome;
        }

        private static void Say(DatabaseRun run, Action<CastMessage> onMessage, string text, bool isError)
            => onMessage(new CastMessage { Server = run.Server, Database = run.Database, Text = text, IsError = isError });

        // ---- Executing one batch -------------------------------------------------------------

        /// <summary>Runs one batch and captures its result sets. False if the batch could not be completed.</summary>
        private static bool ExecuteBatch(SqlConnection conn, ScriptBatch batch, DatabaseRun run,
            CastOptions options, ref int ordinal, Action<string, bool> say, Action<string> fail, CancellationToken ct)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = batch.Text;
            // Negative settings become 0, which SqlCommand treats as no timeout.
            cmd.CommandTimeout = Math.Max(0, options.CommandTimeoutSeconds);
            // Fires for each statement that reports a row count, producing SSMS-style row
            // messages.
            cmd.StatementCompleted += (_, e) =>
                say($"({e.RecordCount} row{(e.RecordCount == 1 ? "" : "s")} affected)", false);

            // Cancelling the token cancels the running command. The resulting SqlException skips
            // the handler below, whose filter requires no cancellation, and reaches RunOneAsync's
            // cancellation handler.
            using var cancel = ct.Register(() => { try { cmd.Cancel(); } catch { /* best effort */ } });
            try
            {
                using var reader = cmd.ExecuteReader();
                do
                {
                    // FieldCount 0 is a DML/SET statement's product: no result set, only a row count.
                    if (reader.FieldCount == 0) continue;

                    // The ordinal keeps growing across batches and repeats of one run, so result
                    // set numbers stay unique within a database.
                    var set = Capture(reader, ordinal++, options.MaxRowsPerResultSet, ct, out bool truncated);
                    lock (run.ResultSets) run.ResultSets.Add(set);
                    run.RowsReturned += set.Rows.Count;
                    if (truncated)
                        say($"Result set {set.Ordinal + 1} stopped at {options.MaxRowsPerResultSet:N0} rows (Settings > ScriptCast).", false);
                }
                while (reader.NextResult());
                // RecordsAffected is read after Close, when it is final. It is -1 for a batch that
                // only selects, which the > 0 check leaves out.
                reader.Close();
                if (reader.RecordsAffected > 0) run.RowsAffected += reader.RecordsAffected;
                return true;
            }
            catch (SqlException sqlEx) when (!ct.IsCancellationRequested)
            {
                // Each error in the exception is reported on its own with its script line.
                // Returning false lets the caller check whether the connection survived.
                foreach (SqlError error in sqlEx.Errors)
                    fail(FormatError(error, batch.StartLine));
                return false;
            }
        }

        /// <summary>
        /// Reads one result set in full, up to <paramref name="maxRows"/>. Values are captured as whatever
        /// client scalar the server type maps to, so merging with other servers compares like with like.
        /// </summary>
        private static ResultSetCapture Capture(SqlDataReader reader, int ordinal, int maxRows, CancellationToken ct, out bool truncated)
        {
            // A schema read that throws falls back to object or an empty type name, so one odd
            // column does not lose the whole set.
            var columns = new List<ResultColumn>(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                Type type;
                try { type = reader.GetFieldType(i); }
                catch { type = typeof(object); }
                string sqlType;
                try { sqlType = reader.GetDataTypeName(i); }
                catch { sqlType = ""; }
                if (type == typeof(byte[])) type = typeof(string);   // rendered as 0x…; merges text with text
                // A column with no name, such as one from SELECT 1, gets the "(No column name)"
                // label.
                columns.Add(new ResultColumn(string.IsNullOrEmpty(name) ? "(No column name)" : name, type, sqlType));
            }

            var set = new ResultSetCapture(ordinal, columns);
            truncated = false;
            while (reader.Read())
            {
                // The limit is checked only after another row has been read, so truncated is set
                // only when more rows really exist; maxRows of 0 or less means no limit. With
                // maxRows 100, a 100-row set ends when Read returns false and is not truncated,
                // while a 101-row set is.
                if (maxRows > 0 && set.Rows.Count >= maxRows) { truncated = true; break; }
                // Count & 0xFF is 0 every 256 rows (0, 256, 512...), so cancellation is checked
                // without a cost on every row.
                if ((set.Rows.Count & 0xFF) == 0) ct.ThrowIfCancellationRequested();
                var row = new object[columns.Count];
                for (int i = 0; i < row.Length; i++)
                    row[i] = ReadValue(reader, i);
                set.Rows.Add(row);
            }
            return set;
        }

        /// <summary>
        /// Binary values become hex text. If GetValue throws, the Sql type's ToString is tried, and
        /// as a last resort a placeholder carrying the first error's message is returned.
        /// </summary>
        private static object ReadValue(SqlDataReader reader, int i)
        {
            try
            {
                if (reader.IsDBNull(i)) return DBNull.Value;
                object value = reader.GetValue(i);
                return value is byte[] bytes ? Hex(bytes) : value;
            }
            catch (Exception ex)
            {
                try { return reader.GetSqlValue(i)?.ToString() ?? ""; }
                catch { return "(unreadable: " + ex.Message + ")"; }
            }
        }

        /// <summary>
        /// Shows at most 4096 bytes, which is 8194 characters with the prefix, plus an ellipsis
        /// when cut; the capacity is sized for that. For example, bytes 0A FF 01 give "0x0AFF01".
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            var sb = new System.Text.StringBuilder("0x", 2 + Math.Min(bytes.Length, 4096) * 2 + 1);
            for (int i = 0; i < bytes.Length && i < 4096; i++) sb.Append(bytes[i].ToString("X2"));
            if (bytes.Length > 4096) sb.Append('…');
            return sb.ToString();
        }

        private static string FormatError(SqlError error, int batchStartLine)
        {
            int line = error.LineNumber > 0 ? batchStartLine + error.LineNumber - 1 : 0;
            // A message with Number and Class both 0 gets no Msg header, only its text.
            string where = error.Number == 0 && error.Class == 0 ? ""
                : string.Format("Msg {0}, Level {1}, State {2}{3}\r\n", error.Number, error.Class, error.State,
                    line > 0 ? $", Line {line}" : "");
            return where + error.Message;
        }

        private static string ConnectionStringFor(CastTarget target, bool pooled)
        {
            // Starts from the server's connection string and sets the target database and an
            // application name, so credentials and other settings come from the server entry.
            var b = new SqlConnectionStringBuilder(target.ServerConnectionString)
            {
                InitialCatalog = target.Database,
                ApplicationName = "EvraTor ScriptCast"
            };
            if (!pooled) b.Pooling = false;   // one long-lived connection per held transaction
            return b.ConnectionString;
        }
    }
}
