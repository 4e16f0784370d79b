/*
 * Tests program numbering, listing, scripting and permission links; program sets and their
 * functions; and the database's own routines as listed by the API. The first test creates a
 * bus-type code and a program-type code first, because the next program number is derived from
 * that pair of code keys. After the programs and codes are deleted, the same numbering request
 * fails. The second test mixes API calls with raw SQL for a program-set row. The third creates a
 * real database function by DDL and drops it in finally.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class UsersProgramTests
    {
        [Fact]
        public void AProgramTakesTheNextFreeNumberOfItsKindsAndIsListedScriptedAndDeleted()
        {
            string bus = Users.Name("B"), kind = Users.Name("K");
            // A code key is the code type and code number joined by '|', so the keys are
            // URI-escaped wherever they appear in a path or query.
            string busKey = "bus_type|" + bus, kindKey = "program_type|" + kind;
            using (Api api = Api.Admin())
            {
                api.Ok(HttpMethod.Post, "api/Code/add_list", new[] {
                    new { code_key = busKey, code_type = "bus_type", code_no = bus, code_desc = "業務" + bus },
                    new { code_key = kindKey, code_type = "program_type", code_no = kind, code_desc = "類別" + kind } });
                string next = "api/tb_program/get_new_program_noAsync/" + Uri.EscapeDataString(busKey) + "/" + Uri.EscapeDataString(kindKey);
                string first = (string)api.Ok(HttpMethod.Get, next)["Model"];
                // With no programs for this pair, the number is the bus code, then the kind code,
                // then the sequence 001.
                Assert.Equal(bus + kind + "001", first);
                api.Ok(HttpMethod.Post, "api/Program", new { program_no = first, program_name = "程式", bus_type_key = busKey, program_type_key = kindKey, sql_statement = "SELECT 1" });
                // Number 009 is inserted directly, leaving 002–008 free.
                api.Ok(HttpMethod.Post, "api/Program", new { program_no = bus + kind + "009", program_name = "程式", bus_type_key = busKey, program_type_key = kindKey });
                try
                {
                    // The next number is 010, one past the highest existing sequence (009), not
                    // the first gap (002).
                    Assert.Equal(bus + kind + "010", (string)api.Ok(HttpMethod.Get, next)["Model"]);
                    // The keyword is the program type's description, so the listing searches
                    // joined code descriptions; the bus_type column returns the description rather
                    // than the key.
                    JObject listed = api.Ok(HttpMethod.Get, "api/Program?bus_type_key=" + Uri.EscapeDataString(busKey) + "&keyword=類別" + kind);
                    Assert.Equal(2, (int)listed["TotalRows"]);
                    Assert.Equal("業務" + bus, (string)listed["Model"][0]["bus_type"]);
                    // The prefix bus+kind+"0" matches both 001 and 009, but only the first has a
                    // statement containing SELECT, so one row remains.
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, "api/Program?program_no=" + bus + kind + "0&keyword=SELECT")["TotalRows"]);

                    api.Ok(Users.Patch, "api/Program/" + first, new { program_desc = "說明" });
                    Assert.Equal("說明", (string)api.Ok(HttpMethod.Get, "api/Program/" + first)["Model"]["program_desc"]);
                    Assert.Contains("'SELECT 1'", (string)api.Ok(HttpMethod.Get, "api/Program/get_insert_sql/" + first)["Model"]);
                    Assert.Contains("\"program_desc\" = '說明'", (string)api.Ok(HttpMethod.Get, "api/Program/get_update_sql/" + first)["Model"]);

                    api.Ok(HttpMethod.Post, "api/ProgramPermission", new { program_no = first, permission_no = "Sch" });
                    Assert.Equal(first, (string)api.Ok(HttpMethod.Get, "api/Program?permission_no=Sch&bus_type_key=" + Uri.EscapeDataString(busKey))["Model"].Single()["program_no"]);
                    Assert.Equal("Sch", (string)api.Ok(HttpMethod.Get, "api/Permission?program_no=" + first)["Model"].Single()["permission_no"]);
                    // The keyword matches the Sch permission's function description, and the row
                    // also carries the program name.
                    JToken need = api.Ok(HttpMethod.Get, "api/ProgramPermission?program_no=" + first + "&keyword=Auth.CanSch")["Model"].Single();
                    Assert.Equal("程式", (string)need["program_name"]);
                    Assert.StartsWith("UPDATE tb_program_permission SET", (string)api.Ok(HttpMethod.Get, "api/ProgramPermission/get_update_sql?program_no=" + first + "&permission_no=Sch")["Model"]);
                    // The permission link is removed inside try, so the finally block only has
                    // programs and codes left to delete.
                    api.Ok(HttpMethod.Delete, "api/ProgramPermission?program_no=" + first + "&permission_no=Sch");
                }
                finally
                {
                    api.Ok(HttpMethod.Delete, "api/Program/" + first);
                    api.Ok(HttpMethod.Delete, "api/Program/" + bus + kind + "009");
                    api.Ok(HttpMethod.Delete, "api/Code/" + Uri.EscapeDataString(busKey));
                    api.Ok(HttpMethod.Delete, "api/Code/" + Uri.EscapeDataString(kindKey));
                }
                // With both codes deleted, the numbering request errors with the not-found message
                // instead of returning a number.
                JObject missing = api.Send(HttpMethod.Get, next);
                Assert.True((bool)missing["DidError"]);
                Assert.Equal("查無資料", (string)missing["ErrorMessage"]);
            }
        }

        [Fact]
        public void ProgramSetsTheirFunctionsAndProgramsAreKeptAndFiltered()
        {
            // `loose` is never created as a program set; `orphan` is assigned to it.
            string set = Users.Name("S"), loose = Users.Name("S"), func = Users.Name("F"), orphan = Users.Name("F");
            using (Api api = Api.Admin())
            {
                api.Ok(HttpMethod.Post, "api/SbpProgram", new { ssis_program_set_no = set, program_desc = "程式集" + set });
                api.Ok(HttpMethod.Post, "api/ExecGroupFunction", new { program_func_no = func, ssis_program_set_no = set, note = "note" + set });
                api.Ok(HttpMethod.Post, "api/ExecGroupFunction", new { program_func_no = orphan, ssis_program_set_no = loose, note = "note" + set });
                // The program-set row is inserted with raw SQL and removed the same way first in
                // cleanup.
                Api.Scalar("INSERT INTO tb_program_set (ssis_program_set_no, program_no, ssis_program_set_desc) VALUES (@p0, 'P1', '集合說明')", set);
                try
                {
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, "api/SbpProgram?keyword=程式集" + set)["TotalRows"]);
                    // Both functions share the note text, so the plain keyword search finds 2.
                    Assert.Equal(2, (int)api.Ok(HttpMethod.Get, "api/ExecGroupFunction?keyword=note" + set)["TotalRows"]);
                    // With is_filter=true, only `func`, whose set was created, remains.
                    Assert.Equal(func, (string)api.Ok(HttpMethod.Get, "api/ExecGroupFunction?keyword=note" + set + "&is_filter=true")["Model"].Single()["program_func_no"]);
                    Assert.Equal(func, (string)api.Ok(HttpMethod.Get, "api/ExecGroupFunction?ssis_program_set_no=" + set)["Model"].Single()["program_func_no"]);
                    Assert.Equal("集合說明", (string)api.Ok(HttpMethod.Get, "api/ProgramSet?keyword=" + set)["Model"].Single()["ssis_program_set_desc"]);

                    // A client made by FilesExportUser.With("Batch") gets the no-permission
                    // message when deleting a function.
                    using (Api reader = FilesExportUser.With("Batch"))
                    {
                        Assert.Equal("無權限執行", (string)reader.Send(HttpMethod.Delete, "api/ExecGroupFunction/" + func)["ErrorMessage"]);
                    }
                    api.Ok(Users.Patch, "api/SbpProgram/" + set, new { program_desc = "改" });
                    Assert.Contains("'改'", (string)api.Ok(HttpMethod.Get, "api/SbpProgram/get_insert_sql?id=" + set)["Model"]);
                    // PUT sends the whole record, the set number as well as the new note.
                    api.Ok(HttpMethod.Put, "api/ExecGroupFunction/" + func, new { ssis_program_set_no = set, note = "改" });
                    Assert.Contains("\"note\" = '改'", (string)api.Ok(HttpMethod.Get, "api/ExecGroupFunction/get_update_sql/" + func)["Model"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_program_set WHERE ssis_program_set_no = @p0", set);
                    api.Ok(HttpMethod.Delete, "api/ExecGroupFunction/" + func);
                    api.Ok(HttpMethod.Delete, "api/ExecGroupFunction/" + orphan);
                    api.Ok(HttpMethod.Delete, "api/SbpProgram/" + set);
                }
                Assert.Equal(JTokenType.Null, api.Ok(HttpMethod.Get, "api/SbpProgram/" + set)["Model"].Type);
            }
        }

        [Fact]
        public void TheDatabasesProgramsAreListedByKindWithTheirStatements()
        {
            // Guid's "N" format is lowercase hex, so the name stays usable as an unquoted
            // identifier and matches the name the listing returns.
            string name = Users.Name("fn_users_");
            Api.Scalar("CREATE FUNCTION " + name + "() RETURNS int LANGUAGE sql AS 'SELECT 42'");
            Api.Scalar("COMMENT ON FUNCTION " + name + "() IS '測試函式'");
            try
            {
                using (Api api = Api.Admin())
                {
                    // Exactly three routine types are listed, in this order.
                    Assert.Equal(new[] { "FN", "P", "V" }, api.Ok(HttpMethod.Get, "api/Prog/type")["Model"].Select(t => (string)t["type"]));
                    // pname matches the routine's comment text, and the row returns the routine's
                    // real name.
                    JToken found = api.Ok(HttpMethod.Get, "api/Prog?pschemaname=public&pname=測試函式&type=FN")["Model"].Single();
                    Assert.Equal(name, (string)found["name"]);
                    // The keyword searches the routine body, here SELECT 42.
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, "api/Prog?pname=" + name + "&keyword=SELECT 42")["TotalRows"]);
                    Assert.Equal(0, (int)api.Ok(HttpMethod.Get, "api/Prog?pname=" + name + "&type=V")["TotalRows"]);
                    // When schema and name are both given, Model is the routine's definition
                    // script rather than a list.
                    string sql = (string)api.Ok(HttpMethod.Get, "api/Prog?schemaname=public&name=" + name)["Model"];
                    Assert.StartsWith("CREATE OR REPLACE FUNCTION public." + name + "()", sql);
                }
            }
            finally
            {
                // The empty argument list identifies which function signature is dropped.
                Api.Scalar("DROP FUNCTION " + name + "()");
            }
        }
    }
}
