/*
 * Serves Web API endpoints for err_column records, identified by a schema name and table name: a
 * filtered paged list, a single fetch, full update, partial patch, insert, delete, and generation
 * of insert or update SQL text. Every action sets loginUserName and builds a new
 * ErrColumnRepository over the one shared context, passing the action name. It then checks
 * CanBatch for reads or CanEditBatch for writes, calls the repository, and copies the repository's
 * DidError, ErrorMessage and Message into the response envelope. Error paths log at Error level,
 * close the repository and return early. Success paths log the response at Warn level and close
 * the repository at the end, so each path closes it once.
 */
using LinqKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API's AuthorizeAttribute rejects unauthenticated requests before any action runs. The
    /// Auth.CanBatch and Auth.CanEditBatch checks inside each action are a second gate that reports
    /// denial through the response envelope instead.
    /// </summary>
    [System.Web.Http.AuthorizeAttribute]
    public class ErrColumnController : BaseApiController
    {
        #region 持久性資源宣告
        //定義持久化物件
        private ErrColumnRepository myRepository;
        /// <summary>
        /// Created once in the constructor for each controller instance. Every repository built by
        /// the actions shares this context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Reassigned at the start of every action from GetLoginUserName, then passed to the
        /// repository constructor.
        /// </summary>
        string loginUserName;
        //定義Respository名稱
        private string repository_name = "ErrColumn";
        //定義Controller名稱
        private string Controller = "ErrColumn";
        #endregion
        #region Constructor
        /// <summary>
        /// Only the context is created here. The repository is built inside each action because its
        /// constructor needs the action name.
        /// </summary>
        public ErrColumnController()
        {
            sbpDbContext = new CommSBPEntities();
        }
        #endregion

        #region 查詢多筆資料
        [HttpGet]
        public async Task<ListModelResponse<err_columnViewModel>> GetListsAsync(string schemaname = "", string tablename = "", string columnname = "", int pageSize = 0, int pageNumber = 0)
        {
            // The same action string feeds response.Action, every WriteNLog call and the
            // repository constructor, so they all carry one label.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The repository must exist before the permission check, because the denial branch
            // calls Close on it.
            myRepository = new ErrColumnRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<err_columnViewModel> response = new ListModelResponse<err_columnViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Read permission. On denial the response carries DidError with no Model, and the
                // method returns without querying.
                if (!Auth.CanBatch())
                {
                    //更新發生錯誤
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging values are echoed back unchanged. The defaults of 0 go straight to
                // QueryAsync, which decides what 0 means.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                //建立linqkit的查詢條件
                ExpressionStarter<err_columnViewModel> predicate = PredicateBuilder.New<err_columnViewModel>(true);
                // The predicate starts as true, so with no filters every row matches. Each
                // non-empty argument adds an AND condition. For example, schemaname "dbo" with
                // columnname "id" matches rows whose schema equals "dbo" and whose column name
                // contains "id".
                if (!String.IsNullOrEmpty(schemaname))
                {
                    predicate = predicate.And(p => p.schemaname == schemaname);
                }

                if (!String.IsNullOrEmpty(tablename))
                {
                    // Table name is an exact match, like schema name.
                    predicate = predicate.And(p => p.tablename == tablename);
                }

                if (!String.IsNullOrEmpty(columnname))
                {
                    // Column name is a substring match (Contains), unlike the exact schema and
                    // table filters.
                    predicate = predicate.And(p => p.columnname.Contains(columnname));
                }

                //呼叫Respository的QueryAsync方法查詢多筆資料
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate);
                // The repository reports failures through its DidError flag rather than by
                // throwing, so the flag must be checked after every call.
                if (myRepository.DidError)
                {
                    //查詢發生錯誤
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count, taken after QueryAsync. PageRows counts
                // only the rows returned in Model.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The choice between the count message and the no-data message uses the
                // repository's total, not the page size. A query that matches rows but returns an
                // empty page still gets the count message.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                //發生其它例外
                response.DidError = true;
                // Setting DidError here makes the trailing block skip its Warn log and its second
                // Close.
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            
            //非預期錯誤
            if (!response.DidError)
            {
                // Only the success path reaches this point with DidError false. Its response is
                // logged at Warn level, then the repository is closed.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region 查詢單筆資料
        [HttpGet]
        public async Task<SingleModelResponse<err_columnViewModel>> GetAsync(string schemaname, string tablename)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ErrColumnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<err_columnViewModel> response = new SingleModelResponse<err_columnViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //建立linqkit的查詢條件
            ExpressionStarter<err_columnViewModel> predicate = PredicateBuilder.New<err_columnViewModel>(true);
            // Both keys must match exactly. SingleOrDefaultAsync expects at most one record for a
            // schema and table pair.
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            try
            {
                // The predicate is built before the try, but the repository is not queried until
                // this permission check passes.
                if (!Auth.CanBatch())
                {
                    //更新發生錯誤
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //呼叫Respository的SingleOrDefaultAsync方法查詢單筆資料                
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                // A repository error returns here with whatever Model the call produced.
                if (myRepository.DidError)
                {
                    //查詢發生錯誤
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Error fields are cleared explicitly on success, so callers can rely on an empty
                // ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                // Found versus not-found is decided by the repository's row count, not by whether
                // Model is null. For schemaname "dbo" and tablename "t1" the message reads
                // 查詢dbo.t1成功, or 查詢dbo.t1無資料 when the count is 0.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}.{1}成功", schemaname, tablename);
                }
                else
                {
                    response.Message = string.Format("查詢{0}.{1}無資料", schemaname, tablename);
                }
            }
            catch (Exception ex)
            {
                //發生其它例外
                response.DidError = true;
                // util.GetException turns the exception into the ErrorMessage text.
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            
            //非預期錯誤
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region 更新資料
        [HttpPut]
        public async Task<SingleModelResponse<err_columnViewModel>> UpdateAsync(string schemaname, string tablename, err_columnViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before any permission check, so denied
            // attempts are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ErrColumnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<err_columnViewModel> response = new SingleModelResponse<err_columnViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route keys overwrite whatever keys the body carried, so the update always
            // targets the record named in the URL.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            try
            {
                // Writes need CanEditBatch, a separate permission from the CanBatch used by reads.
                if (!Auth.CanEditBatch())
                {
                    //更新發生錯誤
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update only marks the entity. Nothing is persisted until SaveAsync runs. Its
                // string argument describes the change, e.g. 更新dbo.t1.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}.{1}", schemaname, tablename));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as submitted, with the route keys applied,
                    // not a reread of the stored row.
                    response.Model = entity;
                }
                else
                {
                    //更新發生錯誤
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
                //發生其它例外
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // Unlike the other actions, the update failure message names the schema and table.
                response.Message = String.Format("更新{0}.{1}失敗", schemaname, tablename);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //非預期錯誤
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region 部份更新資料
        [HttpPatch]
        public async Task<SingleModelResponse<err_columnViewModel>> PatchAsync(string schemaname, string tablename, Delta<err_columnViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is serialized as received, before the target record is loaded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ErrColumnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<err_columnViewModel> response = new SingleModelResponse<err_columnViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //建立linqkit的查詢條件
            ExpressionStarter<err_columnViewModel> filter = PredicateBuilder.New<err_columnViewModel>(true);
            // The filter is built from the route keys and used twice: once to load the record and
            // once to reread it after saving.
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            // Stays null when the load finds nothing, which selects the not-found branch below.
            err_columnViewModel data = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    //更新發生錯誤
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //先取得該筆資料
                data = await myRepository.SingleOrDefaultAsync(filter);

                // Delta.Patch copies only the properties present in the request onto the loaded
                // record. Fields left out of the request keep their stored values.
                if (data != null)
                {
                    entity.Patch(data);
                    // The patched record, not the Delta, goes to Update, followed by a save
                    // labelled with the route keys.
                    myRepository.Update(data);
                    await myRepository.SaveAsync(string.Format("更新{0}.{1}", schemaname, tablename));
                }
                else
                {
                    //查詢沒有資料
                    myRepository.DidError = true;
                    // A missing record is turned into a repository error, so the shared DidError
                    // branch below reports it with this message.
                    myRepository.ErrorMessage = "查無資料異常";
                }
                // This flag covers both the save result and the not-found case set just above.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is queried again after saving, so the response shows the stored
                    // state rather than the in-memory patched object.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    //更新發生錯誤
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
                //發生其它例外
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The exception message here is generic and does not name the record.
                response.Message = String.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //非預期錯誤
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region 新增資料
        //參數為ViewModel
        [HttpPost]
        public async Task<SingleModelResponse<err_columnViewModel>> InsertAsync(err_columnViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The body is logged before the permission check, as in the other writes.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ErrColumnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<err_columnViewModel> response = new SingleModelResponse<err_columnViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Insert uses the write permission.
                if (!Auth.CanEditBatch())
                {
                    //更新發生錯誤
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body, for example a request without a payload, is routed into the
                // repository error flag instead of throwing.
                if (entity != null)
                {
                    // The keys are read from the body itself, because this action has no route
                    // keys. They are used only to label the save.
                    string schemaname = entity.schemaname;
                    string tablename = entity.tablename;
                    // InsertAsync stages the entity. SaveAsync persists it, and its outcome sets
                    // DidError.
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(String.Format("新增{0}.{1}", schemaname, tablename));
                }
                else
                {
                    //資料來源沒有資料
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The posted entity is echoed back as the Model.
                    response.Model = entity;
                }
                else
                {
                    //新增發生錯誤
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
                //發生其它例外
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The exception message here is generic, like the patch action's.
                response.Message = String.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //非預期錯誤
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region 刪除資料
        /// <summary>
        /// Deletes by the same schema and table key pair used by the single-record actions.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<err_columnViewModel>> DeleteAsync(string schemaname, string tablename)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ErrColumnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<err_columnViewModel> response = new SingleModelResponse<err_columnViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //建立linqkit的查詢條件
            ExpressionStarter<err_columnViewModel> predicate = PredicateBuilder.New<err_columnViewModel>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            // Stays null when no matching record exists, and is returned as the Model in that
            // case.
            err_columnViewModel entity = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    //更新發生錯誤
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //先取得該筆資料
                entity = await myRepository.SingleOrDefaultAsync(predicate);

                // The record is loaded first, so the repository deletes the tracked entity it
                // found.
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);                    
                    await myRepository.SaveAsync(String.Format("刪除{0}.{1}", schemaname, tablename));                    
                }
                else
                {
                    //查詢沒有資料
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the Model is the deleted record, which lets the caller see what
                    // was removed.
                    response.Model = entity;
                }
                else
                {
                    //刪除發生錯誤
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
                //發生其它例外
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //非預期錯誤
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region 產生insert程式碼
        /// <summary>
        /// The explicit route gives this action its own path, separate from the CRUD endpoints on
        /// the same controller.
        /// </summary>
        [HttpGet]
        [Route("api/ErrColumn/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string schemaname, string tablename)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ErrColumnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // This action has no try block. An exception from the repository propagates to the Web
            // API pipeline instead of becoming a DidError response.
            if (!Auth.CanBatch())
            {
                //更新發生錯誤
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            //呼叫Respository的Get_insert_sqlAsync方法產生insert程式碼
            response.Model = await myRepository.Get_insert_sqlAsync(schemaname, tablename);
            // The repository returns the generated SQL text as the Model, and reports failures
            // through its DidError flag.
            if (myRepository.DidError)
            {
                //查詢發生錯誤
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Success fields are set just before the final check, so the Warn block below always
            // runs on this path.
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;
            //非預期錯誤
            if (!response.DidError)
            {
                // Logs the generated text along with the response, then closes the repository.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region 產生Update程式碼
        /// <summary>
        /// Same shape as the insert generator: a read permission check, a repository call, and no
        /// try block.
        /// </summary>
        [HttpGet]
        [Route("api/ErrColumn/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string schemaname, string tablename)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ErrColumnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Generating SQL text only needs the read permission, not CanEditBatch.
            if (!Auth.CanBatch())
            {
                //更新發生錯誤
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            //呼叫Respository的Get_update_sqlAsync方法產生update程式碼
            response.Model = await myRepository.Get_update_sqlAsync(schemaname, tablename);
            // The repository's failure message is returned as is, with the Model it produced.
            if (myRepository.DidError)
            {
                //查詢發生錯誤
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;
            //非預期錯誤
            if (!response.DidError)
            {
                // Reached only on success, so the response with the generated update text is
                // logged at Warn level and the repository is closed.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }
        #endregion
    }
}
