/*
 * Tests the table settings, in which a single tb_table_set row, keyed by exec_table_seq, is read
 * and changed through api/Sql, api/SP, api/SqlAll, api/SqlStatement and api/Table2Table. The tests
 * also cover the numbering helpers on api/TableSet and api/DelTable, the merge SQL for a
 * table-to-table copy, and owner-only visibility for a user holding the Owner permission. Each
 * test takes a random block of ten sequence numbers from NewRange, and uses "G" plus its start as
 * the group name. Rows are removed in finally blocks by sequence or group.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// The table settings (api/Sql, api/SP, api/SqlAll, api/SqlStatement, api/Table2Table over one tb_table_set row, api/TableSet numbers) and api/DelTable.
    /// </summary>
    public class TablesTableSetTests
    {
        /// <summary>
        /// Random is not thread-safe, so NewRange takes a lock on this shared instance before
        /// drawing from it.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Returns a multiple of ten from 1000000010 to 1899999990. A test uses min to min+9, so
        /// two different draws never produce overlapping blocks.
        /// </summary>
        private static long NewRange()
        {
            lock (random)
            {
                return 1000000000L + random.Next(1, 90000000) * 10L;
            }
        }

        [Fact]
        public void OneSettingIsSeenThroughEveryKindAndScripted()
        {
            long min = NewRange();
            string group = "G" + min;
            using (Api api = Api.Admin())
            {
                // With no rows yet in the group or the range, the next free sequence is the
                // range's lower bound, min itself.
                long seq = (long)api.Send(HttpMethod.Get, "api/TableSet/get_max_exec_table_seq?exec_group=" + group + "&min_exec_table_seq=" + min + "&max_exec_table_seq=" + (min + 9))["Model"];
                Assert.Equal(min, seq);
                try
                {
                    // api/Sql creates the row. The following PATCH calls to Table2Table, SP and
                    // SqlAll each fill other fields of the same row, by the same seq.
                    JObject inserted = api.Send(HttpMethod.Post, "api/Sql", new { exec_table_seq = seq, exec_group = group, exec_seq = 1, schemaname = "public", tablename = "t1", src_schema = "public", src_tablename = "s1", sql_statement = "select 1" });
                    Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                    api.Send(new HttpMethod("PATCH"), "api/Table2Table/" + seq, new { import_mode_key = "042|M", where_condition = "id > 0" });
                    api.Send(new HttpMethod("PATCH"), "api/SP/" + seq, new { sp_name = "sp_x", sp_parameter = "@a=1" });
                    api.Send(new HttpMethod("PATCH"), "api/SqlAll/" + seq, new { for_data_sql_statement = "select 2", memo = "備註" + seq });

                    Assert.Equal("select 1", (string)api.Send(HttpMethod.Get, "api/SqlStatement/" + seq)["Model"]["sql_statement"]);
                    Assert.Equal("sp_x", (string)api.Send(HttpMethod.Get, "api/SP/" + seq)["Model"]["sp_name"]);
                    JObject table2table = api.Send(HttpMethod.Get, "api/Table2Table/" + seq);
                    // The import_mode_key code comes back as a descriptive label, and the keyword
                    // search below matches on that label rather than on the code.
                    Assert.Equal("合併(依主鍵更新或新增)", (string)table2table["Model"]["import_mode"]);
                    Assert.Equal("id > 0", (string)table2table["Model"]["where_condition"]);
                    Assert.Contains((JArray)api.Send(HttpMethod.Get, "api/Table2Table?keyword=合併(依主鍵")["Model"], m => (long)m["exec_table_seq"] == seq);
                    // pexec_group limits the list to this test's group, and the keyword then
                    // matches the memo, which is made unique by including seq.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/SqlAll?pexec_group=" + group + "&keyword=備註" + seq)["TotalRows"]);
                    // the loop SQL of a setting is kept where the loops read it
                    Assert.Equal("select 2", Api.Scalar("SELECT sql_statement FROM tb_for_data_sql_statement WHERE exec_table_seq = @p0", seq));
                    // An empty for_data_sql_statement deletes the stored loop row, while
                    // for_lastdata_sql_statement is kept and read back through SqlAll.
                    api.Send(new HttpMethod("PATCH"), "api/SqlAll/" + seq, new { for_data_sql_statement = "", for_lastdata_sql_statement = "select 4" });
                    Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_for_data_sql_statement WHERE exec_table_seq = @p0", seq));
                    Assert.Equal("select 4", (string)api.Send(HttpMethod.Get, "api/SqlAll/" + seq)["Model"]["for_lastdata_sql_statement"]);
                    // The SP keyword is matched against schemaname and tablename joined by a dot.
                    Assert.Contains((JArray)api.Send(HttpMethod.Get, "api/SP?keyword=public.t1")["Model"], m => (long)m["exec_table_seq"] == seq);

                    JObject updated = api.Send(HttpMethod.Put, "api/SqlStatement/" + seq, new { sql_statement = "select 3" });
                    Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);
                    // A change made through SqlStatement can be read back through api/Sql, because
                    // both work on the same row.
                    Assert.Equal("select 3", (string)api.Send(HttpMethod.Get, "api/Sql/" + seq)["Model"]["sql_statement"]);

                    string script = (string)api.Send(HttpMethod.Get, "api/TableSet/get_insert_sql?exec_table_seq=" + seq)["Model"];
                    Assert.Contains("'sp_x'", script);
                    // TableSet and SqlStatement produce the same insert script for the row.
                    Assert.Equal(script, (string)api.Send(HttpMethod.Get, "api/SqlStatement/get_insert_sql?exec_table_seq=" + seq)["Model"]);
                    // The update script ends with a WHERE clause on the quoted exec_table_seq
                    // column.
                    Assert.EndsWith("WHERE \"exec_table_seq\" = " + seq + ";", (string)api.Send(HttpMethod.Get, "api/TableSet/get_update_sql?exec_table_seq=" + seq)["Model"]);

                    // Deleting through SqlAll removes the setting, so SP reads null, and also
                    // removes its last-data SQL row.
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/SqlAll/" + seq)["DidError"]);
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/SP/" + seq)["Model"].Type);
                    Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_for_lastdata_sql_statement WHERE exec_table_seq = @p0", seq));
                }
                finally
                {
                    // Clears the setting and both side tables by seq in case a step above failed.
                    Api.Scalar("DELETE FROM tb_table_set WHERE exec_table_seq = @p0; DELETE FROM tb_for_data_sql_statement WHERE exec_table_seq = @p0; DELETE FROM tb_for_lastdata_sql_statement WHERE exec_table_seq = @p0", seq);
                }
            }
        }

        [Fact]
        public void ATableToTableMergeCopiesTheCommonColumnsAndOnlyNewerRows()
        {
            string src = "zt_" + Guid.NewGuid().ToString("N").Substring(0, 8), dst = "zt_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                try
                {
                    // The source has an extra column that the target lacks, and the target already
                    // holds id 1 under the primary key. Only id and name are common to both
                    // tables.
                    Api.Scalar("CREATE TABLE public." + src + " (id int, name text, extra text); INSERT INTO public." + src + " VALUES (1, 'a', 'x'), (2, 'b', 'y'), (3, 'c', 'z');"
                        + "CREATE TABLE public." + dst + " (id int PRIMARY KEY, name text); INSERT INTO public." + dst + " VALUES (1, 'old')");
                    // where_condition is left last and empty so that a condition can be appended
                    // directly. Further parameters start with "&".
                    string merge = "api/table2table/get_merge_sql?src_schemaname=public&src_tablename=" + src + "&schemaname=public&tablename=" + dst + "&exec_group=&last_data_column_name=id&where_condition=";
                    // The appended condition is the URL-encoded form of name <> 'c', and %7C
                    // encodes "|" in the mode keys. Mode 042|M merges, and 009|MAX copies only
                    // rows newer than the target's current maximum id.
                    string newer = (string)api.Send(HttpMethod.Get, merge + "name%20%3C%3E%20'c'&import_mode_key=042%7CM&last_data_type_key=009%7CMAX")["Model"];
                    // Only the common columns are listed, and the given condition is wrapped in
                    // parentheses ahead of the newer-rows condition.
                    Assert.StartsWith("INSERT INTO public." + dst + " (id, name)\nSELECT id, name\nFROM public." + src + "\nWHERE ((name <> 'c')) AND ", newer);
                    Api.Scalar(newer);
                    // The target's maximum id is 1, so ids 2 and 3 are newer. 3 is excluded by the
                    // condition, so only 2:b is added, and 1 keeps its old name.
                    Assert.Equal("1:old,2:b", Api.Scalar("SELECT string_agg(id || ':' || name, ',' ORDER BY id) FROM public." + dst));

                    Api.Scalar((string)api.Send(HttpMethod.Get, merge + "&import_mode_key=042%7CM&last_data_type_key=009%7CALL")["Model"]);
                    // With 009|ALL, every source row is merged: id 1 is updated to a, and ids 2
                    // and 3 are present, giving 1:a,2:b,3:c.
                    Assert.Equal("1:a,2:b,3:c", Api.Scalar("SELECT string_agg(id || ':' || name, ',' ORDER BY id) FROM public." + dst));
                    // Mode 042|D generates a statement that first empties the target.
                    Assert.StartsWith("DELETE FROM public." + dst + ";", (string)api.Send(HttpMethod.Get, merge + "&import_mode_key=042%7CD&last_data_type_key=009%7CALL")["Model"]);
                    // Pointing the source at a table that does not exist must give an error reply
                    // instead of SQL.
                    JObject unrelated = api.Send(HttpMethod.Get, merge.Replace("src_tablename=" + src, "src_tablename=no_such_table") + "&import_mode_key=042%7CM&last_data_type_key=009%7CALL");
                    Assert.True((bool)unrelated["DidError"]);
                }
                finally
                {
                    Api.Scalar("DROP TABLE IF EXISTS public." + src + ", public." + dst);
                }
            }
        }

        [Fact]
        public void NextNumbersFollowTheRangeOrTheGroup()
        {
            long min = NewRange();
            string group = "G" + min;
            using (Api api = Api.Admin())
            {
                try
                {
                    // Used numbers in the group are min+3, with exec_seq 4, and min+8, with
                    // exec_seq 7.
                    Api.Scalar("INSERT INTO tb_table_set (exec_table_seq, exec_group, exec_seq) VALUES (@p0, @p1, 4), (@p2, @p1, 7)", min + 3, group, min + 8);
                    string range = "api/TableSet/get_max_exec_table_seq?exec_group=" + group + "&min_exec_table_seq=" + min + "&max_exec_table_seq=";
                    // With the upper bound at min+9, the next number follows the highest used one,
                    // min+8, giving min+9.
                    Assert.Equal(min + 9, (long)api.Send(HttpMethod.Get, range + (min + 9))["Model"]);
                    // With the bound at min+5, only min+3 is used within the range, so the answer
                    // is min+4.
                    Assert.Equal(min + 4, (long)api.Send(HttpMethod.Get, range + (min + 5))["Model"]);
                    // With the bound at min+8, that number is already used and min+9 would exceed
                    // the bound, so the reply is an error whose message ends with the bound.
                    JObject full = api.Send(HttpMethod.Get, range + (min + 8));
                    Assert.True((bool)full["DidError"]);
                    Assert.Equal("序號已超過上限" + (min + 8), (string)full["ErrorMessage"]);

                    // With empty range bounds, the next number is the group's highest
                    // exec_table_seq plus one, which is min+9.
                    Assert.Equal(min + 9, (long)api.Send(HttpMethod.Get, "api/TableSet/get_max_exec_table_seq?min_exec_table_seq=&max_exec_table_seq=&exec_group=" + group)["Model"]);
                    // get_max_exec_seq returns the group's highest exec_seq plus one, so 7 gives
                    // 8. A group with no rows gives 1.
                    Assert.Equal(8L, (long)api.Send(HttpMethod.Get, "api/TableSet/get_max_exec_seq?exec_group=" + group)["Model"]);
                    Assert.Equal(1L, (long)api.Send(HttpMethod.Get, "api/TableSet/get_max_exec_seq?exec_group=none" + group)["Model"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_table_set WHERE exec_group = @p0", group);
                }
            }
        }

        [Fact]
        public void AnOwnerSeesAndChangesOnlyTheSettingsTheyMade()
        {
            long min = NewRange();
            string userName = "T" + min, role = "R" + min;
            // The user's role grants Batch, EditBatch and Owner. The two settings in one group
            // differ only in sp_name and creator: min is the user's own, and min+1 belongs to
            // ADMIN.
            Api.Scalar("INSERT INTO tb_user (\"userName\", password) VALUES (@p0, 'p'); INSERT INTO tb_user_role (\"userName\", \"roleName\") VALUES (@p0, @p1);"
                + "INSERT INTO tb_rolename_permission (\"RoleName\", permission_no) VALUES (@p1, 'Batch'), (@p1, 'EditBatch'), (@p1, 'Owner');"
                + "INSERT INTO tb_table_set (exec_table_seq, exec_group, sp_name, creator) VALUES (@p2, @p3, 'mine', @p0), (@p2 + 1, @p3, 'theirs', 'ADMIN')", userName, role, min, "G" + min);
            try
            {
                using (Api user = new Api())
                {
                    user.Login(userName, "p");
                    // The group name in the keyword would match both rows, but the list shows only
                    // the one this user created.
                    JObject listed = user.Send(HttpMethod.Get, "api/SP?keyword=G" + min);
                    Assert.Equal("mine", (string)listed["Model"].Single()["sp_name"]);
                    Assert.Equal(JTokenType.Null, user.Send(HttpMethod.Get, "api/SP/" + (min + 1))["Model"].Type);
                    // Deleting another user's setting answers as if the row were absent, and the
                    // direct count below confirms the row is still there.
                    Assert.Equal("查無資料", (string)user.Send(HttpMethod.Delete, "api/SP/" + (min + 1))["Message"]);
                    Assert.Equal(1L, Api.Scalar("SELECT count(*) FROM tb_table_set WHERE exec_table_seq = @p0", min + 1));
                }
            }
            finally
            {
                Api.Scalar("DELETE FROM tb_table_set WHERE exec_group = @p2; DELETE FROM tb_rolename_permission WHERE \"RoleName\" = @p1;"
                    + "DELETE FROM tb_user_role WHERE \"userName\" = @p0; DELETE FROM tb_user WHERE \"userName\" = @p0", userName, role, "G" + min);
            }
        }

        [Fact]
        public void AHistoryDeleteIsSetNumberedAndScripted()
        {
            long min = NewRange();
            string group = "G" + min;
            using (Api api = Api.Admin())
            {
                // The first free number in an empty range is min, which becomes this
                // history-delete setting's key.
                long seq = (long)api.Send(HttpMethod.Get, "api/DelTable/get_max_exec_table_seq?exec_group=" + group + "&min_exec_table_seq=" + min + "&max_exec_table_seq=" + (min + 9))["Model"];
                try
                {
                    JObject inserted = api.Send(HttpMethod.Post, "api/DelTable", new { exec_table_seq = seq, exec_group = group, exec_seq = 1, tablefullname = "public.t_hist", date_columnname = "log_date", datepart = "day", keep_num = 30, del_method_key = "0|D" });
                    Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                    // After one row with exec_seq 1, the next exec_seq is 2, and the next
                    // exec_table_seq with no range is seq+1.
                    Assert.Equal(2L, (long)api.Send(HttpMethod.Get, "api/DelTable/get_max_exec_seq?exec_group=" + group)["Model"]);
                    Assert.Equal(seq + 1, (long)api.Send(HttpMethod.Get, "api/DelTable/get_max_exec_table_seq?min_exec_table_seq=&max_exec_table_seq=&exec_group=" + group)["Model"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/DelTable?pexec_group=" + group + "&keyword=t_hist")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/DelTable?pexec_group=" + group + "&keyword=nothing_like_it")["TotalRows"]);
                    Assert.Equal(30, (int)api.Send(HttpMethod.Get, "api/DelTable/" + seq)["Model"]["keep_num"]);
                    Assert.Contains("'public.t_hist'", (string)api.Send(HttpMethod.Get, "api/DelTable/get_insert_sql?exec_table_seq=" + seq)["Model"]);

                    // keep_num is fixed at 3. The remaining parameters choose the date source, the
                    // unit and the delete method.
                    string sql = "api/DelTable/gen_del_table_sql?tablefullname=public.t_hist&keep_num=3&";
                    // datepart mm becomes a month interval subtracted from current_date and
                    // compared with date_columnname.
                    Assert.Equal("DELETE FROM public.t_hist WHERE log_date < current_date - interval '3 month';",
                        (string)api.Send(HttpMethod.Get, sql + "date_columnname=log_date&dateformat_columnname=&datepart=mm&del_method_key=0|D")["Model"]);
                    // With only dateformat_columnname, the cutoff date is formatted as YYYYMMDD
                    // text and compared with that column, here with a day interval.
                    Assert.Equal("DELETE FROM public.t_hist WHERE ymd < to_char(current_date - interval '3 day', 'YYYYMMDD');",
                        (string)api.Send(HttpMethod.Get, sql + "date_columnname=&dateformat_columnname=ymd&datepart=dd&del_method_key=0|D")["Model"]);
                    // Method 0|T truncates the whole table, and needs neither a date column nor a
                    // unit.
                    Assert.Equal("TRUNCATE TABLE public.t_hist;", (string)api.Send(HttpMethod.Get, sql + "date_columnname=&dateformat_columnname=&datepart=&del_method_key=0|T")["Model"]);
                    // Method 0|D with no date column of either kind is refused with an error
                    // message.
                    JObject none = api.Send(HttpMethod.Get, sql + "date_columnname=&dateformat_columnname=&datepart=&del_method_key=0|D");
                    Assert.True((bool)none["DidError"]);
                    Assert.Equal("未指定日期欄位", (string)none["ErrorMessage"]);

                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/DelTable/" + seq)["DidError"]);
                    // After the delete, the update script has no row to read, so the reply is the
                    // "no data" error.
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Get, "api/DelTable/get_update_sql?exec_table_seq=" + seq)["ErrorMessage"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_del_table WHERE exec_group = @p0", group);
                }
            }
        }
    }
}
