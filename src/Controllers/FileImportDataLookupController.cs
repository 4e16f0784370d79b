/*
 * Serves web API endpoints over lookup rows identified by schema, table, column and source value:
 * paged listing, fetching one row, updating, patching, inserting and deleting, plus two endpoints
 * that return SQL text built by the repository. Each action reads the login name, builds a fresh
 * repository on the controller's shared database context, checks a batch permission through Auth,
 * then calls the repository with a LinqKit predicate or an entity. Reads require CanBatch and
 * writes require CanEditBatch. Failures never change the HTTP reply: they come back in the
 * response's DidError, ErrorMessage and Message fields, copied from the repository or from a
 * caught exception.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

/* 
* 程式功能:FileImportDataLookup Controller
***********************************************************/
namespace LandeTo.Controllers
{
    /// <summary>
    /// Unauthenticated requests are rejected before any action runs; each action then adds its own
    /// batch permission check through Auth.
    /// </summary>
    [Authorize]
    public class FileImportDataLookupController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action and closed by that same action on its error paths
        /// and on most success paths, so it holds per-call state (DidError, Message, row counts)
        /// for one action only.
        /// </summary>
        private FileImportDataLookupRepository myRepository;

        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds, so all actions on one instance share one context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set at the start of each action from GetLoginUserName and passed into the repository.
        /// </summary>
        private String loginUserName;
        /// <summary>
        /// repository_name is passed to every repository, and Controller is copied into each
        /// response and log entry so entries can be traced to this controller.
        /// </summary>
        private String repository_name = "FileImportDataLookup",
                       Controller = "FileImportDataLookup";

        /// <summary>
        /// The context must exist before any action runs, because each action passes it straight
        /// into a new repository.
        /// </summary>
        public FileImportDataLookupController()
        {
            sbpDbContext = new CommSBPEntities();

        }

