/*
 * Exposes Web API actions that list, read, update, patch, insert and delete
 * file_export_sql_statementViewModel rows, and that return generated insert and update SQL text.
 * Each action reads the login user name and builds a fresh FileExportSqlStatementRepository over
 * the controller's single CommSBPEntities context. It then stamps a response with the controller
 * and action names and checks Auth.CanBatch for reads or Auth.CanEditBatch for writes. After
 * calling the repository, it copies the repository's DidError, ErrorMessage and Message into the
 * response. Single rows are addressed by a six-part key (exec_file_seq, schemaname, tablename,
 * db_conn_id, parameter_column_group, src_export_type_key), and before returning a response each
 * action logs it as JSON and closes the repository.
 */
using LandeTo.Responses;
using System;
using System.Linq;
using System.Web.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using System.Web.Http.OData;
using LinqKit;
using SBPUTIL;

namespace LandeTo.Controllers
{
    using System.Web.Http.Description;

    /// <summary>
    /// Requests must pass the Web API authorization filter before any action runs; the per-action
    /// Auth checks below are a second gate that answers with an error response rather than an HTTP
    /// failure.
    /// </summary>
    [Authorize]
    public class FileExportSqlStatementController : BaseApiController
    {


        /// <summary>
        /// Replaced at the start of every action, so it refers to the repository of the call in
        /// progress; each action closes it before returning its response.
        /// </summary>
        private FileExportSqlStatementRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository the actions build,
        /// so all repository work done through this controller shares this one context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the top of each action and passed to the repository
        /// constructor.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to the repository as its name, while Controller below is stamped on every
        /// response and on every log entry.
        /// </summary>
        private string repository_name = "FileExportSqlStatement";
        private string Controller = "FileExportSqlStatement";

        public FileExportSqlStatementController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        #region CRUD

