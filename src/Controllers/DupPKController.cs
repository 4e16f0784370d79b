/*
 * Exposes authenticated Web API endpoints that list, read, update, patch, insert and delete rows
 * keyed by schema name and table name. Two more endpoints return SQL text that the repository
 * produces for one such key. Every action builds a response tagged with the controller and action
 * names, creates a new DupPKRepository over the shared database context, checks a permission
 * through Auth, calls the repository and copies its DidError, ErrorMessage and Message into the
 * response. The read actions require Auth.CanBatch and the write actions Auth.CanEditBatch. Before
 * any response is returned, it is serialized to the log (Error on failure, Warn on success) and
 * the repository is closed.
 */
using System;
using System.Web.Http;
using System.Linq;
using System.Threading.Tasks;
using SBPUTIL;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using System.Web.Http.OData;
using LinqKit;
using Newtonsoft.Json;


namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller; the Auth checks inside each action then
    /// decide whether that caller may read or edit.
    /// </summary>
    [Authorize]
    public class DupPKController : BaseApiController
    {

        /// <summary>
        /// Reassigned at the start of every action, so it only refers to the repository of the
        /// request now running; each action closes it before returning a response.
        /// </summary>
        DupPKRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this instance creates.
        /// </summary>
        CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to the repository constructor together with the login user and the action name.
        /// </summary>
        private string repository_name = "DupPK";
        /// <summary>
        /// Written into every response and log entry as the controller name; it holds the same text
        /// as repository_name, but the two are used separately.
        /// </summary>
        private string Controller = "DupPK";

        public DupPKController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>Gets API response.</summary>
        /// <returns>the API response of type T list.</returns>
        [HttpGet]
        public async Task<ListModelResponse<dup_pkViewModel>> GetListsAsync(string schemaname = "",string tablename = "",string sort_by_column_list = "",int pageSize = 0, int pageNumber = 0)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // Each action builds its own repository with the current user and action name, and the
            // field's previous value is dropped.
            myRepository = new DupPKRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<dup_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {

                        // A permission failure is returned as a normal response with DidError set,
                        // not as an exception; the repository is closed before this early return.
                        if(!Auth.CanBatch())
                        {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // New(true) starts from a predicate that accepts every row, so with no filter
                // arguments the query is unfiltered and each non-empty argument narrows it with
                // And; e.g. schemaname "dbo" with the other two empty gives p.schemaname == "dbo"
                // alone.
                var filter = PredicateBuilder.New<dup_pkViewModel>(true);
                
               // The requested paging values are echoed back unchanged, including the defaults of
               // 0; how 0 is treated is left to QueryAsync.
               response.PageSize = pageSize;
               response.PageNumber = pageNumber;

                 if (!String.IsNullOrEmpty(schemaname))
                {
                    filter = filter.And(p => p.schemaname == schemaname);
                }
                
                 if (!String.IsNullOrEmpty(tablename))
                {
                    filter = filter.And(p => p.tablename == tablename);
                }
                
                 if (!String.IsNullOrEmpty(sort_by_column_list))
                {
                    // Unlike the two key filters this one is a substring match: an argument "a"
                    // keeps every row whose sort_by_column_list contains "a".
                    filter = filter.And(p =>p.sort_by_column_list.Contains( sort_by_column_list));
                }
                
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);
                // A repository error returns at once, so TotalRows and PageRows stay unset in that
                // response.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count and PageRows counts the rows actually
                // returned; if the repository reports 25 and returns 10 rows, the message reads
                // Total of records: 25,current of records:10.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message is chosen only from GetTotalRows: above zero gives the totals text,
                // zero gives the no-data text, and both are successes.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows,response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
                
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response carrying the text from
                // util.GetException; the repository is closed here because the success block below
                // is skipped once DidError is true.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only paths that neither returned early nor threw reach here with DidError false, so
            // success is logged at Warn and the repository closed; each returned response
            // therefore closes it once.
            if(!response.DidError)
            {
                 WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                 myRepository.Close();
            }
            return response;
        }

        /// <summary>Gets API response.</summary>
        /// <returns>the API response of type T.</returns>
        // GET api/<controller>/5
        [HttpGet]
        public async Task<SingleModelResponse<dup_pkViewModel>> GetAsync(string schemaname,string tablename)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new DupPKRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<dup_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Both key parts are always applied here, even when empty, unlike GetListsAsync, which
            // skips empty arguments.
            var filter = PredicateBuilder.New<dup_pkViewModel>(true);
                 filter = filter.And(p => p.schemaname == schemaname);
              
                 filter = filter.And(p => p.tablename == tablename);
              
            try
            {
                        if(!Auth.CanBatch())
                        {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                 // If the repository reports no error, the response is a success whatever Model
                 // holds.
                 response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // The found or not-found message comes from GetTotalRows, not from whether Model
                // is null, so it depends on the repository keeping that count in step with
                // SingleOrDefaultAsync.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}.{1}成功", schemaname,tablename);
                }
                else
                {
                    response.Message = String.Format("查詢{0}.{1}無資料", schemaname,tablename);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if(!response.DidError)
            {
                 WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                 myRepository.Close();
            }
            return response;
        }
    
            /// <summary>Edit API response.</summary>
            /// <param name="entity">The entity to edit.</param>
            /// <returns>the API response of type T.</returns>
            // PUT api/<controller>/5
            [HttpPut]
            public async Task<SingleModelResponse<dup_pkViewModel>> UpdateAsync(string schemaname,string tablename,dup_pkViewModel entity)
        {
           string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before the permission check, so refused requests
            // are logged too.
            WriteNLog(SBPBatchSettingData.Models.nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new DupPKRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<dup_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route values overwrite any key in the body, so the row updated is the one named
            // by schemaname and tablename; entity must be non-null, since these assignments run
            // before the try.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                 // Update is followed by SaveAsync, and the outcome is read from the repository's
                 // DidError afterwards; the save text names the key, e.g. schema "dbo" and table
                 // "t1" give 更新dbo.t1.
                 myRepository.Update(entity);
                 await myRepository.SaveAsync(String.Format("更新{0}.{1}", schemaname,tablename));
                 if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The returned model is the request body with the route keys applied, not a
                    // fresh read of the stored row as in PatchAsync.
                    response.Model = entity;
                }
                 else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                 }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新{0}.{1}失敗", schemaname,tablename);
                WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if(!response.DidError)
            {
                 WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                 myRepository.Close();
            }
            return response;
        }
    
        /// <summary>Edit API response contain specified properties .</summary>
        /// <param name="entity">The Delta entity to edit.</param>
        /// <returns>the API response of type T.</returns>
            // PUT api/<controller>/5
        [HttpPatch]
        public async Task<SingleModelResponse<dup_pkViewModel>> PatchAsync(string schemaname,string tablename,Delta<dup_pkViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is logged at Info before the permission check, as in UpdateAsync.
            WriteNLog(SBPBatchSettingData.Models.nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new DupPKRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<dup_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter matches both key parts exactly and is built before the try.
            var filter = PredicateBuilder.New<dup_pkViewModel>(true);
                 filter = filter.And(p => p.schemaname == schemaname);
                 filter = filter.And(p => p.tablename == tablename);
              
            dup_pkViewModel result = null;
            try
            {
                      if (!Auth.CanEditBatch())
                        {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                 // The stored row is loaded first because a Delta carries only the properties the
                 // client sent; Patch copies those onto the loaded row and leaves the rest as
                 // stored.
                 result = await myRepository.SingleOrDefaultAsync(filter);
                if (result != null)
                 {
                    entity.Patch(result);
                    myRepository.Update(result);
                    await myRepository.SaveAsync(String.Format("更新{0}.{1}", schemaname,tablename));
                    }
                    else
                    {
                        // A missing row is turned into a repository error so it goes through the
                        // common failure branch below, and SaveAsync is not called.
                        myRepository.DidError = true;
                        myRepository.ErrorMessage = "查無資料異常";
                    }

                    // This check covers both the outcome of SaveAsync and the not-found case set
                    // above.
                    if (!myRepository.DidError)
                    {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    
                    // After saving, the row is read again with the same filter, so the response
                    // shows the stored state rather than the patched object.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                 else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                 }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新失敗");
                WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if(!response.DidError)
            {
                 WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                 myRepository.Close();
            }
            return response;
        }

    
            /// <summary>Edit API response.</summary>
            /// <param name="entity">The entity to edit.</param>
            /// <returns>the API response of type T.</returns>
            [HttpPost]
            public async Task<SingleModelResponse<dup_pkViewModel>> InsertAsync(dup_pkViewModel entity)
        {
           string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The request body is logged at Info before the permission check.
            WriteNLog(SBPBatchSettingData.Models.nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new DupPKRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<dup_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is not thrown on; it is recorded as a repository error so the
                // failure branch below builds the response.
                if (entity != null)
                {
                    // The key values are read only to build the SaveAsync text, e.g. 新增dbo.t1 for
                    // schema "dbo" and table "t1".
                    var schemaname = entity.schemaname;
					var tablename = entity.tablename;
				 
                    await myRepository.InsertAsync(entity);
                     await myRepository.SaveAsync(String.Format("新增{0}.{1}",schemaname,tablename));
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
                    // Model is the same object that was passed to InsertAsync, not a re-read of
                    // the stored row.
                    response.Model = entity;
                }
                 else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                 }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("新增失敗");
                WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if(!response.DidError)
            {
                 WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                 myRepository.Close();
            }
            return response;
        }
        /// <summary>Deletes the API response.</summary>
        /// <returns>the API response of type T.</returns>
        // DELETE api/<controller>/5
        [HttpDelete]
        public async Task<SingleModelResponse<dup_pkViewModel>> DeleteAsync(string schemaname,string tablename)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new DupPKRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<dup_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter matches both key parts exactly and is built before the try.
            var filter = PredicateBuilder.New<dup_pkViewModel>(true);
                 filter = filter.And(p => p.schemaname == schemaname);
             
                 filter = filter.And(p => p.tablename == tablename);
            try
            {
                   if (!Auth.CanEditBatch())
                    {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                   // The row is loaded first because DeleteAsync takes the entity, not the key.
                   var deleteEntity = await  myRepository.SingleOrDefaultAsync(filter);
                    if (deleteEntity != null)
                {
                    await myRepository.DeleteAsync(deleteEntity);
                    await myRepository.SaveAsync(String.Format("刪除{0}.{1}", schemaname,tablename));
                    }
                    else
                    {
                        // A missing row counts as success: DidError is forced false and Message is
                        // set to the no-data text, so the caller gets DidError false with a null
                        // Model.
                        myRepository.DidError = false;
                        myRepository.Message = "查無資料";
                    }
                
                if(!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model holds the deleted row's values as loaded before deletion, or null when
                    // nothing matched.
                    response.Model = deleteEntity; 
                }else 
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex )
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("刪除失敗");
                WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
             if(!response.DidError)
            {
                 WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                 myRepository.Close();
            }
            return response;
        }
    
         /// <summary>
         /// Served on the explicit route get_insert_sql, this returns SQL text for one key from the
         /// repository; reading it requires only Auth.CanBatch.
         /// </summary>
         [HttpGet]
    [Route("api/DupPK/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string schemaname,string tablename)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new DupPKRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
         
                        // No try/catch wraps this action, so an exception from the permission
                        // check or the repository call leaves the method instead of becoming an
                        // error response.
                        if(!Auth.CanBatch())
                        {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
              
                 // Model is the string the repository returns, and the repository's Message is
                 // passed through unchanged.
                 response.Model = await myRepository.Get_insert_sqlAsync(schemaname,tablename);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
           
            // DidError was set to false just above, so this block always runs on this path:
            // success is logged at Warn and the repository closed.
            if(!response.DidError)
            {
                 WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                 myRepository.Close();
            }
            return response;
        }
        
   /// <summary>
   /// Works like getInsertSQLAsync, on the route get_update_sql, and returns the repository's
   /// update SQL text for the key; it has no try/catch either.
   /// </summary>
   [HttpGet]
    [Route("api/DupPK/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string schemaname,string tablename)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new DupPKRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
         
                        if(!Auth.CanBatch())
                        {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
              
                 // Model is the text from Get_update_sqlAsync; on a repository error the early
                 // return below logs the response and closes the repository.
                 response.Model = await myRepository.Get_update_sqlAsync(schemaname,tablename);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
           
            if(!response.DidError)
            {
                 WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                 myRepository.Close();
            }
            return response;
        }
        
    }
}
