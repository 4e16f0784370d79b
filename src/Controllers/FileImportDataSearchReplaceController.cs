/*
 * Exposes authorized Web API actions that list, read, replace, partially update, insert and delete
 * search-and-replace rows keyed by schema name, table name, column name and search value, plus two
 * GET routes that return SQL text built for one such row. Each action first reads the login user
 * name and builds a fresh FileImportDataSearchReplaceRepository over the controller's one
 * CommSBPEntities context. It then checks a permission through Auth (CanBatch for reads and SQL
 * text, CanEditBatch for writes) and passes the real work to the repository. Outcomes come back in
 * a response object whose DidError, ErrorMessage and Message are copied from the repository's own
 * error fields or from a caught exception. The handled paths log the serialized response to NLog,
 * Error on failure and Warn on success, and close the repository before returning.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;

using SBPUTIL;

using LinqKit;

using Newtonsoft.Json;

using LandeTo.Responses;

using System;

using System.Linq;

using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// FileImportDataSearchReplace
    /// </summary>
    [Authorize]
    public class FileImportDataSearchReplaceController : BaseApiController
    {
        /// <summary>
        /// Replaced by a new repository at the start of every action, so it only refers to the
        /// repository of the action now running; the null checks before Close guard a field that
        /// each action assigns before its first use.
        /// </summary>
        private FileImportDataSearchReplaceRepository myRepository;
        /// <summary>
        /// Built once per controller instance and handed to every repository its actions create, so
        /// those repositories share one context and its change tracking.
        /// </summary>
        private CommSBPEntities drarovioDbContext;

        /// <summary>
        /// Refilled from GetLoginUserName at the start of each action and passed to the repository
        /// together with the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each repository constructor, alongside the user and action names, to identify
        /// this data set.
        /// </summary>
        private string repository_name = "FileImportDataSearchReplace";
        /// <summary>
        /// Copied into response.Controller and used as the controller name in every WriteNLog call.
        /// </summary>
        private string Controller = "FileImportDataSearchReplace";

        /// <summary>
        /// FileImportDataSearchReplace
        /// </summary>
        public FileImportDataSearchReplaceController()
        {
            // Only the context is built here; repositories are created later, per action, because
            // they also need the user and action names that are known only once a request arrives.
            drarovioDbContext = new CommSBPEntities();
        }
        #region GetListsAsync 查詢全部資料
        /// <summary>
        /// 查詢清單
        /// </summary>
        ///<param name="pageSize">每頁資料數</param>
        ///<param name="pageNumber">頁數</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<data_search_replaceViewModel>> GetListsAsync(string schemaname, string tablename, string columnname, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = false)
        {
            // The action name labels the response, the log entries and the repository created
            // below.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();

            // The repository is created before the permission check so that the denied branch can
            // close it like every other exit.
            myRepository = new FileImportDataSearchReplaceRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<data_search_replaceViewModel> response = new ListModelResponse<data_search_replaceViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Listing needs only CanBatch; on denial the response carries "無權限執行" and is
                // returned before any filter is built or query is run.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Paging values are echoed into the response as received; how zero or out-of-range
                // values are treated is left to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both builders start from true, so conditions are narrowed from all rows;
                // keyword_condition is kept separate so its two Or terms form one group before
                // that group is And-ed into p1.
                ExpressionStarter<data_search_replaceViewModel> p1 = PredicateBuilder.New<data_search_replaceViewModel>(true);
                ExpressionStarter<data_search_replaceViewModel> keyword_condition = PredicateBuilder.New<data_search_replaceViewModel>(true);

                // Schema and table must match exactly, but the column only has to contain the
                // given text: a columnname of "name" matches both "name" and "user_name".
                p1.And(p => p.schemaname == schemaname);
                p1.And(p => p.tablename == tablename);
                p1.And(p => p.columnname.Contains(columnname));
                // With keyword "abc" the final filter is schema && table && column-contains &&
                // (search_value contains "abc" || replace_value contains "abc"); with an empty or
                // null keyword the group is never added and only the first three conditions apply.
                if (!string.IsNullOrEmpty(keyword))
                {
                    keyword_condition.Or(p => p.search_value.Contains(keyword));
                    keyword_condition.Or(p => p.replace_value.Contains(keyword));
                    p1.And(keyword_condition);
                }

                //開始查詢
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, p1);
                // The repository reports failures through its DidError, ErrorMessage and Message
                // fields instead of throwing, so each repository call is followed by this check;
                // the failure is copied, logged, the repository closed and the response returned
                // early.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository's count after QueryAsync, while PageRows
                // counts only the rows actually placed in Model, so the two differ whenever the
                // result spans more than one page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    // For 45 matching rows with 20 returned this reads "Total of records:
                    // 45,current of records:20"; with no matches the no-data message below is used
                    // instead.
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // The exception is turned into text by GetException and kept in the response
                // rather than rethrown, so the client receives a response object with DidError
                // set.
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            // This block runs only when no earlier branch flagged an error, so success is logged
            // once at Warn level and the repository is closed once; the error paths have already
            // closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            return response;
        }
        #endregion


        #region GetAsync 單筆查詢資料
        /// <summary>
        /// 查詢資料
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="search_value"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<data_search_replaceViewModel>> GetAsync(string schemaname, string tablename, string columnname, string search_value)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileImportDataSearchReplaceRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<data_search_replaceViewModel> response = new SingleModelResponse<data_search_replaceViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // All four key fields must match exactly, unlike the Contains match on the column in
            // GetListsAsync; the expression is only built here and is evaluated later by
            // SingleOrDefaultAsync.
            ExpressionStarter<data_search_replaceViewModel> p1 = PredicateBuilder.New<data_search_replaceViewModel>(true);
            p1.And(p => p.schemaname == schemaname);
            p1.And(p => p.tablename == tablename);
            p1.And(p => p.columnname == columnname);
            p1.And(p => p.search_value == search_value);
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }

                // Model stays null when no row matches the four keys; repository failures surface
                // through DidError rather than an exception.
                response.Model = await myRepository.SingleOrDefaultAsync(p1);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // The success or no-data wording depends on the repository's GetTotalRows, not on
                // whether Model is null; for keys dbo, t, c and x a hit reads "查詢dbo.t.c-x成功".
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}.{1}.{2}-{3}成功", schemaname, tablename, columnname, search_value);
                }
                else
                {
                    response.Message = string.Format("查詢{0}.{1}.{2}-{3}無資料", schemaname, tablename, columnname, search_value);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            return response;
        }
        #endregion

        #region UpdateAsync 更新資料
        /// <summary>
        /// 更新建檔資料ID
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="search_value"></param>
        /// <param name="entity">更新資料格式</param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<data_search_replaceViewModel>> UpdateAsync(
            string schemaname, string tablename, string columnname, string search_value,
            data_search_replaceViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before anything else, including before the
            // permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileImportDataSearchReplaceRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<data_search_replaceViewModel> response = new SingleModelResponse<data_search_replaceViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The four key values from the request overwrite whatever the body holds for them, so
            // the body cannot point the update at a different row.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;
            entity.search_value = search_value;

            try
            {
                // Every write action checks CanEditBatch rather than the CanBatch check used by
                // reads.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";

                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }

                // The body is passed to Update as a whole entity, in contrast to PatchAsync, which
                // loads the stored row first and copies only the Delta's changed properties onto
                // it.
                myRepository.Update(entity);


                // SaveAsync takes a description such as "更新dbo.t.c-x"; its outcome is read from
                // the repository's DidError and Message just after, not from a return value.
                await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}-{3}", schemaname, tablename, columnname, search_value));


                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }
                response.DidError = false;
                // On success the error and message text come from the repository, and Model is the
                // request body with its key fields overwritten, not a row read back from storage.
                response.ErrorMessage = myRepository.ErrorMessage;

                response.Message = myRepository.Message;
                response.Model = entity;
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();

                response.Message = string.Format("更新{0}.{1}.{2}-{3}失敗", schemaname, tablename, columnname, search_value);

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            return response;
        }

        #region PatchAsync 更新資料
        /// <summary>
        /// 部份更新資料
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="search_value"></param>
        /// <param name="entity">Delta模型:只允許修改應該修改的欄位，禁止修改不應該修改的欄位。防止安全漏洞，詳細看說明</param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<data_search_replaceViewModel>> PatchAsync(
            string schemaname, string tablename, string columnname, string search_value, Delta<data_search_replaceViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta itself is serialized for the Info log before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileImportDataSearchReplaceRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<data_search_replaceViewModel> response = new SingleModelResponse<data_search_replaceViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // This filter selects the row by its four keys and is used twice: to load the stored
            // row before patching and to read it back after saving.
            ExpressionStarter<data_search_replaceViewModel> filter = PredicateBuilder.New<data_search_replaceViewModel>(true);
            filter.And(p => p.schemaname == schemaname);
            filter.And(p => p.tablename == tablename);
            filter.And(p => p.columnname == columnname);
            filter.And(p => p.search_value == search_value);

            data_search_replaceViewModel entity_data = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";

                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }

                // The existing row must be loaded first because Delta.Patch copies only the
                // properties set in the request onto an existing object.
                entity_data = await myRepository.SingleOrDefaultAsync(filter);
                if (entity_data != null)
                {
                    //原本的資料先更新
                    entity.Patch(entity_data);
                    // The patched row, now holding stored values plus the changed properties, is
                    // what gets handed to Update and saved.
                    myRepository.Update(entity_data);

                    await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}-{3}", schemaname, tablename, columnname, search_value));
                }
                else
                {
                    // A missing row is recorded on the repository's own error fields so that the
                    // shared DidError check below builds the failure response, with "查無資料異常" as
                    // its error text.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is read again through the same filter after saving, so the response
                    // shows the row as it stands after the save.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                // The catch message here is the generic "更新失敗", without the key values that
                // UpdateAsync puts into its catch message.
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            return response;
        }
        #endregion
        #endregion
        #region InsertAsync 新增資料
        /// <summary>
        /// 新增資料
        /// </summary>
        /// <param name="entity">資料模型格式</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<data_search_replaceViewModel>> InsertAsync(data_search_replaceViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The posted body is logged at Info before the permission check and before the null
            // check below.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileImportDataSearchReplaceRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<data_search_replaceViewModel> response = new SingleModelResponse<data_search_replaceViewModel>();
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
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }

                // A null entity, as model binding gives for an empty body, is recorded on the
                // repository as the error "查無資料來源資料" and answered through the failure branch
                // below.
                if (entity != null)
                {
                    // The key fields are copied into locals only to build the SaveAsync
                    // description, e.g. "新增dbo.t.c-x".
                    string schemaname = entity.schemaname;
                    string tablename = entity.tablename;
                    string columnname = entity.columnname;
                    string search_value = entity.search_value;

                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}.{1}.{2}-{3}", schemaname, tablename, columnname, search_value));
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
                    // Model is the posted entity itself, returned after InsertAsync and SaveAsync
                    // without being read back.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();

                response.Message = string.Format("新增失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            return response;
        }
        #endregion

        #region DeleteAsync 刪除資料
        /// <summary>
        /// 刪除資料
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="search_value"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<data_search_replaceViewModel>> DeleteAsync(
            string schemaname, string tablename, string columnname, string search_value)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileImportDataSearchReplaceRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<data_search_replaceViewModel> response = new SingleModelResponse<data_search_replaceViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The row to delete is selected by exact match on all four keys, the same way GetAsync
            // selects its row.
            ExpressionStarter<data_search_replaceViewModel> filter = PredicateBuilder.New<data_search_replaceViewModel>(true);
            filter.And(p => p.schemaname == schemaname);
            filter.And(p => p.tablename == tablename);
            filter.And(p => p.columnname == columnname);
            filter.And(p => p.search_value == search_value);
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";

                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }

                // The row is loaded first because the repository's DeleteAsync takes the entity
                // rather than its keys.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}.{1}.{2}-{3}", schemaname, tablename, columnname, search_value));
                }
                else
                {
                    // A missing row is not treated as an error: DidError stays false and Message
                    // becomes "查無資料", so the client gets a success response whose Model is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the row that was deleted, or null when nothing matched.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    if (myRepository != null)
                        myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("刪除失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }
            return response;
        }
        #endregion

        /// <summary>
        /// 取得新增SQL語法
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="search_value"></param>
        [HttpGet]
        [Route("api/FileImportDataSearchReplace/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(
            string schemaname, string tablename, string columnname, string search_value)
        {
            // Unlike the other actions, this one is reached through its fixed route
            // api/FileImportDataSearchReplace/get_insert_sql.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileImportDataSearchReplaceRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // The permission check and the repository call here sit outside any try block; only
            // CanBatch is required, the same as for the read actions.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";

                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
                return response;
            }

            // The repository builds the insert statement text from the four key values; Model
            // carries it as a string, and this method does not run it.
            response.Model = await myRepository.Get_insert_sqlAsync(schemaname, tablename, columnname, search_value);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
                return response;
            }
            else
            {
                // After the early return above, DidError is false here, so the final block below
                // always logs at Warn and closes the repository.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 取得更新SQL語法
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="search_value"></param>
        [HttpGet]
        [Route("api/FileImportDataSearchReplace/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(
            string schemaname, string tablename, string columnname, string search_value)
        {
            // Same flow as getInsertSQLAsync, reached through the fixed route
            // api/FileImportDataSearchReplace/get_update_sql.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileImportDataSearchReplaceRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Returning update SQL text also needs only CanBatch, not the CanEditBatch required by
            // the write actions.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";

                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
                return response;
            }

            // The repository builds the update statement text for the row identified by the four
            // keys and returns it as a string in Model; this method does not run it.
            response.Model = await myRepository.Get_update_sqlAsync(schemaname, tablename, columnname, search_value);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
                return response;
            }
            else
            {
                // Reaching this branch means the repository reported no error, so the response
                // takes the repository's message and the final block logs at Warn and closes the
                // repository.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                if (myRepository != null)
                    myRepository.Close();
            }

            return response;
        }


    }
}
