/*
 * Exercises the file definitions kept in tb_file through the File controller and the controllers
 * that each show one kind of file, logged in as the admin unless a test logs in someone else.
 * Every test takes its own block of numbers from NewSeq, so rows from other tests and runs do not
 * collide. Each test writes through the API or by direct SQL and asserts on the DidError,
 * ErrorMessage, Message, Model and TotalRows fields of the JSON replies. Each test that adds rows
 * removes them in a finally block. Ok is shared with the settings tests for replies that must not
 * be errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// The file definitions (tb_file) through FileController and the controllers that show one kind of file.
    /// </summary>
    public class FilesDefineFileTests
    {
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");
        /// <summary>
        /// Shared by every caller of NewSeq. xUnit runs test classes in parallel and Random is not
        /// safe for concurrent use, hence the lock.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// A range of 1000 file numbers of its own, and a function number of its own.
        /// </summary>
        internal static long NewSeq()
        {
            lock (random)
            {
                // random.Next(0, 99999) gives r from 0 to 99998, so results run from 900000000 to
                // 999998000 in steps of 1000. For r = 42 the result is 900042000, leaving
                // 900042000 to 900042999 for the test. In the callers, min / 1000 % 100000 gives
                // back 42 as the function number.
                return 900000000L + random.Next(0, 99999) * 1000L;
            }
        }

        internal static void Ok(JObject response)
        {
            // The service's error text is passed as the assertion message, so a failing reply
            // shows its reason.
            Assert.False((bool)response["DidError"], (string)response["ErrorMessage"]);
        }

        private static void Remove(long exec_file_seq)
        {
            // Deleting a number that has no row affects nothing, so cleanup may call this after
            // the test already deleted the row.
            Api.Scalar("DELETE FROM tb_file WHERE exec_file_seq = @p0", exec_file_seq);
        }

        [Fact]
        public void ANewUserDefinesAFileWithAFilterADateFilterAndAReplacementListsScriptsAndDeletesIt()
        {
            long min = NewSeq();
            int func_no = (int)(min / 1000 % 100000);
            string keyword = "K" + min + ".txt";
            using (Api api = Api.Admin())
            {
                // With nothing stored yet in this function's fresh range, the next free number is
                // expected to be the range's start, min itself.
                long seq = (long)api.Send(HttpMethod.Get, "api/File/get_max_exec_file_seq?func_no=" + func_no + "&exec_group=G&min_exec_file_seq=" + min + "&max_exec_file_seq=" + (min + 999))["Model"];
                Assert.Equal(min, seq);
                try
                {
                    Ok(api.Send(HttpMethod.Post, "api/FileFilter", new { exec_file_seq = seq, func_no, exec_group = "G", exec_seq = 1, file_keyword = keyword, file_format_key = "011|C", is_active = true }));
                    // The filter item, date filter and replacement item all hang off the same
                    // exec_file_seq as the definition above.
                    Ok(api.Send(HttpMethod.Post, "api/FileFilterItem", new { exec_file_seq = seq, search_data = "ERR" }));
                    Ok(api.Send(HttpMethod.Post, "api/FileDateFilter", new { exec_file_seq = seq, date_format = "yyyyMMdd", date_start_pos = 5 }));
                    Ok(api.Send(HttpMethod.Post, "api/FileReplaceDataItem", new { exec_file_seq = seq, search_data = ",", replace_data = "|" }));

                    JObject listed = api.Send(HttpMethod.Get, "api/FileFilter?keyword=" + keyword);
                    Assert.Equal(1, (int)listed["TotalRows"]);
                    Assert.Equal("011|C", (string)listed["Model"][0]["file_format_key"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileFilterItem?exec_file_seq=" + seq)["TotalRows"]);
                    // A replacement item is keyed by the file number and its search text, so this
                    // read answers one object, not a list.
                    Assert.Equal("|", (string)api.Send(HttpMethod.Get, "api/FileReplaceDataItem?exec_file_seq=" + seq + "&search_data=,")["Model"]["replace_data"]);

                    string insertSql = (string)api.Send(HttpMethod.Get, "api/File/get_insert_sql?exec_file_seq=" + seq)["Model"];
                    Assert.StartsWith("INSERT INTO tb_file (", insertSql);
                    // The generated script embeds values as quoted literals, which is how the
                    // keyword is found inside it.
                    Assert.Contains("'" + keyword + "'", insertSql);

                    JObject deleted = api.Send(HttpMethod.Delete, "api/FileFilter/" + seq);
                    // Deleting answers with a Message built around the number, not with an error.
                    Assert.Equal("刪除" + seq + "成功", (string)deleted["Message"]);
                    api.Send(HttpMethod.Delete, "api/FileFilterItem?exec_file_seq=" + seq + "&search_data=ERR");
                    api.Send(HttpMethod.Delete, "api/FileDateFilter/" + seq);
                    api.Send(HttpMethod.Delete, "api/FileReplaceDataItem?exec_file_seq=" + seq + "&search_data=,");

                    // Once the definition is gone, asking for its script is an error rather than
                    // an empty reply.
                    JObject missing = api.Send(HttpMethod.Get, "api/File/get_insert_sql?exec_file_seq=" + seq);
                    Assert.True((bool)missing["DidError"]);
                    Assert.Equal("查無資料", (string)missing["ErrorMessage"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileFilter?keyword=" + keyword)["TotalRows"]);
                }
                finally
                {
                    // Runs even when an assertion above failed, so the tb_file row does not
                    // outlive the test.
                    Remove(seq);
                }
            }
        }

        [Theory]
        [InlineData("FileCmd")]
        [InlineData("FileCopy")]
        [InlineData("FileCodePage")]
        [InlineData("FileFilter")]
        [InlineData("FileReplaceData")]
        [InlineData("FileSql")]
        [InlineData("FileManagement")]
        [InlineData("FileManagementAll")]
        public void EachKindOfFileIsMadeReadPatchedPutAndDeleted(string controller)
        {
            // Each case takes a fresh number, so its rows never meet another case's rows.
            long seq = NewSeq();
            string path = "api/" + controller;
            using (Api api = Api.Admin())
            {
                try
                {
                    JObject inserted = api.Send(HttpMethod.Post, path, new { exec_file_seq = seq, func_no = 1, exec_group = "G" + seq, file_keyword = "k.txt", file_proc_key = "018|A", cmd_list = "dir" });
                    Ok(inserted);
                    // creator is absent from the body; the service fills it in from the logged-in
                    // admin.
                    Assert.Equal("ADMIN", (string)inserted["Model"]["creator"]);
                    Assert.Equal("k.txt", (string)api.Send(HttpMethod.Get, path + "/" + seq)["Model"]["file_keyword"]);

                    JObject patched = api.Send(Patch, path + "/" + seq, new { note = "patched" });
                    // PATCH changes only the fields it is sent: note takes the new value while
                    // cmd_list keeps dir from the insert.
                    Assert.Equal("patched", (string)patched["Model"]["note"]);
                    Assert.Equal("dir", (string)patched["Model"]["cmd_list"]);
                    Assert.Contains("\"note\" = 'patched'", (string)api.Send(HttpMethod.Get, "api/File/get_update_sql?exec_file_seq=" + seq)["Model"]);

                    // PUT replaces the whole row from the body. note is absent here, so unlike
                    // after the PATCH it reads back as null below.
                    Ok(api.Send(HttpMethod.Put, path + "/" + seq, new { func_no = 1, exec_group = "G" + seq, file_keyword = "k2.txt", file_proc_key = "018|A" }));
                    JObject read = api.Send(HttpMethod.Get, path + "/" + seq);
                    Assert.Equal("k2.txt", (string)read["Model"]["file_keyword"]);
                    Assert.Equal(JTokenType.Null, read["Model"]["note"].Type);

                    Assert.Equal("刪除" + seq + "成功", (string)api.Send(HttpMethod.Delete, path + "/" + seq)["Message"]);
                    // Reading a deleted row is not an error; Model is simply null.
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, path + "/" + seq)["Model"].Type);
                }
                finally
                {
                    Remove(seq);
                }
            }
        }

        [Fact]
        public void TheNextFileAndExecNumbersFollowTheFunctionTheRangeAndTheGroup()
        {
            long min = NewSeq();
            int func_no = (int)(min / 1000 % 100000);
            string range = "&min_exec_file_seq=" + min + "&max_exec_file_seq=" + (min + 499);
            using (Api api = Api.Admin())
            {
                try
                {
                    // Parameters follow the argument order, giving three rows. min+5 has func_no
                    // and exec_seq 3. min+7 has func_no+1 and exec_seq 7. min+600 has func_no and
                    // exec_seq 9 and lies outside the min..min+499 range.
                    Api.Scalar("INSERT INTO tb_file (exec_file_seq, func_no, exec_group, exec_seq) VALUES (@p0, @p1, 'G', 3), (@p2, @p3, 'G', 7), (@p4, @p1, 'G', 9)",
                        min + 5, func_no, min + 7, func_no + 1, min + 600);
                    // Inside min..min+499 the highest number for func_no in group G is min+5, so
                    // the next is min+6. For func_no+1 the highest is min+7, giving min+8.
                    Assert.Equal(min + 6, (long)api.Send(HttpMethod.Get, "api/File/get_max_exec_file_seq?func_no=" + func_no + "&exec_group=G" + range)["Model"]);
                    Assert.Equal(min + 8, (long)api.Send(HttpMethod.Get, "api/File/get_max_exec_file_seq?func_no=" + (func_no + 1) + "&exec_group=G" + range)["Model"]);
                    // A range holding no rows for the function answers its own lower bound.
                    Assert.Equal(min + 500, (long)api.Send(HttpMethod.Get, "api/File/get_max_exec_file_seq?func_no=" + func_no + "&exec_group=G&min_exec_file_seq=" + (min + 500) + "&max_exec_file_seq=" + (min + 599))["Model"]);
                    // With both bounds empty no range applies. The highest number for func_no is
                    // then min+600, so the answer is min+601.
                    Assert.Equal(min + 601, (long)api.Send(HttpMethod.Get, "api/File/get_max_exec_file_seq?func_no=" + func_no + "&exec_group=G&min_exec_file_seq=&max_exec_file_seq=")["Model"]);

                    // exec_seq is counted per function and group. func_no's G rows hold 3 and 9,
                    // so the next is 10. The 7 belongs to func_no+1, and a group without rows
                    // starts at 1.
                    Assert.Equal(10, (long)api.Send(HttpMethod.Get, "api/File/get_max_exec_seq?func_no=" + func_no + "&exec_group=G")["Model"]);
                    Assert.Equal(1, (long)api.Send(HttpMethod.Get, "api/File/get_max_exec_seq?func_no=" + func_no + "&exec_group=OTHER")["Model"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file WHERE exec_file_seq IN (@p0, @p1, @p2)", min + 5, min + 7, min + 600);
                }
            }
        }

        [Fact]
        public void MissingFilesAnswerNoData()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                // A missing number gets a different reply for each verb. Reading and deleting are
                // not errors, while PATCH, PUT and the update script are. PATCH uses a different
                // error text from PUT and the script.
                JObject read = api.Send(HttpMethod.Get, "api/FileSql/" + seq);
                Assert.False((bool)read["DidError"]);
                Assert.Equal(JTokenType.Null, read["Model"].Type);

                JObject deleted = api.Send(HttpMethod.Delete, "api/File/" + seq);
                Assert.False((bool)deleted["DidError"]);
                Assert.Equal("查無資料", (string)deleted["Message"]);

                JObject patched = api.Send(Patch, "api/FileCopy/" + seq, new { note = "x" });
                Assert.True((bool)patched["DidError"]);
                Assert.Equal("查無資料異常", (string)patched["ErrorMessage"]);

                JObject put = api.Send(HttpMethod.Put, "api/FileCodePage/" + seq, new { note = "x" });
                Assert.True((bool)put["DidError"]);
                Assert.Equal("查無資料", (string)put["ErrorMessage"]);

                JObject script = api.Send(HttpMethod.Get, "api/File/get_update_sql?exec_file_seq=" + seq);
                Assert.True((bool)script["DidError"]);
                Assert.Equal("查無資料", (string)script["ErrorMessage"]);
            }
        }

        [Fact]
        public void EachFileListSearchesItsOwnFieldsAndFileManagementKeepsDirectoriesApart()
        {
            long seq = NewSeq();
            // A random group keeps the group-filtered counts below limited to this test's two
            // rows.
            string group = "G" + Guid.NewGuid().ToString("N").Substring(0, 12);
            using (Api api = Api.Admin())
            {
                try
                {
                    Ok(api.Send(HttpMethod.Post, "api/FileManagementAll", new { exec_file_seq = seq, func_no = 1, exec_group = group, file_keyword = "kw" + seq, file_proc_key = "018|A", file_func_proc_key = "060|UTF8" }));
                    // This second row, with file_proc_key 076|D, is the one the directory listing
                    // returns below. The first row carries the 060|UTF8 code searched in the
                    // code-page list.
                    Ok(api.Send(HttpMethod.Post, "api/FileManagementAll", new { exec_file_seq = seq + 1, func_no = 1, exec_group = group, file_keyword = "dir" + seq, file_proc_key = "076|D" }));

                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/FileManagementAll?exec_group=" + group)["TotalRows"]);
                    JObject files = api.Send(HttpMethod.Get, "api/FileManagement?exec_group=" + group);
                    // Without is_directory, the FileManagement list leaves out the 076|D row that
                    // FileManagementAll counts.
                    Assert.Equal(seq, (long)files["Model"].Single()["exec_file_seq"]);
                    JObject directories = api.Send(HttpMethod.Get, "api/FileManagement?exec_group=" + group + "&is_directory=true");
                    Assert.Equal(seq + 1, (long)directories["Model"].Single()["exec_file_seq"]);

                    // the command list does not search the file keyword; the others do, and every list finds the number
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileCmd?keyword=kw" + seq)["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileCopy?keyword=kw" + seq)["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileCmd?keyword=" + seq)["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileCodePage?exec_group=" + group + "&keyword=060|UTF8")["TotalRows"]);
                    // The group filter applies together with the keyword, so a matching keyword in
                    // another group counts nothing.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileSql?exec_group=OTHER&keyword=kw" + seq)["TotalRows"]);
                }
                finally
                {
                    Remove(seq);
                    Remove(seq + 1);
                }
            }
        }

        [Fact]
        public void TheCodeListsAnswerTheFileProcessAndFileFormatCodes()
        {
            using (Api api = Api.Admin())
            {
                JObject procs = api.Send(HttpMethod.Get, "api/FileCodePage/get_file_func_proc");
                // The list holds only code_type 060 entries, one of them 060|UTF8. TotalRows
                // equals the number of entries returned, so the list comes back whole.
                Assert.Contains("060|UTF8", procs["Model"].Select(c => (string)c["code_key"]));
                Assert.All(procs["Model"], c => Assert.Equal("060", (string)c["code_type"]));
                Assert.Equal(procs["Model"].Count(), (int)procs["TotalRows"]);

                // All three controllers are expected to answer a format list made only of
                // code_type 011 entries.
                foreach (string controller in new[] { "FileCodePage", "FileFilter", "FileReplaceData" })
                {
                    JObject formats = api.Send(HttpMethod.Get, "api/" + controller + "/get_file_format");
                    Assert.Contains("011|UTF8", formats["Model"].Select(c => (string)c["code_key"]));
                    Assert.All(formats["Model"], c => Assert.Equal("011", (string)c["code_type"]));
                }
            }
        }

        [Fact]
        public void AUserWithoutBatchPermissionIsRefusedAndAnOwnerKeepsToTheirOwnFiles()
        {
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            string stranger = "T" + suffix, owner = "O" + suffix, role = "R" + suffix;
            long seq = NewSeq();
            using (Api admin = Api.Admin())
            using (Api strangerApi = new Api())
            using (Api ownerApi = new Api())
            {
                try
                {
                    // Both users are written straight into tb_user. Only the owner gets a role,
                    // which grants Batch, EditBatch and Owner.
                    Api.Scalar("INSERT INTO tb_user (\"userName\", password) VALUES (@p0, 'p'), (@p1, 'p')", stranger, owner);
                    Api.Scalar("INSERT INTO tb_user_role (\"userName\", \"roleName\") VALUES (@p0, @p1)", owner, role);
                    Api.Scalar("INSERT INTO tb_rolename_permission (\"RoleName\", permission_no) VALUES (@p0, 'Batch'), (@p0, 'EditBatch'), (@p0, 'Owner')", role);
                    Ok(strangerApi.Login(stranger, "p"));
                    Ok(ownerApi.Login(owner, "p"));

                    // Having no role, the stranger is refused with the same text on each listed
                    // read and on the delete below.
                    foreach (string path in new[] { "api/FileFilter", "api/File/get_max_exec_seq?func_no=1&exec_group=G", "api/FileColumnMapping", "api/FileLoop/get_max_exec_seq?exec_file_seq=1" })
                    {
                        JObject refused = strangerApi.Send(HttpMethod.Get, path);
                        Assert.True((bool)refused["DidError"], path);
                        Assert.Equal("無權限執行", (string)refused["ErrorMessage"]);
                    }
                    Assert.Equal("無權限執行", (string)strangerApi.Send(HttpMethod.Delete, "api/File/" + seq)["ErrorMessage"]);

                    Ok(admin.Send(HttpMethod.Post, "api/FileSql", new { exec_file_seq = seq, func_no = 1, exec_group = "G" + seq }));
                    Ok(ownerApi.Send(HttpMethod.Post, "api/FileSql", new { exec_file_seq = seq + 1, func_no = 1, exec_group = "G" + seq }));
                    JObject listed = ownerApi.Send(HttpMethod.Get, "api/FileSql?exec_group=G" + seq);
                    Assert.Equal(seq + 1, (long)listed["Model"].Single()["exec_file_seq"]);
                    // The admin's row is hidden from the owner. Reading it gives a null Model and
                    // PUT fails as for a missing row, though the admin still counts both rows.
                    Assert.Equal(JTokenType.Null, ownerApi.Send(HttpMethod.Get, "api/FileSql/" + seq)["Model"].Type);
                    JObject put = ownerApi.Send(HttpMethod.Put, "api/FileSql/" + seq, new { func_no = 1, exec_group = "mine" });
                    Assert.True((bool)put["DidError"]);
                    Assert.Equal("查無資料異常", (string)put["ErrorMessage"]);
                    Assert.Equal(2, (int)admin.Send(HttpMethod.Get, "api/FileSql?exec_group=G" + seq)["TotalRows"]);
                }
                finally
                {
                    // Removes everything the test added, file rows included, whether or not the
                    // assertions passed.
                    Remove(seq);
                    Remove(seq + 1);
                    Api.Scalar("DELETE FROM tb_rolename_permission WHERE \"RoleName\" = @p0", role);
                    Api.Scalar("DELETE FROM tb_user_role WHERE \"userName\" = @p0", owner);
                    Api.Scalar("DELETE FROM tb_user WHERE \"userName\" IN (@p0, @p1)", stranger, owner);
                }
            }
        }
    }
}
