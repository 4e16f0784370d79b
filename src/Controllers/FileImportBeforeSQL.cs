/*
 * Exposes HTTP endpoints to list, read, insert, replace, patch and delete rows of the
 * file_import_before_sql view model, and to fetch generated insert and update SQL text for one
 * row. Every action follows the same sequence: read the login name, build a fresh
 * FileImportBeforeSQLRepository on the shared context, check batch permission, call the
 * repository, and copy its DidError, ErrorMessage and Message flags into the response envelope.
 * Rows are identified by the five-part key exec_file_seq, schemaname, tablename, db_conn_id and
 * parameter_column_group, which single-row actions turn into a LinqKit predicate. Each outcome is
 * serialized to JSON and logged before the response is returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using Newtonsoft.Json;
using SBPUTIL;
using LandeTo.Responses;
using LinqKit;
using System.Linq.Expressions;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API authorization admits only authenticated callers; the Auth.CanBatch and
    /// Auth.CanEditBatch checks inside each action then separate read rights from write rights.
    /// </summary>
    [System.Web.Http.Authorize]
    public class FileImportBeforeSQLController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action so the repository is built with that action's
        /// name; Close is called on it before the action returns, except where an exception escapes
        /// the two SQL-text actions.
        /// </summary>
        private FileImportBeforeSQLRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this instance
        /// builds.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the top of each action and passed to the repository
        /// constructor.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor; the Controller field below holds the same text for
        /// responses and log entries.
        /// </summary>
        private string repository_name = "FileImportBeforeSQL";
        /// <summary>
        /// Copied into every response's Controller property and used as the controller name in
        /// every WriteNLog call.
        /// </summary>
        private string Controller = "FileImportBeforeSQL";

        public FileImportBeforeSQLController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Paged list query in which each supplied argument narrows the result and an omitted one
        /// is ignored; reading requires Auth.CanBatch.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_import_before_sqlViewModel>> GetListsAsync(long? exec_file_seq = null, string schemaname = "", string tablename = "", int pageSize = 0, int pageNumber = 0)
        {
            // The action name goes to the repository, the response and every log entry, so it must
            // match the method for logs to be traced.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeSQLRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<file_import_before_sqlViewModel> response = new ListModelResponse<file_import_before_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Authorize
                if (!Auth.CanBatch())
                {
                    // A failed permission check produces an error response without touching the
                    // data; the repository is closed before the early return because the shared
                    // close at the end is skipped.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Paging values are echoed back unchanged; how 0 is treated is decided inside
                // QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Starting from a predicate that matches every row means that when no filter
                // argument is given, the query returns all rows.
                var filter = PredicateBuilder.New<file_import_before_sqlViewModel>(true);
                // Example: exec_file_seq=5, schemaname="dbo", tablename="" adds exec_file_seq == 5
                // and schemaname == "dbo", while the empty tablename adds no condition.
                if (exec_file_seq.HasValue)
                {
                    filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                }
                if (!string.IsNullOrEmpty(schemaname))
                {
                    filter = filter.And(p => p.schemaname == schemaname);
                }
                if (!string.IsNullOrEmpty(tablename))
                {
                    // Unlike the exact matches above, tablename is a substring match, so "ord"
                    // also matches "orders".
                    filter = filter.And(p => p.tablename.Contains(tablename));
                }
                // The repository applies the filter and paging; failures are reported through its
                // DidError flag instead of an exception.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count for the whole filter, while PageRows counts
                // only the rows returned on this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    // Example: 42 matching rows with 10 on the page gives "Total of records:
                    // 42,current of records:10".
                    response.Message = $"Total of records: {response.TotalRows},current of records:{response.PageRows}";
                }
                else
                {
                    // A zero total is still a success (DidError stays false); only the message
                    // changes to the no-data text.
                    response.Message = "查詢無資料";
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response; the repository is closed here because
                // the success block below is skipped when DidError is true.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = "查詢失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Each path closes the repository once: early returns and the catch close it
            // themselves, and this block covers success. Successful calls are logged at Warn level
            // and errors at Error.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Reads a single row by its full five-part key with exact matches on every part; requires
        /// Auth.CanBatch.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_import_before_sqlViewModel>> GetAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeSQLRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_before_sqlViewModel> response = new SingleModelResponse<file_import_before_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Unlike the list query, all five conditions are always added, so an empty or null key
            // part is compared as given and is not skipped.
            var filter = PredicateBuilder.New<file_import_before_sqlViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);
            try
            {
                // Authorize
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // When no row matches, Model stays null and the response is still a success, with
                // the no-data message.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on the row count the repository reports after the lookup,
                // not on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = $"查詢成功";
                }
                else
                {
                    response.Message = "查詢無資料";
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = "查詢失敗";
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
        /// Full replacement of one row, keyed by the query-string values; the request body supplies
        /// the other columns. Requires Auth.CanEditBatch.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_import_before_sqlViewModel>> UpdateAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, file_import_before_sqlViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before any permission check, so rejected
            // requests are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportBeforeSQLRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_before_sqlViewModel> response = new SingleModelResponse<file_import_before_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The key from the URL overwrites whatever key the body carries, so the row updated is
            // always the one named in the URL.
            entity.exec_file_seq = exec_file_seq;
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.db_conn_id = db_conn_id;
            entity.parameter_column_group = parameter_column_group;
            try
            {
                // Authorize
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only marks the entity; nothing is written until SaveAsync, whose text
                // argument describes the operation.
                myRepository.Update(entity);
                // Example: key 5, dbo, orders, c1, g1 gives a description ending in
                // "5-dbo.orders-c1-g1"; schema and table are joined with a dot here.
                await myRepository.SaveAsync($"更新{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}");
                // On success the response echoes the entity as sent, not a row read back from the
                // database.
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
                response.ErrorMessage = util.GetException(ex);
                // The failure message joins schema and table with a hyphen, unlike the dot used in
                // the save description.
                response.Message = $"更新{exec_file_seq}-{schemaname}-{tablename}-{db_conn_id}-{parameter_column_group}失敗";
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
        /// Partial update: only the properties present in the Delta body are changed, on the row
        /// found by the five-part key. Requires Auth.CanEditBatch.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_import_before_sqlViewModel>> PatchAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, Delta<file_import_before_sqlViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta itself is serialized to the log before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportBeforeSQLRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_before_sqlViewModel> response = new SingleModelResponse<file_import_before_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The same exact-match key predicate is used twice: to load the row before patching
            // and to reload it after saving.
            var filter = PredicateBuilder.New<file_import_before_sqlViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);
            file_import_before_sqlViewModel tempEntity = null;
            try
            {
                // Authorize
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Patching needs the stored row first, because Delta.Patch copies only the changed
                // properties onto an existing object.
                tempEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (tempEntity != null)
                {
                    // Properties not set in the request keep their stored values in tempEntity.
                    entity.Patch(tempEntity);
                    myRepository.Update(tempEntity);
                    await myRepository.SaveAsync($"更新{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}");
                }
                else
                {
                    // A missing row is recorded on the repository's error flag so the shared error
                    // branch below reports it like any other repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save, the row is queried again, so the response shows the
                    // stored state rather than the patched object in memory.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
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
                // Exceptions from the lookup, the patch, the save or the reload all end here with
                // one generic update-failed message.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"更新失敗";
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
        /// Adds one row from the request body; requires Auth.CanEditBatch.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_import_before_sqlViewModel>> InsertAsync(file_import_before_sqlViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The body is logged before the null check, so a missing body is logged as JSON null.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportBeforeSQLRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_before_sqlViewModel> response = new SingleModelResponse<file_import_before_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Authorize
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body, such as an empty or unparseable request, is turned into a
                // repository error instead of an exception.
                if (entity != null)
                {
                    // InsertAsync stages the entity; SaveAsync then commits it with a description
                    // built from the entity's own key fields.
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync($"新增{entity.exec_file_seq}-{entity.schemaname}.{entity.tablename}-{entity.db_conn_id}-{entity.parameter_column_group}");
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
                    // Success uses a fixed message, and failure uses the fixed insert-failed
                    // message; the repository's Message is not passed through here.
                    response.Message = $"新增成功";
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = "新增失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"新增失敗";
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
        /// Removes the row named by the five-part key; requires Auth.CanEditBatch.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_import_before_sqlViewModel>> DeleteAsync(long exec_file_seq, string schemaname,string tablename, string db_conn_id, string parameter_column_group)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeSQLRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_before_sqlViewModel> response = new SingleModelResponse<file_import_before_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Exact match on every key part, so at most the row with that full key is targeted.
            var filter = PredicateBuilder.New<file_import_before_sqlViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);
            try
            {
                // Authorize
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is loaded first because the repository's DeleteAsync takes the entity,
                // not the key.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync($"刪除{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}");
                }
                else
                {
                    // A missing row counts as success: DidError is cleared, the message becomes
                    // the no-data text, and Model is returned as null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response carries the entity that was deleted, so the caller
                    // sees its last values.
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
                response.Message = "刪除失敗";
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
        /// Returns SQL text generated by the repository for inserting the keyed row, on a fixed
        /// route; requires Auth.CanBatch.
        /// </summary>
        [HttpGet]
        [Route("api/FileImportBeforeSql/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeSQLRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Authorize
            if (!Auth.CanBatch())
            {
                // The permission check here sits outside any try block, as does the repository
                // call below.
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // With no catch in this method, an exception from Get_insert_sqlAsync leaves it
            // without a logged error response and without closing the repository.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group);
            // The repository's DidError decides the outcome; on success its Message is passed
            // through and Model holds the SQL string.
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // Only the success path reaches this close, because the error branch above has already
            // closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Counterpart of getInsertSQLAsync that returns generated update SQL for the keyed row, on
        /// its own fixed route; requires Auth.CanBatch.
        /// </summary>
        [HttpGet]
        [Route("api/FileImportBeforeSql/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeSQLRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Authorize
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // As with the insert variant, an exception from Get_update_sqlAsync is not caught in
            // this method.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group);
            // Errors copy the repository's messages and are logged at Error level; success returns
            // the SQL string in Model.
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // The error branch has already closed the repository, so this block closes it only
            // after a success.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