        /// <summary>
        /// 查詢檔案匯出SQL陳述維護資料列表方法
        /// </summary>
        /// <returns>傳回檔案匯出SQL陳述維護資料列表</returns>
        /// <remarks>
        /// 注意：你若有安裝上 WebAPI 測試工具，WebAPI 專案運行後，可以輸入 <a href="http://localhost:44316/api/FileExportSqlStatementhelp?&top=10">http://localhost:44316/api/FileExportSqlStatementHelp?&top=100</a>網址，啟始測試
        /// </remarks>
        /// <param name="exec_file_seq"></param>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="sql_statement"></param>
        /// <param name="src_export_type_key"></param>
        /// <param name="pageSize">每頁幾筆</param>
        /// <param name="pageNumber">第幾頁</param>
        [HttpGet]
        public async Task<ListModelResponse<file_export_sql_statementViewModel>> GetListsAsync(long? exec_file_seq = null, string schemaname = "", string tablename = "", string sql_statement = "", string src_export_type_key = "",int pageSize = 0, int pageNumber = 0)
        {
            // The action name goes to the repository, to the response and to every log line
            // written for this call.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_export_sql_statementViewModel> response = new ListModelResponse<file_export_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Failures arrive two ways: as an exception, handled by the catch below, or as
            // DidError set on the repository, which is checked right after the query.
            try
            {
                // Without batch read rights the method returns DidError with no Model; it closes
                // the repository itself because the early return skips the closing block at the
                // end.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The paging values are echoed back unchanged and passed straight to QueryAsync,
                // which decides how a zero size or page number is treated.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // LinqKit's PredicateBuilder.New(true) starts from a predicate that accepts every
                // row, so with no filter arguments all rows qualify, and each And below narrows
                // the set.
                var query = PredicateBuilder.New<file_export_sql_statementViewModel>(true); //建立判斷式

                // exec_file_seq and schemaname must match exactly, while tablename, sql_statement
                // and src_export_type_key only need to contain the given text; for example
                // tablename "order" also matches "order_detail". A null or empty string adds no
                // condition at all.
                if (exec_file_seq != null)
                {
                    query = query.And(p => p.exec_file_seq == exec_file_seq);
                }

                if (!(string.IsNullOrEmpty(schemaname)))
                {
                    query = query.And(p => p.schemaname == schemaname);
                }

                if (!(string.IsNullOrEmpty(tablename)))
                {
                    query = query.And(p => p.tablename.Contains(tablename));
                }

                if (!(string.IsNullOrEmpty(sql_statement)))
                {
                    query = query.And(p => p.sql_statement.Contains(sql_statement));
                }

                if (!(string.IsNullOrEmpty(src_export_type_key)))
                {
                    query = query.And(p => p.src_export_type_key.Contains(src_export_type_key));
                }

                // The combined predicate goes to the repository as an expression, together with
                // the paging values, and the result becomes the response Model.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, query);

                // The repository reports failure through its own DidError, ErrorMessage and
                // Message rather than by throwing, so this check has to come before the row counts
                // are read.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count of all matching rows and PageRows the number
                // actually returned. With 250 matches and a page of 10, the message reads "Total
                // of records: 250,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows,response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }


            }
            catch (Exception ex)
            {
                // Any exception becomes an error response carrying the text from
                // util.GetException. The repository is closed here because DidError now makes the
                // final block skip its own Close.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

                

            // Successful calls are logged at Warn level and the repository is closed here; each
            // error path above has already closed it, so Close runs once per completed call.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

        /// <summary>
        /// 查詢檔案匯出SQL陳述維護資料方法
        /// </summary>
        /// <returns>傳回檔案匯出SQL陳述維護資料</returns>
        /// <remarks>
        /// 注意：你若有安裝上 WebAPI 測試工具，WebAPI 專案運行後，可以輸入 <a href="http://localhost:44316/api/FileExportSqlStatementhelp?&top=10">http://localhost:44316/api/FileExportSqlStatementHelp?&top=100</a>網址，啟始測試
        /// </remarks>
        /// <param name="exec_file_seq"></param>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="db_conn_id"></param>
        /// <param name="parameter_column_group"></param>
        /// <param name="src_export_type_key"></param>
        [HttpGet]
        public async Task<SingleModelResponse<file_export_sql_statementViewModel>> GetAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_export_sql_statementViewModel> response = new SingleModelResponse<file_export_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Every one of the six arguments becomes an equality condition, including empty
            // strings, unlike the list action, which skips empty filters; SingleOrDefaultAsync
            // below expects at most one match.
            var query = PredicateBuilder.New<file_export_sql_statementViewModel>(true); //建立判斷式
            query = query.And(p => p.exec_file_seq == exec_file_seq);
            query = query.And(p => p.schemaname == schemaname);
            query = query.And(p => p.tablename == tablename);
            query = query.And(p => p.db_conn_id == db_conn_id);
            query = query.And(p => p.parameter_column_group == parameter_column_group);
            query = query.And(p => p.src_export_type_key == src_export_type_key);

            try
            {
                // Same read-permission gate as the list action: it returns early and closes the
                // repository itself.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Model is null when no row matches, and that case alone is not treated as an
                // error.
                response.Model = await myRepository.SingleOrDefaultAsync(query);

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
                // Which success message is chosen depends on the repository's GetTotalRows, not on
                // whether Model came back null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Exceptions become an error response and close the repository; the final block is
                // then skipped because DidError is set.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            // Normal completion is logged at Warn and the repository is closed exactly once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 更新檔案匯出SQL陳述維護資料方法
        /// </summary>
        /// <remarks>
        /// 注意：你若有安裝上 WebAPI 測試工具，WebAPI 專案運行後，可以輸入 <a href="http://localhost:44316/api/FileExportSqlStatementhelp?&top=10">http://localhost:44316/api/FileExportSqlStatementHelp?&top=100</a>網址，啟始測試
        /// </remarks>
        /// <param name="exec_file_seq"></param>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="db_conn_id"></param>
        /// <param name="parameter_column_group"></param>
        /// <param name="src_export_type_key"></param>
        /// <param name="entity"></param>
        [HttpPut]
        public async Task<SingleModelResponse<file_export_sql_statementViewModel>> UpdateAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key, [FromBody] file_export_sql_statementViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The submitted body is logged as JSON before the permission check, so refused
            // requests also leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_sql_statementViewModel> response = new SingleModelResponse<file_export_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The six key parts from the request overwrite whatever the body carries, so the
            // entity handed to Update holds the addressed key and not the body's key values.
            entity.exec_file_seq = exec_file_seq;
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.db_conn_id = db_conn_id;
            entity.parameter_column_group = parameter_column_group;
            entity.src_export_type_key = src_export_type_key;

            try
            {
                // Writes require Auth.CanEditBatch, a separate right from the Auth.CanBatch check
                // used by the read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                

                // Update receives the entity first and SaveAsync is then called with a description
                // built from the key; for key 5, dbo, orders, c1, g1, k1 it reads
                // "更新5-dbo.orders-c1-g1-k1".
                myRepository.Update(entity);

                await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key));

                // Success is judged by the repository's DidError after the save, and the response
                // returns the submitted entity object itself rather than a reloaded copy.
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
                // The failure message repeats all six key values, so the log shows which row the
                // update was aimed at.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}失敗", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key);

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close(); 
            }

            // Only the success path reaches this block; every failure branch has already logged
            // and closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 修補檔案匯出SQL陳述維護資料方法
        /// </summary>
        /// <remarks>
        /// 注意：你若有安裝上 WebAPI 測試工具，WebAPI 專案運行後，可以輸入 <a href="http://localhost:44316/api/FileExportSqlStatementhelp?&top=10">http://localhost:44316/api/FileExportSqlStatementHelp?&top=100</a>網址，啟始測試
        /// </remarks>
        /// <param name="exec_file_seq"></param>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="db_conn_id"></param>
        /// <param name="parameter_column_group"></param>
        /// <param name="src_export_type_key"></param>
        /// <param name="entity"></param>
        [HttpPatch]
        public async Task<SingleModelResponse<file_export_sql_statementViewModel>> PatchAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key, Delta<file_export_sql_statementViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta holds only the properties present in the request body; it is logged before
            // the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_sql_statementViewModel> response = new SingleModelResponse<file_export_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // One six-part key filter serves twice: it loads the row to patch and reloads it after
            // the save.
            var filter = PredicateBuilder.New<file_export_sql_statementViewModel>(true); //建立判斷式
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);
            filter = filter.And(p => p.src_export_type_key == src_export_type_key);