		/// <summary>
		/// 取得清單資料
		/// </summary>
		/// <param name="schemaname">Schema</param>
		/// <param name="tablename">Table</param>
		/// <param name="columnname">欄位</param>
		/// <param name="keyword">關鍵字</param>
		/// <param name="pageSize">每頁限制比數</param>
		/// <param name="pageNumber">目前頁數</param>
		/// <param name="order_type">true:遞增、false:遞減</param>
		/// <returns>所有符合條件的資料，並以JSon回傳</returns>
		/// <remarks>
		/// API: api/FileImportDataLookup?pageSize=10&pageNumber=1&order_type=false<br />
		/// RequestMethod: <b>HttpGet</b><br />
		/// </remarks>
		[HttpGet]
        public async Task<ListModelResponse<data_lookupViewModel>> GetListsAsync(
              string schemaname,
               string tablename,
              string columnname,
               string keyword = "", int pageSize = 0, int pageNumber = 0, Boolean order_type = false)
        {
            // The same action name goes into the repository, the response and every log entry this
            // call writes.
            String action = "GetListsAsync";


            loginUserName = GetLoginUserName();
            // The repository is built before the permission check so that the denial branch can
            // still call Close on it.
            myRepository = new FileImportDataLookupRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<data_lookupViewModel>();

            response.Controller = Controller;
            response.Action = action;

            try
            {
                // The permission check sits inside the try, so an exception thrown by Auth is also
                // turned into a failed response instead of escaping the action.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // Paging inputs are echoed back unchanged; how a value of 0 is handled is up to
                // QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;


                // Both builders start with a default of true that applies only if no condition is
                // ever added; LinqKit replaces that default with the first condition, so the first
                // Or on keywordPredicate does not become "true OR ...", which would match every
                // row.
                ExpressionStarter<data_lookupViewModel> predicate = PredicateBuilder.New<data_lookupViewModel>(true);
                ExpressionStarter<data_lookupViewModel> keywordPredicate = PredicateBuilder.New<data_lookupViewModel>(true);
                predicate = predicate.And(p => p.schemaname == schemaname);
                predicate = predicate.And(p => p.tablename == tablename);
                // The column match is a substring test, unlike the exact match the single-row
                // actions use, so columnname "CODE" also matches a stored column "AREA_CODE".
                predicate = predicate.And(p => p.columnname.Contains(columnname));

				// An empty or null keyword leaves keywordPredicate unused, so only schema, table
				// and column filter the rows.
				if (!string.IsNullOrEmpty(keyword))
                {
                    keywordPredicate = keywordPredicate.Or(p => p.lookup_src.Contains(keyword));
                    keywordPredicate = keywordPredicate.Or(p => p.lookup_result.Contains(keyword));
                    // The combined filter becomes schema == s AND table == t AND column contains c
                    // AND (lookup_src contains k OR lookup_result contains k). For example,
                    // keyword "01" matches a row whose lookup_result contains "01" even when its
                    // lookup_src does not.
                    predicate = predicate.And(keywordPredicate);
                }

                // order_type picks the sort direction: true for ascending and false for
                // descending, as the documented parameter states. The repository applies the
                // paging and sorting.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);


                // The repository reports failures through DidError rather than by throwing, so the
                // flag must be checked before Model or the row count is used.
                if (myRepository.DidError)
                {
                    response.DidError = myRepository.DidError;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the count the repository recorded during QueryAsync, while PageRows
                // counts only the returned page. If the repository matches 25 rows and returns a
                // page of 10, the message reads "Total of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A zero count is not an error: DidError stays false and only the message changes.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);

                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }


            }
            catch (Exception ex)
            {
                // The exception is turned into a normal response with DidError set, so callers
                // look at the body and not at the HTTP status to detect a failure.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }


        /// <summary>
        /// 取得單筆資料
        /// </summary>
        /// <param name="schemaname">Schema</param>
        /// <param name="tablename">Table</param>
        /// <param name="columnname">欄位</param>
        /// <param name="lookup_src">來源值</param>
        /// <returns>JSON</returns>
        /// <remarks>
        /// API: api/FileImportDataLookup/{schemaname}/{tablename}/{columnname}/{lookup_src}<br />
        /// RequestMethod: <b>HttpGet</b><br />
        /// </remarks>
        [HttpGet]
        public async Task<SingleModelResponse<data_lookupViewModel>> GetAsync(
            String schemaname,
            String tablename,
            String columnname,
            String lookup_src
            )
        {
            String action = "GetAsync";


            loginUserName = GetLoginUserName();
            myRepository = new FileImportDataLookupRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<data_lookupViewModel>();
            response.Controller = Controller;
            response.Action = action;


            // The predicate is built before the try block and uses exact equality on all four key
            // parts, so it selects at most the one row named in the route.
            ExpressionStarter<data_lookupViewModel> predicate = PredicateBuilder.New<data_lookupViewModel>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            predicate = predicate.And(p => p.columnname == columnname);
            predicate = predicate.And(p => p.lookup_src == lookup_src);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The message below is chosen from the repository's row count, not by testing
                // Model.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError)
                {
                    response.DidError = myRepository.DidError;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

				// Error fields are cleared explicitly so that a successful lookup always returns
				// an empty ErrorMessage.
				response.DidError = false;
				response.ErrorMessage = "";

				// When nothing matches, the call still succeeds and only Message reports that no
				// data was found. For example, with keys dbo, T, C and X the message names the key
				// as dbo.T.C-X.
				if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}.{1}.{2}-{3}成功", schemaname, tablename, columnname, lookup_src);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", schemaname + "." + tablename + "." + columnname + "-" + lookup_src);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            // This runs only when every earlier step succeeded, because each error path has
            // already logged and closed. Success is logged at Warn level with the whole response.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;

        }

        /// <summary>
        /// 更新一筆資資料
        /// </summary>
        /// <param name="schemaname">Schema</param>
        /// <param name="tablename">Table</param>
        /// <param name="columnname">欄位</param>
        /// <param name="lookup_src">來源值</param>
        /// <param name="entity">Entity</param>
        /// <returns>JSON</returns>
        /// <remarks>
        /// API: api/FileImportDataLookup/{schemaname}/{tablename}/{columnname}/{lookup_src}<br />
        /// RequestMethod: <b>HttpPut</b><br />
        /// </remarks>
        [HttpPut]
        public async Task<SingleModelResponse<data_lookupViewModel>> UpdateAsync(
                String schemaname,
                String tablename,
                String columnname,
                String lookup_src,
                data_lookupViewModel entity)
        {
            String action = "UpdateAsync";
            //取得登入者
            loginUserName = GetLoginUserName();
            // The request body is logged at Info before the permission check, so denied requests
            // are recorded as well.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportDataLookupRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<data_lookupViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route values overwrite the key fields of the body, so the row updated is always
            // the one named in the URL, whatever keys the body carries.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;
            entity.lookup_src = lookup_src;

            try
            {
                // Writes need CanEditBatch, a separate permission from the CanBatch used by the
                // read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }



                // Update only stages the change; nothing is persisted until SaveAsync. The
                // formatted text passed to SaveAsync describes the operation to the repository.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}-{3}", schemaname, tablename, columnname, lookup_src));


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as sent, with its keys taken from the route;
                    // the row is not read back after saving.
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
                response.Message = string.Format("更新{0}.{1}.{2}-{3}失敗", schemaname, tablename, columnname, lookup_src);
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
		/// 更新一筆資資料
		/// </summary>
		/// <param name="schemaname">Schema</param>
		/// <param name="tablename">Table</param>
		/// <param name="columnname">欄位</param>
		/// <param name="lookup_src">來源值</param>
		/// <param name="entity">Entity</param>
		/// <returns>JSON</returns>
		/// <remarks>
		/// API: api/FileImportDataLookup/{schemaname}/{tablename}/{columnname}/{lookup_src}<br />
		/// RequestMethod: <b>HttpPatch</b><br />
		/// </remarks>
		[HttpPatch]
        public async Task<SingleModelResponse<data_lookupViewModel>> PatchAsync(
                String schemaname,
                String tablename,
                String columnname,
                String lookup_src,
                System.Web.Http.OData.Delta<data_lookupViewModel> entity)
        {
            String action = "PatchAsync";
            //取得登入者
            loginUserName = GetLoginUserName();
            // The Delta holds only the properties the client sent, and it is logged as received.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportDataLookupRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<data_lookupViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same exact-key filter is used twice: first to load the row to patch, and again
            // to read it back after saving.
            ExpressionStarter<data_lookupViewModel> filter = PredicateBuilder.New<data_lookupViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);
            filter = filter.And(p => p.lookup_src == lookup_src);

            data_lookupViewModel model = null;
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

                // The current stored row is loaded first because a Delta can only be applied onto
                // an existing object.
                model = await myRepository.SingleOrDefaultAsync(filter);

                if (model != null)
                {

                    // Delta.Patch copies only the properties present in the request onto the
                    // loaded row. Every other property keeps its stored value, which is how PATCH
                    // differs from the full replacement in UpdateAsync.
                    entity.Patch(model);


                    myRepository.Update(model);
                    await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}-{3}", schemaname, tablename, columnname, lookup_src));
                }
                else
                {
                    // A missing row is recorded on the repository's own error fields, so the
                    // shared branch below reports it the same way as a save failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";

                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving so the response shows what was stored,
                    // not just the patched object in memory.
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

                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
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
        /// 新增一筆資資料
        /// </summary>
        /// <param name="entity">Entity</param>
        /// <returns>JSON</returns>
        /// <remarks>
        /// API: api/FileImportDataLookup<br />
        /// RequestMethod: <b>HttpPost</b><br />
        /// </remarks>

        [HttpPost]
        public async Task<SingleModelResponse<data_lookupViewModel>> InsertAsync(data_lookupViewModel entity)
        {
            String action = "InsertAsync";
            //取得登入者
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportDataLookupRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<data_lookupViewModel>();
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
                    return response;
                }

                // Web API binds an empty or unreadable body to null, and that case is reported as
                // an error instead of reaching InsertAsync.
                if (entity != null)
                {
                    // The key parts are read from the body before the insert so they can describe
                    // the operation passed to SaveAsync.
                    String schemaname = entity.schemaname;
                    String tablename = entity.tablename;
                    String columnname = entity.columnname;
                    String lookup_src = entity.lookup_src;
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}.{1}.{2}-{3}", schemaname, tablename, columnname, lookup_src));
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
                    // The response returns the submitted entity itself; the row is not read back
                    // after saving.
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
        /// 刪除一筆資資料
        /// </summary>
        /// <param name="schemaname">Schema</param>
        /// <param name="tablename">Table</param>
        /// <param name="columnname">欄位</param>
        /// <param name="lookup_src">來源值</param>
        /// <returns>JSON</returns>
        /// <remarks>
        /// API: api/FileImportDataLookup/{schemaname}/{tablename}/{columnname}/{lookup_src}<br />
        /// RequestMethod: <b>HttpDelete</b><br />
        /// </remarks>
        [HttpDelete]
        public async Task<SingleModelResponse<data_lookupViewModel>> DeleteAsync(
            String schemaname,
            String tablename,
            String columnname,
            String lookup_src)
        {
            String action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileImportDataLookupRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<data_lookupViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<data_lookupViewModel> predicate = PredicateBuilder.New<data_lookupViewModel>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            predicate = predicate.And(p => p.columnname == columnname);
            predicate = predicate.And(p => p.lookup_src == lookup_src);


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


                data_lookupViewModel model;
                // The row is fetched first because DeleteAsync takes the entity, not the key
                // values.
                model = await myRepository.SingleOrDefaultAsync(predicate);

                if (model != null)
                {
                    await myRepository.DeleteAsync(model);
                    await myRepository.SaveAsync(string.Format("刪除{0}.{1}.{2}-{3}", schemaname, tablename, columnname, lookup_src));
                }
                else
                {
                    // Deleting a row that does not exist counts as success: DidError is false,
                    // Message says no data was found, and Model stays null. Repeating a delete
                    // therefore does not fail.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success Model carries the deleted row, so the client can see what was
                    // removed.
                    response.Model = model;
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

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;

        }

        /// <summary>
        /// Uses an attribute route, so the four key parts come from the query string rather than
        /// from path segments.
        /// </summary>
        [HttpGet]
        [Route("api/FileImportDataLookup/get_insert_sql")]
        public async Task<SingleModelResponse<String>> getInsertSQLAsync(
            String schemaname,
            String tablename,
            String columnname,
            String lookup_src
            )
        {

            String action = "getInsertSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileImportDataLookupRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            // This check and the repository call are outside any try block, so an exception thrown
            // here leaves the action instead of becoming a DidError response.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository builds the SQL text from the four key parts; this action only passes
            // it through in Model.
            response.Model = await myRepository.Get_insert_sqlAsync(
                                schemaname,
                                 tablename,
                                columnname,
                                 lookup_src);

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
                // On success Model holds the generated text and Message is whatever the repository
                // set.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Only the success path reaches this block with DidError false; the error branch above
            // has already logged and closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }


        /// <summary>
        /// Works like get_insert_sql, with the same query-string keys, the CanBatch check and no
        /// try block, but asks the repository for update SQL.
        /// </summary>
        [HttpGet]
        [Route("api/FileImportDataLookup/get_update_sql")]
        public async Task<SingleModelResponse<String>> getUpdateSQLAsync(
            String schemaname,
            String tablename,
            String columnname,
            String lookup_src)
        {

            String action = "getUpdateSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileImportDataLookupRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The generated text is returned as it is; the outcome is read from the repository's
            // DidError flag.
            response.Model = await myRepository.Get_update_sqlAsync(schemaname, tablename, columnname, lookup_src);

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

            // Success is logged at Warn level and the repository is closed; error results were
            // already logged and closed above.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }



    }
}
