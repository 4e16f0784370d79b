/*
 * Runs the same add, list, patch, replace and delete round trip against four export source table
 * controllers. It then checks their list filters, and that a user with the Owner permission sees
 * only the rows they created. The HK table is addressed with six keys including
 * src_export_type_key, while the BLOB, script and T-SQL tables are addressed with five; that is
 * why RunJob takes sixKeys and why Keys is called with null for them. Each test makes its own
 * export number with NewSeq and builds bodies and query strings with Row and Keys.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static LandeTo.Tests.FilesExportTableTests;

namespace LandeTo.Tests
{
    /// <summary>
    /// The source tables of the HK, BLOB, script and T-SQL exports.
    /// </summary>
    public class FilesExportKindTableTests
    {
        /// <summary>Adds two tables to one export, narrows the list, patches, replaces and deletes one.</summary>
        private static void RunJob(string controller, bool sixKeys)
        {
            long seq = NewSeq();
            // A null type drops src_export_type_key from the query string. For HK, the CSV type
            // that Row always sends is part of the key.
            string type = sixKeys ? "CSV" : null;
            string one = "api/" + controller + "?" + Keys(seq, "orders", type);
            using (Api api = Api.Admin())
            {
                JObject inserted = api.Send(HttpMethod.Post, "api/" + controller, Row(seq, "orders", new { filename = "orders.csv" }));
                Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                // Row sends no creator, so the service is expected to fill it from the logged-in
                // user.
                Assert.Equal("ADMIN", (string)inserted["Model"]["creator"]);
                api.Send(HttpMethod.Post, "api/" + controller, Row(seq, "items", new { filename = "items.txt" }));

                Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_file_seq=" + seq)["TotalRows"]);
                // Only items contains item, so the tablename filter matches on part of the name.
                Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_file_seq=" + seq + "&tablename=item")["TotalRows"]);

                Assert.Equal("o.csv", (string)api.Send(new HttpMethod("PATCH"), one, new { filename = "o.csv" })["Model"]["filename"]);
                // PUT is always sent with the CSV type key, and the test expects it to succeed for
                // the five-key tables too.
                JObject updated = api.Send(HttpMethod.Put, "api/" + controller + "?" + Keys(seq, "orders", "CSV"), new { filename = "o2.csv" });
                Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);
                Assert.Equal("o2.csv", (string)api.Send(HttpMethod.Get, one)["Model"]["filename"]);

                JObject deleted = api.Send(HttpMethod.Delete, one);
                Assert.False((bool)deleted["DidError"], (string)deleted["ErrorMessage"]);
                // A second delete of the same keys reports the not-found message instead of
                // removing anything.
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, one)["Message"]);
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, one)["Model"].Type);
                // Removes the other row so that the export number is left empty, which the final
                // count checks.
                api.Send(HttpMethod.Delete, "api/" + controller + "?" + Keys(seq, "items", type));
                Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_file_seq=" + seq)["TotalRows"]);
            }
        }

        [Fact]
        public void AnHkExportTableIsKept()
        {
            RunJob("FileExportHKTable", true);
        }

        [Fact]
        public void ABlobExportTableIsKept()
        {
            RunJob("FileExportBlobTable", false);
        }

        [Fact]
        public void AScriptExportTableIsKept()
        {
            RunJob("FileExportScriptTable", false);
        }

        [Fact]
        public void ATsqlExportTableIsKept()
        {
            RunJob("FileExportTsqlTable", false);
        }

        [Fact]
        public void TheListsNarrowByFileNameAndExportType()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                api.Send(HttpMethod.Post, "api/FileExportHKTable", Row(seq, "orders", new { filename = "orders.csv" }));
                // The src_export_type_key in extra overrides Row's CSV, so this row must later be
                // deleted with TXT.
                api.Send(HttpMethod.Post, "api/FileExportHKTable", Row(seq, "items", new { filename = "items.txt", src_export_type_key = "TXT" }));
                api.Send(HttpMethod.Post, "api/FileExportScriptTable", Row(seq, "orders", new { filename = "orders.sql" }));
                api.Send(HttpMethod.Post, "api/FileExportTsqlTable", Row(seq, "orders", new { filename = "orders.sql" }));
                try
                {
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileExportHKTable?exec_file_seq=" + seq + "&filename=.txt")["TotalRows"]);
                    // CS matches the CSV orders row but not the TXT items row, so the type filter
                    // also matches on part of the value.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileExportHKTable?exec_file_seq=" + seq + "&src_export_type_key=CS")["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileExportScriptTable?exec_file_seq=" + seq + "&filename=.sql")["TotalRows"]);
                    // The T-SQL row is named orders.sql, so a .csv filter finds nothing.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileExportTsqlTable?exec_file_seq=" + seq + "&filename=.csv")["TotalRows"]);
                }
                finally
                {
                    // HK rows are deleted with six keys (orders by the CSV default, items by TXT),
                    // and the script and T-SQL rows with five.
                    api.Send(HttpMethod.Delete, "api/FileExportHKTable?" + Keys(seq, "orders"));
                    api.Send(HttpMethod.Delete, "api/FileExportHKTable?" + Keys(seq, "items", "TXT"));
                    api.Send(HttpMethod.Delete, "api/FileExportScriptTable?" + Keys(seq, "orders", null));
                    api.Send(HttpMethod.Delete, "api/FileExportTsqlTable?" + Keys(seq, "orders", null));
                }
            }
        }

        [Fact]
        public void AnOwnerSeesOnlyTheBlobTablesTheyMade()
        {
            long seq = NewSeq();
            using (Api admin = Api.Admin())
            using (Api owner = FilesExportUser.With("Batch", "EditBatch", "Owner"))
            {
                // The admin's orders row and the owner's items row share one export number, so any
                // difference in counts comes from who created each row.
                admin.Send(HttpMethod.Post, "api/FileExportBlobTable", Row(seq, "orders"));
                JObject mine = owner.Send(HttpMethod.Post, "api/FileExportBlobTable", Row(seq, "items"));
                try
                {
                    Assert.False((bool)mine["DidError"], (string)mine["ErrorMessage"]);
                    JObject seen = owner.Send(HttpMethod.Get, "api/FileExportBlobTable?exec_file_seq=" + seq);
                    Assert.Equal(1, (int)seen["TotalRows"]);
                    Assert.Equal("items", (string)seen["Model"][0]["tablename"]);
                    Assert.Equal(2, (int)admin.Send(HttpMethod.Get, "api/FileExportBlobTable?exec_file_seq=" + seq)["TotalRows"]);

                    string theirs = "api/FileExportBlobTable?" + Keys(seq, "orders", null);
                    // The owner cannot read the admin's row, and the owner's delete of it leaves
                    // it in place, as the admin read after it shows.
                    Assert.Equal(JTokenType.Null, owner.Send(HttpMethod.Get, theirs)["Model"].Type);
                    owner.Send(HttpMethod.Delete, theirs);
                    Assert.Equal("orders", (string)admin.Send(HttpMethod.Get, theirs)["Model"]["tablename"]);
                }
                finally
                {
                    // Cleanup runs as admin, because the owner cannot remove the admin's row.
                    admin.Send(HttpMethod.Delete, "api/FileExportBlobTable?" + Keys(seq, "orders", null));
                    admin.Send(HttpMethod.Delete, "api/FileExportBlobTable?" + Keys(seq, "items", null));
                }
            }
        }
    }
}
