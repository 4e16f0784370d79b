/*
 * Exercises the settings stored beside a file definition. Each setting is keyed by the file's
 * exec_file_seq, and item lists add a second key column. Most kinds run through
 * MakeReadPatchScriptPutDelete, which takes one row through insert, read, PATCH, both generated
 * scripts, PUT and delete. The two theories only build the body, key and script paths each
 * controller expects. The remaining tests insert rows by SQL or through the API and check list
 * filters, fields joined from tb_file, numbering and controllers that share a table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// The settings kept beside a file definition: processes and their items, loops, dependencies, date filters,
    /// filter and replacement items, extensions, processed exec groups and SQL, column mappings.
    /// </summary>
    public class FilesDefineSettingTests
    {
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");

        /// <summary>
        /// Makes the row, reads it, patches one field, reads its scripts, puts the body back, deletes it.
        /// </summary>
        private static void MakeReadPatchScriptPutDelete(string controller, string key, object body, string field, string insertSqlPath, string updateSqlPath)
        {
            using (Api api = Api.Admin())
            {
                // key is either /seq or a query string such as ?exec_file_seq=900042000&text1=A,
                // so path addresses one row for both kinds of controller.
                string path = "api/" + controller + key;
                try
                {
                    JObject inserted = api.Send(HttpMethod.Post, "api/" + controller, body);
                    FilesDefineFileTests.Ok(inserted);
                    Assert.Equal("ADMIN", (string)inserted["Model"]["creator"]);
                    // The service sets creator from the admin login, both in the insert reply and
                    // in the stored row.
                    Assert.Equal("ADMIN", (string)api.Send(HttpMethod.Get, path)["Model"]["creator"]);

                    // A dictionary is sent because the field name is known only at run time, while
                    // an anonymous type needs it at compile time.
                    JObject patched = api.Send(Patch, path, new Dictionary<string, object> { { field, "patched" } });
                    FilesDefineFileTests.Ok(patched);
                    Assert.Equal("patched", (string)patched["Model"][field]);
                    // Both scripts are generated from the stored row, so both show the patched
                    // value. The update script quotes the column name as an identifier.
                    Assert.Contains("'patched'", (string)api.Send(HttpMethod.Get, insertSqlPath)["Model"]);
                    Assert.Contains("\"" + field + "\" = 'patched'", (string)api.Send(HttpMethod.Get, updateSqlPath)["Model"]);

                    // Putting the original body back replaces the row, so the field reads first
                    // again rather than patched.
                    FilesDefineFileTests.Ok(api.Send(HttpMethod.Put, path, body));
                    Assert.NotEqual("patched", (string)api.Send(HttpMethod.Get, path)["Model"][field]);
                }
                finally
                {
                    // Deleting in finally removes the row even when an assertion above failed. The
                    // reply's Message is expected to end with 成功.
                    JObject deleted = api.Send(HttpMethod.Delete, path);
                    FilesDefineFileTests.Ok(deleted);
                    Assert.EndsWith("成功", (string)deleted["Message"]);
                }
                // Reached only when the try block completed. The row is gone by then, so reading
                // it answers a null Model.
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, path)["Model"].Type);
            }
        }

        [Theory]
        [InlineData("FileProc", "proc_type", "api/FileProc/get_insert_sql?exec_file_seq={0}", "api/FileProc/get_update_sql?exec_file_seq={0}")]
        [InlineData("FileDateFilter", "date_format", "api/FileDateFilter/get_insert_sql/{0}", "api/FileDateFilter/get_update_sql/{0}")]
        [InlineData("FileExtension", "fail_file_proc_key", "api/FileExtension/get_insert_sql?exec_file_seq={0}", "api/FileExtension/get_update_sql?exec_file_seq={0}")]
        [InlineData("FileManagementExtension", "fail_file_proc_key", "api/tb_file_ext_set/get_insert_sql/{0}", "api/tb_file_ext_set/get_update_sql?exec_file_seq={0}")]
        [InlineData("FileProcessedExecGroup", "ssis_program_set_no", "api/FileProcessedExecGroup/get_insert_sql/{0}", "api/FileProcessedExecGroup/get_update_sql/{0}")]
        [InlineData("FileProcessedSQL", "sql_statement", "api/FileProcessedSQL/get_insert_sql/{0}", "api/FileProcessedSQL/get_update_sql/{0}")]
        public void EachSettingOfAFileIsMadeReadPatchedScriptedPutAndDeleted(string controller, string field, string insertSqlPath, string updateSqlPath)
        {
            long seq = FilesDefineFileTests.NewSeq();
            // These settings are keyed by the file number alone, so the body needs only that
            // number and the field under test, set to first.
            var body = new Dictionary<string, object> { { "exec_file_seq", seq }, { field, "first" } };
            // For FileDateFilter and seq 900042000 the path is api/FileDateFilter/900042000, and
            // the scripts come from api/FileDateFilter/get_insert_sql/900042000 and its update
            // counterpart. FileManagementExtension reads its scripts through the tb_file_ext_set
            // routes instead.
            MakeReadPatchScriptPutDelete(controller, "/" + seq, body, field, string.Format(insertSqlPath, seq), string.Format(updateSqlPath, seq));
        }

        [Theory]
        [InlineData("FileProcItem", "text1", "text2", "api/FileProcItem/get_{1}_sql?exec_file_seq={0}&text1=A")]
        [InlineData("FileFilterItem", "search_data", "note", "api/FileFilterItem/get_{1}_sql?exec_file_seq={0}&search_data=A")]
        [InlineData("FileReplaceDataItem", "search_data", "replace_data", "api/FileReplaceDataItem/get_{1}_sql?exec_file_seq={0}&search_data=A")]
        [InlineData("FileDepend", "exec_file_depend_seq", "depend_filename", "api/tb_file_depend_set/get_{1}_sql?exec_file_seq={0}&exec_file_depend_seq=7")]
        public void EachItemOfAFileIsMadeReadPatchedScriptedPutAndDeleted(string controller, string itemKey, string field, string scriptPath)
        {
            long seq = FilesDefineFileTests.NewSeq();
            // exec_file_depend_seq is a number, so FileDepend's item key is 7, while the others
            // use the text A. The cast gives the two branches the common type object.
            object itemValue = itemKey == "exec_file_depend_seq" ? (object)7 : "A";
            var body = new Dictionary<string, object> { { "exec_file_seq", seq }, { itemKey, itemValue }, { field, "first" } };
            // The key joins both parts as a query string, for example
            // ?exec_file_seq=900042000&exec_file_depend_seq=7. The {1} in scriptPath becomes
            // insert or update.
            MakeReadPatchScriptPutDelete(controller, "?exec_file_seq=" + seq + "&" + itemKey + "=" + itemValue, body, field,
                string.Format(scriptPath, seq, "insert"), string.Format(scriptPath, seq, "update"));
        }

        [Fact]
        public void ItemListsKeepToTheirFileAndSearchTheirOwnFields()
        {
            long seq = FilesDefineFileTests.NewSeq();
            using (Api api = Api.Admin())
            {
                try
                {
                    // Two filter items belong to seq and a third, with the same text, to seq + 1.
                    // The list for seq must leave the third out.
                    Api.Scalar("INSERT INTO tb_file_filter_item (exec_file_seq, search_data) VALUES (@p0, 'ERROR'), (@p0, 'WARN'), (@p1, 'ERROR')", seq, seq + 1);
                    Api.Scalar("INSERT INTO tb_file_replace_data_item (exec_file_seq, search_data, replace_data) VALUES (@p0, 'a', 'x1'), (@p0, 'b1', 'y')", seq);
                    Api.Scalar("INSERT INTO tb_file_proc_item (exec_file_seq, text1, text2) VALUES (@p0, 'a', 'left'), (@p0, 'b', 'right')", seq);

                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/FileFilterItem?exec_file_seq=" + seq)["TotalRows"]);
                    // keyword matches inside search_data: AR occurs in WARN but not in ERROR.
                    Assert.Equal("WARN", (string)api.Send(HttpMethod.Get, "api/FileFilterItem?exec_file_seq=" + seq + "&keyword=AR")["Model"].Single()["search_data"]);
                    // For replacement items the keyword searches both columns: 1 matches b1 in
                    // search_data and x1 in replace_data. x matches only row a, through x1.
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/FileReplaceDataItem?exec_file_seq=" + seq + "&keyword=1")["TotalRows"]);
                    Assert.Equal("a", (string)api.Send(HttpMethod.Get, "api/FileReplaceDataItem?exec_file_seq=" + seq + "&keyword=x")["Model"].Single()["search_data"]);
                    // text2 is matched inside the value, so igh finds right but not left.
                    Assert.Equal("b", (string)api.Send(HttpMethod.Get, "api/FileProcItem?exec_file_seq=" + seq + "&text2=igh")["Model"].Single()["text1"]);
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/FileProcItem?exec_file_seq=" + seq)["TotalRows"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_filter_item WHERE exec_file_seq IN (@p0, @p1)", seq, seq + 1);
                    Api.Scalar("DELETE FROM tb_file_replace_data_item WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_file_proc_item WHERE exec_file_seq = @p0", seq);
                }
            }
        }

        [Fact]
        public void ADependencyShowsTheDependedFilesKeywordAndIsFoundByNumberOrName()
        {
            long seq = FilesDefineFileTests.NewSeq();
            using (Api api = Api.Admin())
            {
                try
                {
                    // Only seq + 1 gets a tb_file row. seq + 2 has none, which shows how the list
                    // reports a dependency on an undefined file.
                    Api.Scalar("INSERT INTO tb_file (exec_file_seq, func_no, file_keyword) VALUES (@p0, 1, 'before.txt')", seq + 1);
                    FilesDefineFileTests.Ok(api.Send(HttpMethod.Post, "api/FileDepend", new { exec_file_seq = seq, exec_file_depend_seq = seq + 1, depend_filename = "one" }));
                    FilesDefineFileTests.Ok(api.Send(HttpMethod.Post, "api/FileDepend", new { exec_file_seq = seq, exec_file_depend_seq = seq + 2, depend_filename = "two" }));

                    JObject all = api.Send(HttpMethod.Get, "api/FileDepend?exec_file_seq=" + seq);
                    // depend_file_keyword comes from the depended file's tb_file row, so it is
                    // null for seq + 2. The seq + 1 dependency comes back first.
                    Assert.Equal(new[] { "before.txt", null }, all["Model"].Select(d => (string)d["depend_file_keyword"]));
                    // keyword finds a dependency by its number, by its depended file's keyword, or
                    // by part of depend_filename, as these three lookups show.
                    Assert.Equal(seq + 2, (long)api.Send(HttpMethod.Get, "api/FileDepend?exec_file_seq=" + seq + "&keyword=" + (seq + 2))["Model"].Single()["exec_file_depend_seq"]);
                    Assert.Equal(seq + 1, (long)api.Send(HttpMethod.Get, "api/FileDepend?exec_file_seq=" + seq + "&keyword=before")["Model"].Single()["exec_file_depend_seq"]);
                    Assert.Equal(seq + 2, (long)api.Send(HttpMethod.Get, "api/FileDepend?exec_file_seq=" + seq + "&keyword=tw")["Model"].Single()["exec_file_depend_seq"]);
                    Assert.Equal("before.txt", (string)api.Send(HttpMethod.Get, "api/FileDepend?exec_file_seq=" + seq + "&exec_file_depend_seq=" + (seq + 1))["Model"]["depend_file_keyword"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_depend_set WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_file WHERE exec_file_seq = @p0", seq + 1);
                }
            }
        }

        [Fact]
        public void LoopsNumberTheirStepsPerFileFillEmptyVariablesAndAreScripted()
        {
            long seq = FilesDefineFileTests.NewSeq();
            // seq % 100000000 + 1 keeps loop_seq within int range; for seq 900042000 it is 42001.
            int loop_seq = (int)(seq % 100000000) + 1;
            using (Api api = Api.Admin())
            {
                try
                {
                    // A file with no loop steps starts numbering at 1. After one insert the next
                    // is 2, while seq + 1 still answers 1, so numbering is per file.
                    Assert.Equal(1, (long)api.Send(HttpMethod.Get, "api/FileLoop/get_max_exec_seq?exec_file_seq=" + seq)["Model"]);
                    JObject inserted = api.Send(HttpMethod.Post, "api/FileLoop", new { loop_seq, exec_file_seq = seq, exec_seq = 1, lc01 = "2026" });
                    FilesDefineFileTests.Ok(inserted);
                    // Loop variables left out of the body come back as empty strings, not null.
                    Assert.Equal("", (string)inserted["Model"]["lc02"]);
                    Assert.Equal(2, (long)api.Send(HttpMethod.Get, "api/FileLoop/get_max_exec_seq?exec_file_seq=" + seq)["Model"]);
                    Assert.Equal(1, (long)api.Send(HttpMethod.Get, "api/FileLoop/get_max_exec_seq?exec_file_seq=" + (seq + 1))["Model"]);

                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileLoop?exec_file_seq=" + seq + "&keyword=202")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileLoop?exec_file_seq=" + seq + "&keyword=nothing")["TotalRows"]);
                    Assert.Equal("x", (string)api.Send(Patch, "api/FileLoop/" + loop_seq, new { lc03 = "x" })["Model"]["lc03"]);
                    JObject put = api.Send(HttpMethod.Put, "api/FileLoop/" + loop_seq, new { exec_file_seq = seq, exec_seq = 1, lc01 = "2027" });
                    // PUT replaces the row. lc03 was set to x by the PATCH but is missing from
                    // this body, so it is empty again.
                    Assert.Equal("", (string)put["Model"]["lc03"]);

                    Assert.Contains("'2027'", (string)api.Send(HttpMethod.Get, "api/FileLoop/get_insert_sql/" + loop_seq)["Model"]);
                    // The update script targets the row by its quoted loop_seq column and ends
                    // with a semicolon.
                    Assert.EndsWith("WHERE \"loop_seq\" = " + loop_seq + ";", (string)api.Send(HttpMethod.Get, "api/FileLoop/get_update_sql/" + loop_seq)["Model"]);
                    Assert.EndsWith("成功", (string)api.Send(HttpMethod.Delete, "api/FileLoop/" + loop_seq)["Message"]);
                    // A second delete of the same row is not an error, and Message carries the
                    // missing-row text.
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/FileLoop/" + loop_seq)["Message"]);
                }
                finally
                {
                    // Removes rows by file number rather than by loop_seq, so the step is removed
                    // even if the test stopped before its own delete.
                    Api.Scalar("DELETE FROM tb_file_loop WHERE exec_file_seq = @p0", seq);
                }
            }
        }

        [Fact]
        public void BothExtensionControllersShareTheRowOfTbFileExtSet()
        {
            long seq = FilesDefineFileTests.NewSeq();
            using (Api api = Api.Admin())
            {
                try
                {
                    FilesDefineFileTests.Ok(api.Send(HttpMethod.Post, "api/FileExtension", new { exec_file_seq = seq, is_check = true, fail_file_proc_key = "018|F" }));
                    // FileManagementExtension reads the very row FileExtension wrote, since both
                    // work on tb_file_ext_set.
                    Assert.Equal("018|F", (string)api.Send(HttpMethod.Get, "api/FileManagementExtension/" + seq)["Model"]["fail_file_proc_key"]);
                    // A second insert for the same exec_file_seq, made through the other
                    // controller, is refused with DidError and a Message naming the number.
                    JObject twice = api.Send(HttpMethod.Post, "api/FileManagementExtension", new { exec_file_seq = seq });
                    Assert.True((bool)twice["DidError"]);
                    Assert.Equal("新增" + seq + "失敗", (string)twice["Message"]);
                    Assert.StartsWith("INSERT INTO tb_file_ext_set (", (string)api.Send(HttpMethod.Get, "api/tb_file_ext_set/get_insert_sql/" + seq)["Model"]);
                    FilesDefineFileTests.Ok(api.Send(HttpMethod.Delete, "api/FileManagementExtension/" + seq));
                    // After one controller deletes the row, the other finds nothing to delete.
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/FileExtension/" + seq)["Message"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_ext_set WHERE exec_file_seq = @p0", seq);
                }
            }
        }

        [Fact]
        public void ProcessedSqlShowsItsFilesGroupAndKeywordAndProcessedGroupsFilterByProgramSet()
        {
            long seq = FilesDefineFileTests.NewSeq();
            using (Api api = Api.Admin())
            {
                try
                {
                    Api.Scalar("INSERT INTO tb_file (exec_file_seq, func_no, exec_group, file_keyword) VALUES (@p0, 1, 'GRP', 'in.csv')", seq);
                    // The tb_file row is written first, so the processed-SQL read can show that
                    // file's exec_group and file_keyword.
                    FilesDefineFileTests.Ok(api.Send(HttpMethod.Post, "api/FileProcessedSQL", new { exec_file_seq = seq, sql_statement = "EXEC sp_" + seq }));
                    JObject read = api.Send(HttpMethod.Get, "api/FileProcessedSQL/" + seq);
                    Assert.Equal("GRP", (string)read["Model"]["exec_group"]);
                    Assert.Equal("in.csv", (string)read["Model"]["file_keyword"]);
                    // sql_statement filters by containment: sp_ plus the number matches EXEC sp_
                    // plus the number.
                    Assert.Equal(seq, (long)api.Send(HttpMethod.Get, "api/FileProcessedSQL?sql_statement=sp_" + seq)["Model"].Single()["exec_file_seq"]);

                    FilesDefineFileTests.Ok(api.Send(HttpMethod.Post, "api/FileProcessedExecGroup", new { exec_file_seq = seq, exec_group = "GRP", ssis_program_set_no = "PS" + seq }));
                    // ssis_program_set_no also filters by containment, so S plus the number
                    // matches PS plus the number. Adding another exec_file_seq narrows the list to
                    // nothing, which shows that the filters combine.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileProcessedExecGroup?ssis_program_set_no=S" + seq)["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileProcessedExecGroup?exec_file_seq=" + (seq + 1) + "&ssis_program_set_no=S" + seq)["TotalRows"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_processed_sql WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_file_processed_exec_group WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_file WHERE exec_file_seq = @p0", seq);
                }
            }
        }

        [Fact]
        public void ColumnMappingsAreListedNewestKeyFirstFilteredReadAndChanged()
        {
            // A schema name built from NewSeq keeps this test's mappings apart from any others in
            // the table.
            string schema = "S" + FilesDefineFileTests.NewSeq();
            // key leaves columnname last and empty, so appending a column name addresses one
            // mapping.
            string key = "?schemaname=" + schema + "&tablename=T&columnname=";
            using (Api api = Api.Admin())
            {
                try
                {
                    Api.Scalar("INSERT INTO tb_file_column_mapping (schemaname, tablename, columnname, file_column_name) VALUES (@p0, 'T', 'amount', 'AMT'), (@p0, 'T', 'name', 'NM'), (@p0, 'U', 'name', 'NM')", schema);
                    JObject listed = api.Send(HttpMethod.Get, "api/FileColumnMapping?schemaname=" + schema + "&tablename=T");
                    // tablename leaves out the U table's row. name is listed before amount, the
                    // reverse of their insert order.
                    Assert.Equal(new[] { "name", "amount" }, listed["Model"].Select(m => (string)m["columnname"]));
                    // columnname matches inside the value across both tables, and mou occurs only
                    // in amount.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileColumnMapping?schemaname=" + schema + "&columnname=mou")["TotalRows"]);
                    Assert.Equal("AMT", (string)api.Send(HttpMethod.Get, "api/FileColumnMapping" + key + "amount")["Model"]["file_column_name"]);

                    Assert.Equal("AM2", (string)api.Send(Patch, "api/FileColumnMapping" + key + "amount", new { file_column_name = "AM2" })["Model"]["file_column_name"]);
                    FilesDefineFileTests.Ok(api.Send(HttpMethod.Put, "api/FileColumnMapping" + key + "name", new { file_column_name = "NM2" }));
                    Assert.Equal("NM2", (string)api.Send(HttpMethod.Get, "api/FileColumnMapping" + key + "name")["Model"]["file_column_name"]);

                    // Patching a mapping that does not exist is an error carrying the missing-row
                    // text.
                    JObject missing = api.Send(Patch, "api/FileColumnMapping" + key + "none", new { file_column_name = "X" });
                    Assert.True((bool)missing["DidError"]);
                    Assert.Equal("查無資料異常", (string)missing["ErrorMessage"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_column_mapping WHERE schemaname = @p0", schema);
                }
            }
        }
    }
}
