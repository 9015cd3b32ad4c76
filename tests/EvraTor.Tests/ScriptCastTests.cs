/*
 * Tests the parts that run one script against many databases. These are splitting the script into
 * GO batches, reading a JSON target list, choosing checked databases and merging per-database
 * result sets. It also tests the checks that flag the script's own transactions and any UPDATE or
 * DELETE without WHERE. Server-name matching and the rules that stop a database from being ticked
 * are covered too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvraTor.Safety;
using EvraTor.ScriptCast;
using Xunit;

namespace EvraTor.Tests
{
    public class ScriptCastTests
    {
        /// <summary>
        /// Builds a one-column int result set in which each value becomes its own row.
        /// </summary>
        private static ResultSetCapture Set(string column, params object[] values)
        {
            var set = new ResultSetCapture(0, new List<ResultColumn> { new ResultColumn(column, typeof(int), "int") });
            set.Rows.AddRange(values.Select(v => new[] { v }));
            return set;
        }

        [Fact]
        public void ScriptCast_splits_the_script_casts_to_the_listed_targets_and_merges_their_results()
        {
            // GO 2 gives the first batch a repeat count of 2. The GO inside a string literal and
            // the one inside a block comment do not split, so everything after the second line
            // stays one batch.
            var batches = BatchSplitter.Split("select 1\nGO 2\nselect 'GO'\n/*\nGO\n*/\nselect 2");
            var list = CastListSerializer.Parse("{\"name\":\"n\",\"servers\":[{\"server\":\"SRV\",\"databases\":[\"a\",\"b\"]}]}");
            var server = new TargetServer(list.Servers[0].Server, "Data Source=SRV");
            foreach (var name in list.Servers[0].Databases)
                server.Databases.Add(new TargetDatabase(server, name, isSystem: false, isMissing: false));
            foreach (var database in server.Databases)
                database.IsChecked = true;
            // Only the server's checked databases become targets, in the order they were added.
            var targets = server.Checked.Select(d => new CastTarget(server.Name, d.Name, server.ConnectionString)).ToList();

            // Sets with the same column shape are appended in order. The set from c, whose column
            // is named other, lands in a second merged set marked Mismatched, with its rows tagged
            // by database.
            var merged = ResultMerger.Merge(new[]
            {
                new DatabaseResults("SRV", "a", new[] { Set("id", 1, 2) }),
                new DatabaseResults("SRV", "b", new[] { Set("id", 3) }),
                new DatabaseResults("SRV", "c", new[] { Set("other", 9) }),
            });

            Assert.Equal(new[] { 2, 1 }, batches.Select(b => b.RepeatCount));
            Assert.Contains("select 'GO'", batches[1].Text);
            Assert.Equal(new[] { "a", "b" }, targets.Select(t => t.Database));
            Assert.Equal(2, merged.Count);
            Assert.Equal(new object[] { 1, 2, 3 }, merged[0].Rows.Select(r => r.Values[0]));
            Assert.True(merged[1].Mismatched);
            Assert.Equal("c", merged[1].Rows.Single().Database);
        }

        [Fact]
        public void CastList_reports_repeats_and_refuses_a_list_without_a_servers_array()
        {
            // The second argument is the name used when the JSON has none. Both spellings of host
            // merge into one entry holding A and b, the case-only repeat a is dropped, and three
            // issues are recorded for these inputs.
            var list = CastListSerializer.Parse(
                "{\"servers\":[{\"server\":\"host\",\"databases\":[\"A\",\"a\"]},{\"server\":\"TCP:HOST,1433\",\"databases\":[\"b\"],\"password\":\"x\"}]}", "fallback");

            Assert.Equal("fallback", list.Name);
            Assert.Single(list.Servers);
            Assert.Equal(new[] { "A", "b" }, list.Servers[0].Databases);
            Assert.Equal(3, list.Issues.Count);
            // The root must be an object whose servers member is an array; a top-level array, or
            // servers given as an object, throws CastListFormatException.
            Assert.Throws<CastListFormatException>(() => CastListSerializer.Parse("[{\"server\":\"x\"}]"));
            Assert.Throws<CastListFormatException>(() => CastListSerializer.Parse("{\"servers\":{}}"));
        }

        [Fact]
        public void Transaction_blockers_name_the_scripts_own_transactions_with_their_lines()
        {
            var blockers = ScriptCastAnalyzer.TransactionBlockers("update t set a = 1\nGO\nbegin tran\ncommit");

            Assert.Equal(2, blockers.Count);
            Assert.Contains("(line 3)", blockers[0]);
            Assert.Empty(ScriptCastAnalyzer.TransactionBlockers("select 1"));
        }

        [Fact]
        public void UnsafeDml_finds_an_update_without_where_on_its_line()
        {
            var result = UnsafeDmlAnalyzer.Analyze("select 1\nGO\nupdate dbo.t set a = 1\ndelete from u where id = 2");

            var finding = Assert.Single(result.Findings);
            Assert.Equal(("UPDATE", "dbo.t", 3), (finding.Kind, finding.Target, finding.Line));
            Assert.False(result.ParseFailed);
            // Incomplete SQL sets ParseFailed rather than throwing.
            Assert.True(UnsafeDmlAnalyzer.Analyze("delete from").ParseFailed);
        }

        [Fact]
        public void Server_names_compare_across_protocol_port_and_local_spellings()
        {
            // The tcp: prefix, letter case, the spellings (local) and localhost, and port 1433
            // versus no port are all evened out, while port 1434 makes a different server.
            Assert.True(CastServerName.Same("tcp:LocalHost\\SQL,1433", "(local)\\sql"));
            Assert.False(CastServerName.Same("host,1434", "host"));
            // (localdb) stays distinct from (local).
            Assert.NotEqual(CastServerName.Normalize("(localdb)\\x"), CastServerName.Normalize("(local)\\x"));
        }

        [Fact]
        public void A_missing_database_or_one_on_an_unconnected_server_cannot_be_ticked()
        {
            var connected = new TargetServer("a", "Data Source=a");
            var missing = new TargetDatabase(connected, "gone", isSystem: false, isMissing: true);
            var offline = new TargetDatabase(new TargetServer("b", null), "db", isSystem: false, isMissing: false);

            // Setting IsChecked has no effect on a missing database or on one whose server has no
            // connection string, so both still read false.
            missing.IsChecked = true;
            offline.IsChecked = true;

            Assert.False(missing.IsChecked);
            Assert.False(offline.IsChecked);
        }
    }
}
