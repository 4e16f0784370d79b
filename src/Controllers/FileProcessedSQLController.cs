/*
 * Exposes the file_processed_sql records over Web API: a filtered, paged list, a fetch by
 * exec_file_seq, full and partial updates, insert, delete, and two GET routes that return SQL text
 * generated for one sequence. Every action follows the same path: it reads the login name, builds
 * a FileProcessedSQLRepository over the one CommSBPEntities context created in the constructor,
 * checks a permission from Auth, calls the repository, then copies the repository's DidError,
 * ErrorMessage and Message into a response envelope. Reads require CanBatch and writes require
 * CanEditBatch. Failures are logged at Error level and successes at Warn, and the repository is
 * closed on each path that returns a response.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using Newtonsoft.Json;
using LinqKit;
using SBPUTIL;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;

namespace LandeTo.Controllers
{
    /// <summary>
    /// file_processed_sql
    /// </summary>
    [System.Web.Http.Authorize]
    public class FileProcessedSQLController : BaseApiController
    {
        /// <summary>
        /// Repository
        /// </summary>
        FileProcessedSQLRepository myRepository;

        /// <summary>
        /// sbpDbContext
        /// </summary>
        CommSBPEntities sbpDbContext;

        /// <summary>
        /// 登入account
        /// </summary>
        string loginUserName;
        /// <summary>
        /// repository_name
        /// </summary>
        private string repository_name = "FileProcessedSQL";
        /// <summary>
        /// Controller
        /// </summary>
        private string Controller = "FileProcessedSQL";

        /// <summary>
        /// FileProcessedSQLController
        /// </summary>
        public FileProcessedSQLController()
        {
            // The field has no initializer, so it is always null here and a new context is always
            // created. Every repository built by the actions below is handed this same context.
            if (sbpDbContext == null)
            {
                sbpDbContext = new CommSBPEntities();
            }
        }

        #region CRUD

        /// <summary>
        /// 取得table
        /// </summary>
        /// <param name="pageSize">每page行數</param>
        /// <param name="pageNumber">第幾page</param>
        /// <param name="exec_file_seq">序號</param>
        /// <param name="sql_statement">SQL敘述</param>
        /// <param name="exec_group">執行群組</param>
        /// <param name="file_keyword">檔案比對關鍵字</param>
        /// <returns>Task</returns>
        [System.Web.Http.HttpGet]
        public async Task<ListModelResponse<file_processed_sqlViewModel>> GetListsAsync(
            long? exec_file_seq = null,
            string sql_statement = "",
            string exec_group = "",
            string file_keyword = "",
            int pageSize = 0, int pageNumber = 0)
        {
            // The action name is used three times: it is passed to the repository, stored in
            // response.Action, and used as the key for each log entry.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // Each call builds a fresh repository and stores it in the shared myRepository field.
            // The rest of the method reads that instance's DidError, ErrorMessage and Message
            // after each repository call, so it must not be replaced partway through an action.
            myRepository = new FileProcessedSQLRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<file_processed_sqlViewModel> response = new ListModelResponse<file_processed_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Read access is gated by Auth.CanBatch. On refusal the repository is closed in
                // this branch and the method returns before any query, so the closing block at the
                // end is not reached.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    // The whole serialized response is logged, so the log entry holds the same
                    // error text the caller receives.
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }

                // The paging values are echoed back unchanged, including the default of zero, and
                // the same values are passed to QueryAsync.
                response.PageSize = pageSize; //每頁幾筆
                response.PageNumber = pageNumber; //第幾頁

                // The predicate starts as true, so with no arguments every row matches. Each
                // supplied argument ANDs one more condition onto it. For example, exec_group "A"
                // and file_keyword "csv" give true && exec_group.Contains("A") &&
                // file_keyword.Contains("csv").
                var filter = PredicateBuilder.New<file_processed_sqlViewModel>(true);

                // A null sequence means no condition is added. A supplied sequence must match
                // exactly, while the three string filters below match as substrings.
                if (exec_file_seq != null) { filter = filter.And(p => p.exec_file_seq == exec_file_seq); }
                // A null or empty string adds no condition, so an empty query parameter is treated
                // the same as leaving it out.
                if (!string.IsNullOrEmpty(sql_statement)) { filter = filter.And(p => p.sql_statement.Contains(sql_statement)); }
                if (!string.IsNullOrEmpty(exec_group)) { filter = filter.And(p => p.exec_group.Contains(exec_group)); }
                if (!string.IsNullOrEmpty(file_keyword)) { filter = filter.And(p => p.file_keyword.Contains(file_keyword)); }

                response.Model = await myRepository.QueryAsync(pageSize: pageSize, pageNumber: pageNumber, filter: filter);

                // The repository reports failures through DidError rather than by throwing, so its
                // state is checked after the query and before Model is used.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }
                // PageRows counts the items actually returned in Model, while TotalRows is
                // whatever the repository reports. The message switches to the no-data text when
                // that total is not above zero.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message =string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response. Setting DidError here is what keeps the
                // success block below from closing the repository a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message =string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // This is the success tail. Only a response without error reaches it with the
            // repository still open, so it logs at Warn level and closes the repository. As a
            // result, each path that returns closes the repository once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response; //回應
        }

        /// <summary>
        /// 依KEY取得資料
        /// </summary>
        /// <param name="id">id</param>
        /// <returns>Task</returns>
        [System.Web.Http.HttpGet]
        public async Task<SingleModelResponse<file_processed_sqlViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileProcessedSQLRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_processed_sqlViewModel> response = new SingleModelResponse<file_processed_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The key filter is built before the try block and compares exec_file_seq with the
            // route id.
            var filter = PredicateBuilder.New<file_processed_sqlViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }

                // Model is whatever the repository returns for the key. The success message below
                // is chosen from GetTotalRows, not from whether Model is null.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }

                // These fields are reset explicitly so that a successful lookup always reports
                // DidError false and an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message =string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message =string.Format("查詢{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response; //回應
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="id">key</param>
        /// <param name="entity">更新資料集</param>
        /// <returns>Task</returns>
        [System.Web.Http.HttpPut]
        public async Task<SingleModelResponse<file_processed_sqlViewModel>> UpdateAsync(long id, [FromBody]file_processed_sqlViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The raw request body is logged before the repository is built and before the
            // permission check, so refused requests are also recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileProcessedSQLRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_processed_sqlViewModel> response = new SingleModelResponse<file_processed_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites any exec_file_seq sent in the body, so the update targets
            // the record named in the URL.
            entity.exec_file_seq = id;

            try
            {
                // Writes are gated by Auth.CanEditBatch, a different check from the CanBatch used
                // by the read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }
                // Update and SaveAsync are separate steps, and the text passed to SaveAsync names
                // the id. Any failure is reported through DidError after the save.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }
                // On success the response echoes the submitted entity as Model, not a copy re-read
                // from the store.
                response.DidError = false;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                response.Model = entity;
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response; //回應
        }

        /// <summary>
        /// 修改部份欄位
        /// </summary>
        /// <param name="id">key</param>
        /// <param name="entity">delta dataset</param>
        /// <returns>Task</returns>
        [System.Web.Http.HttpPatch]
        public async Task<SingleModelResponse<file_processed_sqlViewModel>> PatchAsync(long id, [FromBody]Delta<file_processed_sqlViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta object itself is serialized for the log, not the record it will be applied
            // to.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileProcessedSQLRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_processed_sqlViewModel> response = new SingleModelResponse<file_processed_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;


            // The same key filter is used twice: once to load the row before patching and once to
            // re-read it after saving.
            var filter = PredicateBuilder.New<file_processed_sqlViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            file_processed_sqlViewModel data = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }
                // The current row is loaded first, because a Delta can only be applied onto an
                // existing object.
                data = await myRepository.SingleOrDefaultAsync(filter);

                if (data != null)
                {
                    // Patch copies only the properties present in the request body onto the loaded
                    // row. All other properties keep their stored values, and the whole row is
                    // then passed to Update.
                    entity.Patch(data);
                    myRepository.Update(data);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is recorded on the repository's own error state, so it goes
                    // through the same error branch as a failed save.
                    myRepository.DidError =true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage ="";
                    response.Message = myRepository.Message;
                    // After a successful save the row is read again with the same filter, so Model
                    // reflects what was stored rather than the in-memory patched object.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response; //回應
        }

        /// <summary>
        /// 新增資料
        /// </summary>
        /// <param name="entity">新增資料集</param>
        /// <returns>Task</returns>
        [System.Web.Http.HttpPost]
        public async Task<SingleModelResponse<file_processed_sqlViewModel>> InsertAsync([FromBody]file_processed_sqlViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileProcessedSQLRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_processed_sqlViewModel> response = new SingleModelResponse<file_processed_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }
                //如無資料來源
                if (entity != null)
                {
                    // The description passed to SaveAsync is built after InsertAsync, using
                    // whatever exec_file_seq the entity holds at that moment.
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    // A body that did not bind to an entity is marked as a repository error, so
                    // the shared error branch below handles it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is the submitted entity object itself, as it stands after the insert
                    // and save calls.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }

            }
            catch (Exception ex)
            {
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
            return response; //回應
        }

        /// <summary>
        /// 依欄位刪除資料
        /// </summary>
        /// <param name="id">id</param>
        /// <returns>Task</returns>
        [System.Web.Http.HttpDelete]
        public async Task<SingleModelResponse<file_processed_sqlViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileProcessedSQLRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_processed_sqlViewModel> response = new SingleModelResponse<file_processed_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;


            var filter = PredicateBuilder.New<file_processed_sqlViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }

                // The row is loaded before deletion so that it can be returned in the response.
                file_processed_sqlViewModel data = await myRepository.SingleOrDefaultAsync(filter);

                if (data != null)
                {
                    // DeleteAsync and SaveAsync run only for a row that was found, and the
                    // SaveAsync text names the id.
                    await myRepository.DeleteAsync(data);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is not treated as an error. For example, deleting an id that
                    // has no row returns DidError false, a no-data message and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the row as it was loaded before the delete was saved.
                    response.Model = data;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response; //回應
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message =string.Format("刪除{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response; //回應
        }

        #endregion

        #region extends

        /// <summary>
        /// 取得 get_insert_sql
        /// </summary>
        /// <param name="exec_file_seq">序號</param>
        /// <returns>Task</returns>
        [System.Web.Http.HttpGet]
        [Route("api/FileProcessedSQL/get_insert_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            // Unlike the CRUD actions, this route sets up the repository and checks permission
            // outside any try block.
            myRepository = new FileProcessedSQLRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Reading the generated SQL requires the same CanBatch permission as the list and
            // fetch actions.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response; //回應
            }
            // The returned string is produced entirely by the repository for this sequence. This
            // action only wraps it and copies the repository's status.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // This error branch closes the repository but does not return. The check below
                // then skips its Close, because DidError is already true.
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // Only a result without error is logged at Warn level and closed here, which matches
            // the tail of the CRUD actions.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response; //回應
        }

        /// <summary>
        /// 取得 get_update_sql
        /// </summary>
        /// <param name="exec_file_seq">序號</param>
        /// <returns>Task</returns>
        [System.Web.Http.HttpGet]
        [Route("api/FileProcessedSQL/get_update_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            // This action mirrors getInsertSQLAsync but asks the repository for the update
            // statement instead.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileProcessedSQLRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // The same CanBatch read permission applies. On refusal the action closes the
            // repository and returns before any repository call.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response; //回應
            }
            // The text comes from Get_update_sqlAsync for the given sequence. Its status is taken
            // from the repository's DidError rather than from an exception.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // This branch closes the repository and falls through. DidError true then stops
                // the success block from closing it again.
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // A successful result is logged at Warn level and the repository is closed exactly
            // once here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response; //回應
        }

        #endregion

    }
}