            file_export_sql_statementViewModel origEntity = null;

            try
            {
                // Patching is a write, so it needs Auth.CanEditBatch; refusal closes the
                // repository and returns early.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                origEntity = await myRepository.SingleOrDefaultAsync(filter);

                // entity.Patch copies only the properties set in the request onto the loaded row
                // and leaves all others at their stored values. The patched row is then passed to
                // Update and saved with the same key-based description as UpdateAsync.
                if (origEntity != null)
                {
                    //修補原資料
                    entity.Patch(origEntity);
                    //儲存更新資料
                    myRepository.Update(origEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key));
                }
                else
                {
                    // A missing row is recorded on the repository as an error, so the shared
                    // DidError check below turns it into an error response; Message keeps whatever
                    // the repository already held.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";

                }

                // On success ErrorMessage is cleared and Model comes from a second read with the
                // original key values, so it shows what the repository returns after the save.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = await myRepository.SingleOrDefaultAsync(filter); //由於 Patch ,重新取得修補後資料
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
                // This catch uses a generic failure message without the key values, unlike
                // UpdateAsync.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success path: log at Warn and close once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 新增檔案匯出SQL陳述維護資料方法
        /// </summary>
        /// <remarks>
        /// 注意：你若有安裝上 WebAPI 測試工具，WebAPI 專案運行後，可以輸入 <a href="http://localhost:44316/api/FileExportSqlStatementhelp?&top=10">http://localhost:44316/api/FileExportSqlStatementHelp?&top=100</a>網址，啟始測試
        /// </remarks>
        /// <param name="entity"></param>
        [HttpPost]
        public async Task<SingleModelResponse<file_export_sql_statementViewModel>> InsertAsync([FromBody] file_export_sql_statementViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged before the permission check, as in the other write
            // actions.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_sql_statementViewModel> response = new SingleModelResponse<file_export_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Inserting needs Auth.CanEditBatch; refusal closes the repository and returns
                // before anything is added.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                

                // A missing body is recorded as a repository error rather than raising an
                // exception. With a body, InsertAsync adds it and SaveAsync writes it with a
                // description holding only exec_file_seq, for example "新增5".
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                // On success Model is the same object that was passed to InsertAsync.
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
                // Exceptions from insert or save become a generic failure response and close the
                // repository.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");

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
        /// 刪除檔案匯出SQL陳述維護資料方法
        /// </summary>
        /// <remarks>
        /// 注意：你若有安裝上 WebAPI 測試工具，WebAPI 專案運行後，可以輸入 <a href="http://localhost:44316/api/FileExportSqlStatementhelp?&top=10">http://localhost:44316/api/FileExportSqlStatementHelp?&top=100</a>網址，啟始測試
        /// </remarks>
        /// <param name="exec_file_seq"></param>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="db_conn_id"></param>
        /// <param name="parameter_column_group"></param>
        /// <param name="src_export_type_key"></param>
        [HttpDelete]
        public async Task<SingleModelResponse<file_export_sql_statementViewModel>> DeleteAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_sql_statementViewModel> response = new SingleModelResponse<file_export_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The six key parts form an exact-match filter that is used to load the row before
            // deleting it.
            var query = PredicateBuilder.New<file_export_sql_statementViewModel>(true); //建立判斷式
            query = query.And(p => p.exec_file_seq == exec_file_seq);
            query = query.And(p => p.schemaname == schemaname);
            query = query.And(p => p.tablename == tablename);
            query = query.And(p => p.db_conn_id == db_conn_id);
            query = query.And(p => p.parameter_column_group == parameter_column_group);
            query = query.And(p => p.src_export_type_key == src_export_type_key);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The row is loaded first so that it can be passed to DeleteAsync and returned to
                // the caller afterwards.
                var entity = await myRepository.SingleOrDefaultAsync(query);
                
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}.{2}-{3}-{4}-{5}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key));
                }
                else
                {
                    // A missing row counts as success: DidError stays false, Message reports no
                    // data and Model is null, so deleting an absent key answers without an error.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                // On success Model carries the values of the row that was deleted.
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
                // Exceptions from the lookup, delete or save become a generic failure response and
                // close the repository.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success path, including the no-data case: log at Warn and close once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        #endregion



        #region Other Function

        /// <summary>
        /// 取得Insert Sql陳述
        /// </summary>
        /// <returns>傳回Insert Sql陳述</returns>
        [HttpGet]
        [Route("api/tb_file_map_set/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            // This action has no try/catch, so an exception from the repository call propagates
            // out of the action instead of becoming a DidError response.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            // The read-permission check runs first; refusal closes the repository and returns with
            // no Model.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The six key parts are passed straight to Get_insert_sqlAsync, and the statement text
            // it returns becomes the Model.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key);

            // On error, Model keeps whatever the repository returned; the repository is closed
            // here and the final block is then skipped.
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

            // Only a successful call reaches this log-and-close step.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

        /// <summary>
        /// 取得Update Sql陳述
        /// </summary>
        /// <returns>傳回Update Sql陳述</returns>
        [HttpGet]
        [Route("api/tb_file_map_set/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            // Mirrors getInsertSQLAsync step for step, and it also has no try/catch, so exceptions
            // propagate to the caller.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            // Same Auth.CanBatch gate; refusal closes the repository and returns early.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The six key parts go to Get_update_sqlAsync, and its returned text becomes the
            // Model.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key);

            // Repository errors are copied into the response and the repository is closed here, so
            // the final block does not close it again.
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

            // Successful calls are logged at Warn and the repository is closed once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }


        #endregion



    }

}
