/*
 * Checks several zip-related routes through the web API as admin: zip lists and how the next free
 * zip number is chosen, zip source groups keyed by zip number plus group, the files an unzip step
 * names, plain and looped zip and unzip passwords, and the zip execution log. Most tests create
 * rows, check listings, filters, messages and generated SQL scripts, and then delete the rows,
 * often in finally blocks. Keys come from FilesTransferExtensionTests.NewSeq, from Random draws in
 * 1000000 to 1999999, or from eight hex characters of a new GUID. The log test writes its rows
 * directly with Api.Scalar, checks that a user set up through FilesTransferHttpTests.User is
 * refused, and removes everything directly afterwards.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// Zip lists and their next number, zip sources, the files an unzip step takes, passwords and the zip execution log.
    /// </summary>
    public class FilesTransferZipTests
    {
        [Fact]
        public void TheNextZipNumberFollowsTheGroupUnlessTaken()
        {
            // The group is "Z" plus the first eight hex characters of a GUID, and the second group
            // is that name with "B" added.
            string group = "Z" + Guid.NewGuid().ToString("N").Substring(0, 8), other = group + "B";
            using (Api api = Api.Admin())
            {
                long first = (long)api.Send(HttpMethod.Get, "api/FileZipList/get_max_zip_seq?exec_group=" + group)["Model"];
                // For a group with no zip lists, the next number equals the highest zip_seq in the
                // whole table plus one, for example 41 when the highest is 40. The coalesce makes
                // it 1 on an empty table.
                Assert.Equal(Convert.ToInt64(Api.Scalar("SELECT coalesce(max(zip_seq), 0) + 1 FROM tb_file_zip_list")), first);
                try
                {
                    JObject inserted = api.Send(HttpMethod.Post, "api/FileZipList", new { zip_seq = first, zip_filename = group + ".zip", exec_group = group, is_active = true });
                    Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                    JObject next = api.Send(HttpMethod.Get, "api/FileZipList/get_max_zip_seq?exec_group=" + group);
                    // Once the group holds its first number, its next number is that number plus
                    // one, and the message embeds the number.
                    Assert.Equal(first + 1, (long)next["Model"]);
                    Assert.Equal("取得壓縮序號" + (first + 1) + "成功", (string)next["Message"]);

                    // another group takes that number: the group's next one jumps past every number in use
                    api.Send(HttpMethod.Post, "api/FileZipList", new { zip_seq = first + 1, zip_filename = other + ".zip", exec_group = other });
                    // Worked through: with first = 41, the group holds 41 and the other group
                    // takes 42, so the group's next number is 43 rather than 42.
                    Assert.Equal(first + 2, (long)api.Send(HttpMethod.Get, "api/FileZipList/get_max_zip_seq?exec_group=" + group)["Model"]);

                    // The keyword is matched against zip_filename, and Single requires exactly one
                    // hit.
                    Assert.Equal(group + ".zip", (string)api.Send(HttpMethod.Get, "api/FileZipList?keyword=" + group + ".zip")["Model"].Single()["zip_filename"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileZipList?exec_group=" + other)["TotalRows"]);
                    Assert.StartsWith("INSERT INTO tb_file_zip_list (", (string)api.Send(HttpMethod.Get, "api/FileZipList/get_insert_sql/" + first)["Model"]);
                }
                finally
                {
                    // Both numbers are deleted even if the second insert never happened; the
                    // answers are not checked.
                    api.Send(HttpMethod.Delete, "api/FileZipList/" + first);
                    api.Send(HttpMethod.Delete, "api/FileZipList/" + (first + 1));
                }
                // Reading a deleted zip number is not an error: Model is null, DidError is false
                // and the message is the plain no-data one.
                JObject missing = api.Send(HttpMethod.Get, "api/FileZipList/" + first);
                Assert.False((bool)missing["DidError"]);
                Assert.Equal(JTokenType.Null, missing["Model"].Type);
                Assert.Equal("查詢無資料", (string)missing["Message"]);
            }
        }

        [Fact]
        public void AZipTakesItsSourceGroupsByZipNumberAndGroup()
        {
            // Random.Next excludes its upper bound, so zip_seq falls in 1000000 to 1999999.
            int zip_seq = new Random().Next(1000000, 2000000);
            using (Api api = Api.Admin())
            {
                api.Send(HttpMethod.Post, "api/FileZip", new { zip_seq, src_exec_group = "SRC_A" });
                // Rows are keyed by zip_seq plus src_exec_group, and the success message joins the
                // two with a hyphen, for example "1234567-SRC_B".
                JObject inserted = api.Send(HttpMethod.Post, "api/FileZip", new { zip_seq, src_exec_group = "SRC_B" });
                Assert.Equal("新增" + zip_seq + "-SRC_B成功", (string)inserted["Message"]);
                try
                {
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/FileZip?zip_seq=" + zip_seq)["TotalRows"]);
                    // "_B" as a keyword matches only SRC_B among the two source groups.
                    Assert.Equal("SRC_B", (string)api.Send(HttpMethod.Get, "api/FileZip?zip_seq=" + zip_seq + "&keyword=_B")["Model"].Single()["src_exec_group"]);
                    // When both key parts are given, Model is indexed as a single row rather than
                    // a list, and creator holds the admin login name in upper case.
                    Assert.Equal("ADMIN", (string)api.Send(HttpMethod.Get, "api/FileZip?zip_seq=" + zip_seq + "&src_exec_group=SRC_A")["Model"]["creator"]);
                    // The update script quotes column names in double quotes and the group as a
                    // string literal, and ends its WHERE clause with both key parts.
                    Assert.EndsWith("WHERE \"zip_seq\" = " + zip_seq + " AND \"src_exec_group\" = 'SRC_A';",
                        (string)api.Send(HttpMethod.Get, "api/FileZip/get_update_sql?zip_seq=" + zip_seq + "&src_exec_group=SRC_A")["Model"]);
                }
                finally
                {
                    api.Send(HttpMethod.Delete, "api/FileZip?zip_seq=" + zip_seq + "&src_exec_group=SRC_A");
                    api.Send(HttpMethod.Delete, "api/FileZip?zip_seq=" + zip_seq + "&src_exec_group=SRC_B");
                }
                // A second delete of the same pair answers with the plain no-data message.
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/FileZip?zip_seq=" + zip_seq + "&src_exec_group=SRC_A")["Message"]);
            }
        }

        [Fact]
        public void AnUnzipStepNamesTheFilesItTakes()
        {
            long seq = FilesTransferExtensionTests.NewSeq();
            using (Api api = Api.Admin())
            {
                // Both rows share the step number and differ only by unzip_filename, which is the
                // second key part. The second row is posted without a file_path.
                api.Send(HttpMethod.Post, "api/FileUnZipSpc", new { exec_file_seq = seq, unzip_filename = "a.csv", file_path = "/in" });
                api.Send(HttpMethod.Post, "api/FileUnZipSpc", new { exec_file_seq = seq, unzip_filename = "b.csv" });
                Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/FileUnZipSpc?exec_file_seq=" + seq)["TotalRows"]);
                Assert.Equal("/in", (string)api.Send(HttpMethod.Get, "api/FileUnZipSpc?exec_file_seq=" + seq + "&unzip_filename=a.csv")["Model"]["file_path"]);

                // The PATCH addresses one file by both key parts and changes only its path.
                JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileUnZipSpc?exec_file_seq=" + seq + "&unzip_filename=b.csv", new { file_path = "/b" });
                Assert.False((bool)patched["DidError"], (string)patched["ErrorMessage"]);
                // This script is read through the tb_file_unzip_set route rather than
                // FileUnZipSpc, and it carries the patched path.
                Assert.Contains("'/b'", (string)api.Send(HttpMethod.Get, "api/tb_file_unzip_set/get_insert_sql?exec_file_seq=" + seq + "&unzip_filename=b.csv")["Model"]);

                api.Send(HttpMethod.Delete, "api/FileUnZipSpc?exec_file_seq=" + seq + "&unzip_filename=a.csv");
                api.Send(HttpMethod.Delete, "api/FileUnZipSpc?exec_file_seq=" + seq + "&unzip_filename=b.csv");
                // The count is read straight from the table, so it confirms that both API deletes
                // removed their rows.
                Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_file_unzip_set WHERE exec_file_seq = @p0", seq));
            }
        }

        [Fact]
        public void PasswordsAreKeptAsGivenAndScripted()
        {
            long seq = FilesTransferExtensionTests.NewSeq();
            int zip_seq = new Random().Next(1000000, 2000000);
            using (Api api = Api.Admin())
            {
                // The password contains a semicolon, an at sign and a single quote, and the
                // read-back shows it is stored exactly as given.
                JObject zipPwd = api.Send(HttpMethod.Post, "api/ZipFilePwd", new { zip_seq, pwd = "z;p@ss'1" });
                Assert.False((bool)zipPwd["DidError"], (string)zipPwd["ErrorMessage"]);
                Assert.Equal("z;p@ss'1", (string)api.Send(HttpMethod.Get, "api/ZipFilePwd/" + zip_seq)["Model"]["pwd"]);
                // In the insert script the single quote is doubled, the SQL escape for a quote
                // inside a string literal.
                Assert.Contains("'z;p@ss''1'", (string)api.Send(HttpMethod.Get, "api/ZipFilePwd/get_insert_sql/" + zip_seq)["Model"]);

                api.Send(HttpMethod.Post, "api/UnzipFilePwd", new { exec_file_seq = seq, pwd = "u1" });
                // The PUT body carries only pwd, and the new value is checked directly in
                // tb_unzip_file_pwd.
                api.Send(HttpMethod.Put, "api/UnzipFilePwd/" + seq, new { pwd = "u2" });
                Assert.Equal("u2", (string)Api.Scalar("SELECT pwd FROM tb_unzip_file_pwd WHERE exec_file_seq = @p0", seq));
                Assert.Contains("\"pwd\" = 'u2'", (string)api.Send(HttpMethod.Get, "api/UnzipFilePwd/get_update_sql/" + seq)["Model"]);

                Assert.Equal("刪除" + zip_seq + "成功", (string)api.Send(HttpMethod.Delete, "api/ZipFilePwd/" + zip_seq)["Message"]);
                Assert.Equal("刪除" + seq + "成功", (string)api.Send(HttpMethod.Delete, "api/UnzipFilePwd/" + seq)["Message"]);
                // Unlike a plain read of a missing row, asking for the script of a deleted row
                // sets DidError and puts the no-data text in ErrorMessage.
                JObject script = api.Send(HttpMethod.Get, "api/UnzipFilePwd/get_insert_sql/" + seq);
                Assert.True((bool)script["DidError"]);
                Assert.Equal("查無資料", (string)script["ErrorMessage"]);
            }
        }

        [Fact]
        public void LoopPasswordsAreNumberedAndFoundByTheirStepJobAndKeyword()
        {
            long seq = FilesTransferExtensionTests.NewSeq();
            int zip_seq = new Random().Next(1000000, 2000000);
            string job = "J" + seq;
            using (Api api = Api.Admin())
            {
                // The server assigns file_loop_seq, so both keys are read from the answers. Zip
                // loops are tied to zip_seq with lc02, and unzip loops to exec_file_seq with lc03.
                int zipLoop = (int)api.Send(HttpMethod.Post, "api/ZipFileLoopPwd", new { zip_seq, job01 = job, lc02 = "L" + seq, pwd = "p1" })["Model"]["file_loop_seq"];
                int unzipLoop = (int)api.Send(HttpMethod.Post, "api/UnzipFileLoopPwd", new { exec_file_seq = seq, job01 = job, lc03 = "L" + seq, pwd = "p2" })["Model"]["file_loop_seq"];
                try
                {
                    Assert.Equal(zipLoop, (int)api.Send(HttpMethod.Get, "api/ZipFileLoopPwd?zip_seq=" + zip_seq)["Model"].Single()["file_loop_seq"]);
                    // The job01 filter and the keyword on the "L" value combine, and together they
                    // find the single zip loop row.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/ZipFileLoopPwd?job01=" + job + "&keyword=L" + seq)["TotalRows"]);
                    // A job01 that does not match gives zero rows even with the right zip_seq, so
                    // the filters are ANDed.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/ZipFileLoopPwd?zip_seq=" + zip_seq + "&job01=other")["TotalRows"]);
                    Assert.Equal("p2", (string)api.Send(HttpMethod.Get, "api/UnzipFileLoopPwd?exec_file_seq=" + seq + "&keyword=L" + seq)["Model"].Single()["pwd"]);

                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/UnzipFileLoopPwd/" + unzipLoop, new { pwd = "p3" });
                    // The PATCH sends only pwd, and the answer still carries the job01 set at
                    // creation.
                    Assert.Equal(job, (string)patched["Model"]["job01"]);
                    Assert.Contains("'p3'", (string)api.Send(HttpMethod.Get, "api/UnzipFileLoopPwd/get_insert_sql/" + unzipLoop)["Model"]);
                    // The update script for a loop row is keyed by file_loop_seq alone.
                    Assert.EndsWith("WHERE \"file_loop_seq\" = " + zipLoop + ";", (string)api.Send(HttpMethod.Get, "api/ZipFileLoopPwd/get_update_sql/" + zipLoop)["Model"]);
                }
                finally
                {
                    api.Send(HttpMethod.Delete, "api/ZipFileLoopPwd/" + zipLoop);
                    api.Send(HttpMethod.Delete, "api/UnzipFileLoopPwd/" + unzipLoop);
                }
                // After the delete, reading the loop key gives a null Model.
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/ZipFileLoopPwd/" + zipLoop)["Model"].Type);
            }
        }

        [Fact]
        public void TheZipLogIsReadByThoseWhoMayViewLogs()
        {
            // The log key and step number are consecutive; the second log row uses log + 2 so its
            // key differs from both.
            long log = FilesTransferExtensionTests.NewSeq(), seq = log + 1;
            // The reader name is "T" plus eight upper-case hex characters from a GUID.
            string reader = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            // The status, file name, step number and time are parameters; zip_filename is fixed as
            // 'out.zip' and func_key as 'ZIP'.
            string insert = "INSERT INTO tb_file_zip_exec_log (job_step_log_seq, filename, exec_file_seq, zip_filename, exec_status_key, func_key, create_time) VALUES (@p0, @p1, @p2, 'out.zip', @p3, 'ZIP', @p4)";
            try
            {
                // One row is dated three days back with status OK, and the other is dated today
                // with status ERR. The filters below separate the two.
                Api.Scalar(insert, log, "a.csv", seq, "OK", DateTime.Today.AddDays(-3));
                Api.Scalar(insert, log + 2, "b.csv", seq, "ERR", DateTime.Today);
                // The finally block removes rows under this name from tb_user, tb_user_role and
                // tb_rolename_permission.
                FilesTransferHttpTests.User(reader, "Batch");
                using (Api api = Api.Admin())
                using (Api user = new Api())
                {
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/FileZipExecLog?exec_file_seq=" + seq)["TotalRows"]);
                    Assert.Equal("b.csv", (string)api.Send(HttpMethod.Get, "api/FileZipExecLog?exec_file_seq=" + seq + "&exec_status_key=ERR")["Model"].Single()["filename"]);
                    string since = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), until = DateTime.Today.ToString("yyyy-MM-dd");
                    // The window runs from yesterday to today, so only b.csv falls inside it.
                    // "out" matches the fixed 'out.zip' as part of a name.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileZipExecLog?exec_file_seq=" + seq + "&zip_filename=out&begin_date=" + since + "&end_date=" + until)["TotalRows"]);
                    // A single log row is read by its job_step_log_seq.
                    Assert.Equal("a.csv", (string)api.Send(HttpMethod.Get, "api/FileZipExecLog/" + log)["Model"]["filename"]);

                    // The second client logs in as the reader with password "p", and its listing
                    // is answered with DidError and the no-rights message.
                    user.Login(reader, "p");
                    JObject refused = user.Send(HttpMethod.Get, "api/FileZipExecLog?exec_file_seq=" + seq);
                    Assert.True((bool)refused["DidError"]);
                    Assert.Equal("無權限執行", (string)refused["ErrorMessage"]);
                }
            }
            finally
            {
                // Cleanup goes straight to the database, so it runs even when user setup or the
                // API calls failed.
                Api.Scalar("DELETE FROM tb_file_zip_exec_log WHERE exec_file_seq = @p0", seq);
                Api.Scalar("DELETE FROM tb_rolename_permission WHERE \"RoleName\" = @p0", reader);
                Api.Scalar("DELETE FROM tb_user_role WHERE \"userName\" = @p0", reader);
                Api.Scalar("DELETE FROM tb_user WHERE \"userName\" = @p0", reader);
            }
        }
    }
}
