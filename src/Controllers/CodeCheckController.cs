/*
 * Provides Web API actions that list, read, create, replace, patch and delete code_check rows,
 * each keyed by schema, table and column name. It also offers two list views and two actions that
 * return generated insert or update SQL for one key. Every action follows the same pipeline: set
 * the login name, build a fresh CodeCheckRepository over the controller's shared database context,
 * and check a permission (CanBatch for reads, CanEditBatch for writes). It then runs the
 * repository call and copies the repository's DidError, ErrorMessage and Message into the
 * response. When Auth.IsOwner() is true, the list, get, update, patch and delete actions on
 * code_check rows add a creator == login user condition, so such users only reach rows they
 * created. Handled paths log the serialized response (Error on failure, Warn on success) and close
 * the repository before returning.
 */
using LinqKit;
using Newtonsoft.Json;
using NLog;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The API endpoints for code check settings.
    /// </summary>
    [Authorize]
    public class CodeCheckController : BaseApiController
    {
        /* Fields */
        #region Fields
        CodeCheckRepository myRepository;
        /// <summary>
        /// Database context created once per controller instance and handed to every repository
        /// this controller builds.
        /// </summary>
        CommSBPEntities sbpDbContext;
        /// <summary>
        /// Assigned at the start of every action from GetLoginUserName(). The owner filters capture
        /// this field and read it when the query expression is evaluated, so it must be set before
        /// any repository query runs.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to the repository constructor, while Controller below goes into responses and log
        /// entries; both hold the same text.
        /// </summary>
        String repository_name = "CodeCheck";  //Controller 名稱
        String Controller = "CodeCheck";
        #endregion

        //* Initialize CodeCheckController
        public CodeCheckController()
        {
            // Only the context is created here. The repository is built inside each action
            // instead, because its constructor also needs the login name and the action name.
            sbpDbContext = new CommSBPEntities();
        }

        /* API Methods*/
        //---------------------------------------------
        // 查詢程式代碼清單
        //---------------------------------------------
        #region Get_All
        /// <summary>
        /// 查詢程式代碼清單
        /// </summary>
        /// <param name="schemaname">資料庫結構</param>
        /// <param name="tablename">資料庫表格</param>
        /// <param name="keyword">代碼類型 或 代碼編號</param>
        /// <param name="pageSize">每頁筆數</param>
        /// <param name="pageNumber">目前頁數</param>
        /// <param name="order_type">排序: 0 升冪, 1 降冪</param>
        /// <returns>回傳訊息</returns>
        [HttpGet]
        public async Task<ListModelResponse<code_checkViewModel>> GetListsAsync(string schemaname = "", string tablename = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name is stamped on the repository, the response and every log entry for
            // this call.
            String action = "GetListsAsync";
            loginUserName = GetLoginUserName();

            // A new repository replaces whatever the field held from an earlier action on this
            // instance; all of them share sbpDbContext.
            myRepository = new CodeCheckRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<code_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Reads require CanBatch. A denied caller gets DidError with a fixed no-permission
                // message, and no query runs.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Paging values are echoed into the response as given, before the query runs.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // LinqKit starters created with true match every row until a condition is added.
                // And narrows the filter, and the first Or on keyword_filter replaces the default
                // true instead of OR-ing with it. As a result, the keyword group holds exactly the
                // listed alternatives.
                var filter = PredicateBuilder.New<code_checkViewModel>(true);
                var keyword_filter = PredicateBuilder.New<code_checkViewModel>(true);
                // Owner-scoped users are limited to rows whose creator equals their login name;
                // other callers are not restricted by creator.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // A keyword of the form schema.table is treated as an exact key, not free text.
                // For example, "dbo.orders" splits into two parts and overrides the schemaname and
                // tablename arguments with "dbo" and "orders".
                if (!String.IsNullOrEmpty(keyword))
                {
                    string[] arytemp = keyword.Split('.');
                    // Exactly two parts are required. "a.b.c" (three parts) or "orders" (one part)
                    // leaves the arguments untouched and falls through to the substring search
                    // below.
                    if (arytemp.Length == 2)
                    {
                        schemaname = arytemp[0];
                        tablename = arytemp[1];
                    }
                }

                // Exact-match conditions are added only for non-empty values, so an empty
                // schemaname or tablename does not restrict the result.
                if (!String.IsNullOrEmpty(schemaname))
                {
                    filter = filter.And(p => p.schemaname == schemaname);
                }
                if (!String.IsNullOrEmpty(tablename))
                {
                    filter = filter.And(p => p.tablename == tablename);
                }
                // The split test is repeated so a two-part keyword, already used as schema and
                // table above, is not also applied as a substring. Any other non-empty keyword
                // must appear in tablename, columnname or check_type. For example, keyword "amt"
                // keeps a row whose columnname is "total_amt" even when its tablename and
                // check_type do not contain it.
                if (!String.IsNullOrEmpty(keyword) && keyword.Split('.').Length != 2)
                {
                    keyword_filter = keyword_filter.Or(p => p.tablename.Contains(keyword));
                    keyword_filter = keyword_filter.Or(p => p.columnname.Contains(keyword));
                    keyword_filter = keyword_filter.Or(p => p.check_type.Contains(keyword));
                    // The OR group is ANDed onto the owner and exact-match conditions, so all of
                    // them must hold together.
                    filter = filter.And(keyword_filter);
                }
                // The keyword is forwarded alongside the filter. Failures the repository reports
                // through its DidError flag are checked next; exceptions go to the catch block.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type, keyword);
                // On a repository error, its messages are copied into the response, and the method
                // logs, closes and returns early.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is whatever count the repository holds after the query. PageRows is
                // the number of items in the returned Model, so the two differ when the result is
                // paged.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message wording depends on the repository total, not on PageRows. An empty
                // page with a non-zero total still reports the counts.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = String.Format("查詢無資料");
            }
            catch (Exception ex)
            {
                // Any exception in the try block, including one from the permission check or the
                // query, becomes an error response whose ErrorMessage is the text
                // util.GetException builds from it.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only a run without errors reaches this close; every error path has already closed
            // the repository. Successful results are logged at Warn level with the whole
            // serialized response, including the returned rows.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion
        //---------------------------------------------
        // 查詢程式代碼與程式代碼都相同的清單
        //---------------------------------------------
        #region Get_All
        /// <summary>
        /// 查詢程式代碼與程式代碼都相同的清單
        /// </summary>
        /// <param name="keyword">代碼類型 或 代碼編號</param>
        /// <param name="pageSize">每頁筆數</param>
        /// <param name="pageNumber">目前頁數</param>
        /// <param name="order_type">排序: 0 升冪, 1 降冪</param>
        /// <returns>回傳訊息</returns>
        [HttpGet]
        [Route("api/CodeCheck/ViewCodeTypeCheck")]
        public async Task<ListModelResponse<vw_code_type_checkViewModel>> GetListsViewCodeTypeCheckAsync(string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // Lists rows of the vw_code_type_check view model. Unlike GetListsAsync, it builds no
            // filter and no owner restriction and hands only paging, order and keyword to the
            // repository.
            String action = "GetListsViewCodeTypeCheckAsync";
            // Each action refreshes the shared loginUserName field before building its repository.
            loginUserName = GetLoginUserName();

            myRepository = new CodeCheckRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<vw_code_type_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // The same CanBatch gate as the other read actions, with the same early return.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // The view type is selected through the generic argument, and the keyword is
                // forwarded unparsed, so no schema.table splitting happens for this view.
                response.Model = await myRepository.QueryAsync<vw_code_type_checkViewModel>(pageSize, pageNumber, order_type, keyword);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Totals, page count and message follow the same rules as in GetListsAsync.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = String.Format("查詢無資料");
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion
        //---------------------------------------------
        // 查詢程式代碼
        //---------------------------------------------
        #region Get_All
        /// <summary>
        /// 查詢程式代碼
        /// </summary>
        /// <param name="check_type">代碼分類 CodeType c_status </param>
        /// <param name="keyword">代碼編號 或 代碼說明</param>
        /// <param name="pageSize">每頁筆數</param>
        /// <param name="pageNumber">目前頁數</param>
        /// <param name="order_type">排序: 0 升冪, 1 降冪</param>
        /// <returns>回傳訊息</returns>
        [HttpGet]
        [Route("api/CodeCheck/ViewCodeCheck")]
        public async Task<ListModelResponse<vw_code_checkViewModel>> GetListsViewCodeCheckAsync(string check_type = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // Lists vw_code_check rows, optionally narrowed to one code_type and to a keyword
            // found in code_no or code_desc. No owner restriction is applied to this view.
            String action = "GetListsViewCodeCheckAsync";
            loginUserName = GetLoginUserName();

            myRepository = new CodeCheckRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<vw_code_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both starters begin as match-all. For example, check_type "c_status" with
                // keyword "01" yields code_type == "c_status" AND (code_no contains "01" OR
                // code_desc contains "01"), while two empty arguments leave the filter matching
                // every row.
                var filter = PredicateBuilder.New<vw_code_checkViewModel>(true);
                var keyword_filter = PredicateBuilder.New<vw_code_checkViewModel>(true);

                // The check_type argument is compared with the view's code_type column.
                if (!String.IsNullOrEmpty(check_type))
                {
                    filter = filter.And(p => p.code_type == check_type);
                }
                if (!String.IsNullOrEmpty(keyword))
                {
                    keyword_filter = keyword_filter.Or(p => p.code_no.Contains(keyword));
                    keyword_filter = keyword_filter.Or(p => p.code_desc.Contains(keyword));
                    filter = filter.And(keyword_filter);
                }
                // Unlike GetListsAsync, the keyword is not passed separately; it reaches the
                // repository only through the filter.
                response.Model = await myRepository.QueryAsync<vw_code_checkViewModel>(pageSize, pageNumber, filter, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = String.Format("查詢無資料");
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion
        //---------------------------------------------
        // 取得單一程式代碼
        //---------------------------------------------
        #region Get
        /// <summary>
        /// 查詢單一代碼種類
        /// </summary>
        /// <param name="schemaname">資料庫結構</param>
        /// <param name="tablename">資料庫表格</param>
        /// <param name="columnname">資料庫欄位</param>
        /// <returns>回傳訊息</returns>
        [HttpGet]
        public async Task<SingleModelResponse<code_checkViewModel>> GetAsync(string schemaname, string tablename, string columnname)
        {
            // Reads one code_check row by its three-part key.
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new CodeCheckRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<code_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try block, and all three key parts must match
            // exactly. Owner-scoped users must also be the row's creator, so another user's row
            // reads as not found.
            var filter = PredicateBuilder.New<code_checkViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // No match gives a null Model with no error set, since only DidError decides
                // failure here.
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
                // The success flags are set explicitly. The message is then chosen from the
                // repository's total row count: above zero it reports success for
                // schema.table.column, otherwise it reports no data.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                    response.Message = String.Format("查詢{0}.{1}.{2}成功",schemaname,tablename,columnname);
                else
                    response.Message = String.Format("查詢{0}.{1}.{2}無資料", schemaname, tablename, columnname);

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion
        //---------------------------------------------
        // 修改單一代碼種類
        //---------------------------------------------
        #region Update
        /// <summary>
        /// 修改程式代碼
        /// </summary>
        /// <param name="schemaname">資料庫結構</param>
        /// <param name="tablename">資料庫表格</param>
        /// <param name="columnname">資料庫欄位</param>
        /// <param name="entity">程式代碼 Entity View Model</param>
        /// <returns>回傳訊息</returns>
        [HttpPut]
        public async Task<SingleModelResponse<code_checkViewModel>> UpdateAsync(string schemaname, string tablename, string columnname, code_checkViewModel entity)
        {
            // Replaces a whole code_check row, identified by the route key, with the request body.
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The body is logged as received, before the key fields below overwrite it.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new CodeCheckRepository(sbpDbContext, loginUserName, repository_name, action);
            // The key in the URL takes precedence over any key in the body, so the update targets
            // the addressed row. A body carrying schemaname "x", sent to key a.b.c, is saved under
            // a.b.c.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;

            var response = new SingleModelResponse<code_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Writes require CanEditBatch, not the read permission CanBatch.
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Owner-scoped users may only update rows they created. The existing row must
                // match both the key and their login name, otherwise the call fails with the same
                // no-permission message as the CanEditBatch check.
                if (Auth.IsOwner())
                {
                    var filter = PredicateBuilder.New<code_checkViewModel>(true);
                    filter = filter.And(p => p.schemaname == schemaname && p.tablename == tablename && p.columnname == columnname && p.creator == loginUserName);
                    // Only the null test is used: the found row is discarded, and the request
                    // entity is what gets updated.
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                // Update is applied first, then SaveAsync runs with a description built from the
                // key, e.g. "更新dbo.orders.status". The outcome is read from DidError next.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}", schemaname, tablename, columnname));
                // On success the response echoes the request entity with the route key applied,
                // not a fresh read from the database.
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    // This branch returns early after logging and closing, so the final success
                    // block is skipped.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}.{1}.{2}失敗", schemaname, tablename, columnname);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion
        //---------------------------------------------
        // 更新單一代碼
        //---------------------------------------------
        #region Patch
        /// <summary>
        /// 更新 代碼類型 (單一筆管理在多筆裡)
        /// </summary>
        /// <param name="schemaname">資料庫結構</param>
        /// <param name="tablename">資料庫表格</param>
        /// <param name="columnname">資料庫欄位</param>
        /// <param name="entity">程式代碼 Entity</param>
        /// <returns>回傳訊息</returns>
        [HttpPatch]
        public async Task<SingleModelResponse<code_checkViewModel>> PatchAsync(string schemaname, string tablename, string columnname, Delta<code_checkViewModel> entity)
        {
            // Applies a partial update: only the properties set in the OData Delta are copied onto
            // the stored row.
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // Logs the incoming Delta before the lookup and before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new CodeCheckRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<code_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The same filter is used twice: first to load the row to patch, and after saving to
            // reload it for the response. Owner-scoped users only match their own rows.
            var filter = PredicateBuilder.New<code_checkViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            // Stays null when no row matches the filter.
            code_checkViewModel myEntity = null;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                myEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (myEntity != null)
                {
                    // Delta.Patch copies just the changed properties onto myEntity; properties
                    // absent from the request keep their stored values.
                    entity.Patch(myEntity);
                    myRepository.Update(myEntity);

                    await myRepository.SaveAsync(String.Format("更新{0}.{1}.{2}", schemaname, tablename, columnname));
                }
                else
                {
                    // A missing row is turned into an error by setting the repository's own error
                    // fields. For owner-scoped users this includes another user's row. The shared
                    // DidError check below handles both cases.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The model returned is a re-read through the filter, so it reflects the
                    // stored row after the save rather than the Delta.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    // Unlike UpdateAsync, this branch does not return. It closes here, and the
                    // DidError test at the end then skips a second close.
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
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        #endregion

        //---------------------------------------------
        // 新增代碼種類
        //---------------------------------------------
        #region POST
        /// <summary>
        /// 新增 代碼類型
        /// </summary>
        /// <param name="entity">代碼類型 Entity</param>
        /// <returns>回傳訊息</returns>
        [HttpPost]
        public async Task<SingleModelResponse<code_checkViewModel>> InsertAsync(code_checkViewModel entity)
        {
            // Creates a new code_check row from the request body.
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new CodeCheckRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<code_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing body becomes an error through the repository's fields instead of an
                // exception.
                if (entity != null)
                {
                    // The key parts are copied only to build the description passed to SaveAsync,
                    // e.g. "新增dbo.orders.status".
                    string schemaname = entity.schemaname;
                    string tablename = entity.tablename;
                    string columnname = entity.columnname;
                    // No owner check applies on insert; the body, including any creator value, is
                    // handed to InsertAsync as received.
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}.{1}.{2}", schemaname, tablename, columnname));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response echoes the entity object passed to InsertAsync.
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
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        //---------------------------------------------
        // 刪除單一代碼種類
        //---------------------------------------------
        #region Delete
        /// <summary>
        /// 依照 schemaname,tablename, columnname 刪除 代碼種類
        /// </summary>
        /// <param name="schemaname">資料庫結構</param>
        /// <param name="tablename">資料庫表格</param>
        /// <param name="columnname">資料庫欄位</param>
        /// <returns>回傳訊息</returns>
        [HttpDelete]
        public async Task<SingleModelResponse<code_checkViewModel>> DeleteAsync(string schemaname, string tablename, string columnname)
        {
            // Deletes one code_check row by its three-part key.
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new CodeCheckRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<code_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Owner-scoped users can only match rows they created, so another user's row behaves
            // like a missing one.
            var filter = PredicateBuilder.New<code_checkViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The row is loaded first; the same object is then deleted and returned as the
                // response model.
                var data = await myRepository.SingleOrDefaultAsync(filter);
                if (data != null)
                {
                    await myRepository.DeleteAsync(data);
                    await myRepository.SaveAsync(String.Format("刪除{0}.{1}.{2}", schemaname,tablename,columnname));
                }
                else
                {
                    // A missing row is not an error. DidError stays false and the message says no
                    // data, so the response reports success with a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = data;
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
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        //---------------------------------------------
        // 取得 Insert Sql 語法
        //---------------------------------------------
        #region getInsertSQL
        /// <summary>
        /// 取得 Insert Sql 語法
        /// </summary>
        /// <returns>回傳訊息</returns>
        [HttpGet]
        [Route("api/Codecheck/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string schemaname, string tablename, string columnname)
        {
            // Returns, as a string, the insert SQL the repository produces for one
            // schema.table.column key.
            String action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new CodeCheckRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Generating SQL text needs only CanBatch, the read permission, and no owner filter is
            // applied.
            if (Auth.CanBatch() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // No try block surrounds this call, so an exception from the repository propagates out
            // of the action rather than becoming an error response.
            response.Model = await myRepository.Get_insert_sqlAsync(schemaname, tablename, columnname);
            // Repository errors close the repository here; the success branch leaves closing to
            // the final block.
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

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion
        //---------------------------------------------
        // 取得 Update Sql 語法
        //---------------------------------------------
        #region getUpdateSQL
        /// <summary>
        /// 取得 Update Sql 語法
        /// </summary>
        /// <returns>回傳訊息</returns>
        [HttpGet]
        [Route("api/Codecheck/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string schemaname, string tablename, string columnname)
        {
            // Works like getInsertSQLAsync, but asks the repository for update SQL for the same
            // kind of key.
            String action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new CodeCheckRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // The same CanBatch gate and early return as the insert-SQL action.
            if (Auth.CanBatch() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // As in getInsertSQLAsync, this call is not wrapped in try, so exceptions leave the
            // action without a response being built here.
            response.Model = await myRepository.Get_update_sqlAsync(schemaname,tablename,columnname);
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

            // On success, the Warn log records the response, including the generated SQL text.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }
        #endregion
    }
}
