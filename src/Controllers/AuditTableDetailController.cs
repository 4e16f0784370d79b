/*
 * Exposes REST actions that read and maintain the per-column audit settings of one schema and
 * table, plus two GET endpoints that return SQL text built by the repository. Every action follows
 * the same flow. It resolves the login name and builds a fresh AuditTableDetailRepository over the
 * controller's shared context. It then checks an Auth permission and narrows LinqKit predicates by
 * schema, table and column, and also by creator for owners. Finally it calls the repository and
 * copies the repository's DidError, ErrorMessage and Message into the response. Failures are
 * written at Error level and successes at Warn level through the base WriteNLog, and the
 * repository is closed before returning.
 */
using System;
using System.Linq;
using System.Net.Http;
using LinqKit;
using System.Web.Http;
using System.Web.Http.OData;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SBPBatchSettingData.Repository;
using SBPUTIL;
using LandeTo.Responses;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requests must be authenticated before any action runs; finer rights are then checked inside
    /// each action through Auth.
    /// </summary>
    [Authorize]
    public class AuditTableDetailController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of each action with that action's name, and closed by the same
        /// action before it returns.
        /// </summary>
        private AuditTableDetailRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this controller
        /// builds.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Holds the name from GetLoginUserName that the owner filters compare creator against;
        /// WriteNLog reads the base class's own field, not this one.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository, while the Controller field below carries the same text into
        /// responses and log entries.
        /// </summary>
        private string repository_name = "AuditTableDetail";
        private string Controller = "AuditTableDetail";

        public AuditTableDetailController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of column settings for schemaname.tablename, optionally narrowed by a
        /// keyword on the column name, and requires Auth.CanTable(). A keyword starting with '=' is
        /// matched exactly once the '=' is stripped; any other keyword is matched as a substring.
        /// For example, '=amount' selects only the column named amount, while 'amt' selects every
        /// column whose name contains amt. Paging values and order_type go straight to QueryAsync.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<audit_column_settingsViewModel>> GetListsAsync(string schemaname, string tablename, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = this.GetLoginUserName();
            myRepository = new AuditTableDetailRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<audit_column_settingsViewModel> response = new ListModelResponse<audit_column_settingsViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Set when the keyword asks for an exact match rather than a substring match.
            bool direct=false;

            try
            {
                // A denied caller gets the fixed permission message 無權限執行 and nothing is queried.
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both starters begin as true; in LinqKit the first And or Or replaces that
                // default, so a starter that never receives a condition matches every row.
                var filter = PredicateBuilder.New<audit_column_settingsViewModel>(true);
                var col = PredicateBuilder.New<audit_column_settingsViewModel>(true);

                filter = filter.And(p => p.schemaname == schemaname);     
                filter = filter.And(p => p.tablename == tablename);

                // Owners see only the rows they created.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                if (!String.IsNullOrEmpty(keyword))
                {
                    if (keyword.StartsWith("="))
                    {
                        direct = true;
                        // A keyword of '=' alone becomes an empty string, so it matches only
                        // columns whose name is empty.
                        keyword = keyword.Substring(1);
                    }

                    if (!direct)
                    {
                        col = col.Or(p => p.columnname.Contains(keyword));
                    }
                    else
                    {
                        col = col.Or(p => p.columnname == keyword);
                    }
                    // The keyword condition is ANDed onto the schema and table filter, so it can
                    // only narrow that table's columns.
                    filter = filter.And(col);

                }

                response.Model = await myRepository.QueryAsync<audit_column_settingsViewModel>(pageSize, pageNumber, filter, schemaname, tablename, order_type, true);
                // Repository failures arrive through its DidError flag rather than an exception;
                // the messages are copied and the method returns before any counts are read.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count for the whole query and PageRows the size of
                // the returned page; for example, 25 and 10 give "Total of records: 25,current of
                // records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response carrying ex.Message instead of
                // propagating to the caller.
                response.DidError = true;
                response.ErrorMessage = ex.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Every error path has already returned, so only successful runs get here; they are
            // logged at Warn level and the repository is closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Replaces a column setting with the request body and requires Auth.CanEditTable(). The
        /// route's schema, table and column overwrite any key values in the body, so the update
        /// always targets the addressed row. For owners, the row must also exist with them as
        /// creator, or the request is refused with the permission message.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<audit_column_settingsViewModel>> UpdateAsync(string schemaname, string tablename, string columnname, audit_column_settingsViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = this.GetLoginUserName();
            // The body is logged at Info level before anything else; GetLoginUserName has already
            // run, so the base field that WriteNLog uses holds the current user.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new AuditTableDetailRepository(drarovioDbContext, loginUserName, repository_name, action);
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;
            SingleModelResponse<audit_column_settingsViewModel> response = new SingleModelResponse<audit_column_settingsViewModel>();

            response.Controller = Controller;
            response.Action = action;

            try
            {
                // 若無權限進入就 return
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (Auth.IsOwner())
                {
                    ExpressionStarter<audit_column_settingsViewModel> filter = PredicateBuilder.New<audit_column_settingsViewModel>(true);
                    filter = filter.And(p => p.schemaname == schemaname && p.tablename == tablename && p.columnname == columnname && p.creator == loginUserName);
                    // A null result covers both a missing row and a row created by someone else,
                    // and both are reported as lacking permission.
                    if (await myRepository.SingleOrDefaultAsync<audit_column_settingsViewModel>(filter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = String.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                // Non-owners reach this point without a prior lookup, and the whole entity is
                // passed to Update.
                myRepository.Update(entity);

                // The text given to SaveAsync names the row as schema.table.column; success or
                // failure is then read from the repository's DidError flag, not from an exception.
                await myRepository.SaveAsync(String.Format("更新{0}.{1}.{2}", schemaname, tablename, columnname));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                // ErrorMessage comes from util.GetException(ex), and Message names the row that
                // failed.
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新{0}.{1}.{2}失敗", schemaname, tablename, columnname);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Both branches above reach this point, but the error branch already logged and
            // closed, so only a success is logged at Warn level and closed here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Applies a partial update and requires Auth.CanEditTable(): only the properties set in
        /// the Delta are copied onto the stored row, which is then saved and read back. The lookup
        /// uses the full key plus creator for owners, so an owner's lookup finds only rows they
        /// created. When no row matches, the error 查無資料異常 is returned.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<audit_column_settingsViewModel>> PatchAsync(string schemaname, string tablename, string columnname, Delta<audit_column_settingsViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = this.GetLoginUserName();
            // The Delta wrapper itself is what gets serialized for this Info entry, not a plain
            // view model.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new AuditTableDetailRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<audit_column_settingsViewModel> response = new SingleModelResponse<audit_column_settingsViewModel>();

            response.Controller = Controller;
            response.Action = action;
            // Built before the permission check and used twice: once for the lookup and once for
            // the read-back after saving.
            var filter = PredicateBuilder.New<audit_column_settingsViewModel>(true);

            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
           

            audit_column_settingsViewModel row = null;
            try
            {
                // 若無權限進入就 return
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync yields null when nothing matches the key and the optional
                // owner condition.
                row = await myRepository.SingleOrDefaultAsync<audit_column_settingsViewModel>(filter);
                if (row != null)
                {
                    // Patch copies only the changed properties onto row, so untouched fields keep
                    // their stored values.
                    entity.Patch(row);
                    myRepository.Update(row);

                    await myRepository.SaveAsync(String.Format("更新{0}.{1}.{2}", schemaname, tablename, columnname));
                }
                else
                {
                    // The failure is recorded in the repository's own flags so that the shared
                    // DidError check below handles it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Reads the row again with the same filter so the response shows what is
                    // stored after the save.
                    response.Model = await myRepository.SingleOrDefaultAsync<audit_column_settingsViewModel>(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新{0}.{1}.{2}失敗", schemaname, tablename, columnname);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Adds a new column setting taken entirely from the request body; there are no route
        /// parameters and no owner check. It requires Auth.CanEditTable(). A null body is turned
        /// into an error with the message 查無資料來源資料.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<audit_column_settingsViewModel>> InsertAsync(audit_column_settingsViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = this.GetLoginUserName();
            // Logging runs before the null check, so a missing body is logged as the JSON text
            // null.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new AuditTableDetailRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<audit_column_settingsViewModel> response = new SingleModelResponse<audit_column_settingsViewModel>();

            response.Controller = Controller;
            response.Action = action;

            try
            {
                // 若無權限進入就 return
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (entity != null)
                {
                    // The key values are captured only to name the new row in the save
                    // description.
                    string schemaname = entity.schemaname;
                    string tablename = entity.tablename;
                    string columnname = entity.columnname;
                    myRepository.Insert(entity);

                    await myRepository.SaveAsync(String.Format("新增{0}.{1}.{2}",schemaname, tablename, columnname));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response returns the same entity object that was passed to Insert.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Deletes one column setting by its full key, limited to the caller's own rows when
        /// Auth.IsOwner() is true, and requires Auth.CanEditTable(). A missing row is not treated
        /// as an error. In that case the response reports success with the message 查無資料 and a null
        /// Model. After a real delete, Model holds the removed row.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<audit_column_settingsViewModel>> DeleteAsync(string schemaname, string tablename, string columnname)
        {
            string action = "DeleteAsync";
            loginUserName = this.GetLoginUserName();
            myRepository = new AuditTableDetailRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<audit_column_settingsViewModel> response = new SingleModelResponse<audit_column_settingsViewModel>();

            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<audit_column_settingsViewModel>(true);

            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
      
            try
            {
                // 若無權限進入就 return
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is looked up first because the repository's DeleteAsync takes the
                // entity, not its key.
                var entity = await myRepository.SingleOrDefaultAsync<audit_column_settingsViewModel>(filter);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);

                    await myRepository.SaveAsync(String.Format("刪除{0}.{1}.{2}", schemaname, tablename, columnname));
                }
                else
                {
                    // Keeping DidError false means an unmatched key, or a repeated delete, still
                    // returns a successful response.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("刪除{0}.{1}.{2}失敗", schemaname, tablename, columnname);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Returns in Model the string that the repository's Get_insert_sqlAsync builds for the
        /// given column, at a fixed route. It needs only Auth.CanTable(), the same right as
        /// listing. On failure, both ErrorMessage and Message carry the repository's ErrorMessage.
        /// </summary>
        [HttpGet]
        [Route("api/AuditTableDetail/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string schemaname, string tablename, string columnname)
        {
            string action = "getInsertSQLAsync";
            loginUserName = this.GetLoginUserName();
            myRepository = new AuditTableDetailRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            // 若無權限進入就 return
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Any error is read from the repository's DidError flag after the call.
            response.Model = await myRepository.Get_insert_sqlAsync(schemaname, tablename, columnname);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Follows the same flow as getInsertSQLAsync but fills Model from Get_update_sqlAsync, at
        /// its own fixed route.
        /// </summary>
        [HttpGet]
        [Route("api/AuditTableDetail/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string schemaname, string tablename, string columnname)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = this.GetLoginUserName();
            myRepository = new AuditTableDetailRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // 若無權限進入就 return
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            response.Model = await myRepository.Get_update_sqlAsync(schemaname, tablename, columnname);
           

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
