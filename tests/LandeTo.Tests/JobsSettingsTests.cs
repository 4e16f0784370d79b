/*
 * Covers the settings routes: parameter groups and their parameter columns, warning checks keyed
 * by four columns, and three per-table SQL statement stores. Each test works under a random prefix
 * or number. It checks create, list, change, script and delete through the API, then deletes by
 * that prefix or number in finally. Composite keys travel in the query string, single keys in the
 * path.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class JobsSettingsTests
    {
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");

        [Fact]
        public void AParameterGroupTakesTheNextNumberAndHoldsItsParameters()
        {
            // P plus six hex characters; group numbers are this prefix followed by a three-digit
            // counter.
            string prefix = "P" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (Api api = Api.Admin())
            {
                try
                {
                    // With no group under the prefix yet, the proposed number is prefix + "001".
                    Assert.Equal(prefix + "001", (string)api.Send(HttpMethod.Get, "api/ParameterGroup/get_max_parameter_group/" + prefix)["Model"]);
                    api.Send(HttpMethod.Post, "api/ParameterGroup", new { parameter_column_group = prefix + "009", parameter_group_desc = "群組" });
                    // After prefix + "009" exists the proposal is "010": the highest counter plus
                    // one, zero-padded to three digits, not a count of rows plus one.
                    Assert.Equal(prefix + "010", (string)api.Send(HttpMethod.Get, "api/ParameterGroup/get_max_parameter_group/" + prefix)["Model"]);
                    // keyword matches the group code, and only the one group exists under this
                    // prefix.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/ParameterGroup?keyword=" + prefix)["TotalRows"]);
                    Assert.Equal("改", (string)api.Send(Patch, "api/ParameterGroup/" + prefix + "009", new { parameter_group_desc = "改" })["Model"]["parameter_group_desc"]);

                    // A parameter column is keyed by its group and its name, both passed in the
                    // query string.
                    string keys = "parameter_column_group=" + prefix + "009&parameter_column=c1";
                    api.Send(HttpMethod.Post, "api/ParameterColumn", new { parameter_column_group = prefix + "009", parameter_column = "c1", parameter_column_value = "v1" });
                    // keyword is matched against parameter_column_value within the group.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/ParameterColumn?parameter_column_group=" + prefix + "009&keyword=v1")["TotalRows"]);
                    api.Send(HttpMethod.Put, "api/ParameterColumn?" + keys, new { parameter_column_value = "v2" });
                    Assert.Equal("v2", (string)api.Send(HttpMethod.Get, "api/ParameterColumn?" + keys)["Model"]["parameter_column_value"]);
                    Assert.Contains("'v2'", (string)api.Send(HttpMethod.Get, "api/ParameterColumn/get_insert_sql?" + keys)["Model"]);
                    // The update script ends with a WHERE on the quoted key column, so running it
                    // touches only this group.
                    Assert.EndsWith("WHERE \"parameter_column_group\" = '" + prefix + "009';", (string)api.Send(HttpMethod.Get, "api/ParameterGroup/get_update_sql?parameter_column_group=" + prefix + "009")["Model"]);
                    // The column is deleted before its group, the same order the cleanup uses.
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/ParameterColumn?" + keys)["DidError"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/ParameterGroup/" + prefix + "009")["DidError"]);
                }
                finally
                {
                    // Columns before groups; LIKE on the hex prefix catches every group number the
                    // test made.
                    Api.Scalar("DELETE FROM tb_parameter_column WHERE parameter_column_group LIKE @p0", prefix + "%");
                    Api.Scalar("DELETE FROM tb_parameter_group WHERE parameter_column_group LIKE @p0", prefix + "%");
                }
            }
        }

        [Fact]
        public void AWarningCheckIsKeyedByItsColumnAndCheck()
        {
            string table = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The four key fields are sent in the query string; check_key is the literal text NULL
            // here.
            string keys = "schemaname=public&tablename=" + table + "&columnname=c1&check_key=NULL";
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/WarningCheck", new { schemaname = "public", tablename = table, columnname = "c1", check_key = "NULL", check_value = "x" });
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/WarningCheck?schemaname=public&keyword=" + table)["TotalRows"]);
                    // PATCH sets memo only and answers with the row; the next read shows
                    // check_value unchanged.
                    Assert.Equal("m", (string)api.Send(Patch, "api/WarningCheck?" + keys, new { memo = "m" })["Model"]["memo"]);
                    Assert.Equal("x", (string)api.Send(HttpMethod.Get, "api/WarningCheck?" + keys)["Model"]["check_value"]);
                    // The update script quotes column names and writes text values in single
                    // quotes.
                    Assert.Contains("\"memo\" = 'm'", (string)api.Send(HttpMethod.Get, "api/WarningCheck/get_update_sql?" + keys)["Model"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/WarningCheck?" + keys)["DidError"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_warning_check WHERE tablename = @p0", table);
                }
            }
        }

        [Fact]
        public void TheLoopSqlStatementsAreKeptPerTableSetting()
        {
            // exec_table_seq picked from 800,000,000 to 800,999,999; each store is cleaned before
            // the next route runs, so one number serves all three.
            long seq = 800000000 + new Random().Next(1000000);
            // The script routes don't follow the controller names: two use the table name with the
            // seq in the path, and the date one takes a query string.
            var routes = new[]
            {
                new { controller = "ForDataSqlStatement", script = "api/tb_for_data_sql_statement/get_insert_sql/" + seq, table = "tb_for_data_sql_statement" },
                new { controller = "ForLastDataSqlStatement", script = "api/tb_for_lastdata_sql_statement/get_insert_sql/" + seq, table = "tb_for_lastdata_sql_statement" },
                new { controller = "DateSqlStatement", script = "api/DateSqlstatement/get_insert_sql?exec_table_seq=" + seq, table = "tb_date_sql_statement" },
            };
            using (Api api = Api.Admin())
            {
                foreach (var r in routes)
                {
                    try
                    {
                        Assert.False((bool)api.Send(HttpMethod.Post, "api/" + r.controller, new { exec_table_seq = seq, sql_statement = "select 1" })["DidError"], r.controller);
                        // Rows in these stores are addressed by exec_table_seq in the path.
                        api.Send(Patch, "api/" + r.controller + "/" + seq, new { sql_statement = "select 2" });
                        // Filtering on both the seq and the new statement returns one row only if
                        // the PATCH took effect.
                        Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + r.controller + "?exec_table_seq=" + seq + "&sql_statement=select 2")["TotalRows"]);
                        Assert.StartsWith("INSERT INTO " + r.table, (string)api.Send(HttpMethod.Get, r.script)["Model"]);
                        Assert.False((bool)api.Send(HttpMethod.Delete, "api/" + r.controller + "/" + seq)["DidError"], r.controller);
                    }
                    finally
                    {
                        // The table name comes from the fixed array above; the seq is still passed
                        // as a parameter.
                        Api.Scalar("DELETE FROM " + r.table + " WHERE exec_table_seq = @p0", seq);
                    }
                }
            }
        }
    }
}
