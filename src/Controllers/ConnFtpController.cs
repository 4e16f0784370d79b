/*
 * Exposes an authenticated Web API over FTP connection records keyed by remote_conn_id: paged
 * keyword search, single fetch, full update, partial patch, insert, delete, and two endpoints that
 * return SQL text produced by the repository. Every action follows the same sequence: read the
 * login user name, build a new ConnFtpRepository around the shared context, stamp the response
 * with controller and action names, check a permission through Auth, call the repository, then
 * copy its DidError, ErrorMessage and Message into the response. Reads and SQL generation require
 * Auth.CanConn, while changes require Auth.CanEditConn. Failures are logged at Error level and
 * successes at Warn level as the serialized response. Each returning path closes the repository,
 * either in the branch that ends early or in the final success block.
 */
namespace LandeTo.Controllers
{
    using Newtonsoft.Json;
    using SBPUTIL;
    using LandeTo.Responses;
    using System;
    using System.Data.Common;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.OData;
    using LinqKit;
    using System.Linq.Expressions;

    using SBPBatchSettingData.ViewModel;
    using SBPBatchSettingData.Models;
    using SBPBatchSettingData.Repository;
    
    /// <summary>
    /// Only authenticated callers reach these actions; the Auth.CanConn and Auth.CanEditConn calls
    /// inside each action add a per-operation permission check on top of this.
    /// </summary>
    [Authorize]
    public class ConnFtpController : BaseApiController
    {
        /// <summary>
        /// Replaced by a fresh repository at the start of every action, so it holds state for the
        /// current call only; its DidError, ErrorMessage and Message are what the actions copy into
        /// responses.
        /// </summary>
        private ConnFtpRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository the actions build.
        /// </summary>
        CommSBPEntities sbpDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of every action and passed to the
        /// repository.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed into each repository; the Controller field below holds the same text but is used
        /// for responses and log entries.
        /// </summary>
        string repository_name = "ConnFtp";
        string Controller = "ConnFtp";

        /// <summary>
        /// Only the database context is set up here, since each repository is built with the
        /// calling action's name and so has to be made inside the action.
        /// </summary>
        public ConnFtpController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of records, optionally filtered by keyword, with the repository's total
        /// row count. pageSize, pageNumber and order_type are passed straight to QueryAsync, and
        /// the first two are echoed in the response.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<conn_ftpViewModel>> GetListsAsync(
            string keyword = "",
            int pageSize = 0, 
            int pageNumber = 0,
            bool order_type = true)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ConnFtpRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<conn_ftpViewModel> response = new ListModelResponse<conn_ftpViewModel>();
            
            response.Controller = Controller;
            response.Action = action;
            
            try
            {
                // A failed permission check returns at once with the no-permission error, closing
                // the repository here because the return bypasses the close at the end of the
                // method.
                if (!Auth.CanConn())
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

                // The LinqKit starter evaluates to true while no condition has been added, so with
                // an empty keyword QueryAsync receives a filter that keeps every row.
                var predicate = PredicateBuilder.New<conn_ftpViewModel>(true);

                // LinqKit's starter adopts the first Or as its whole expression, so the default
                // true is not OR-ed in and does not make the keyword filter match everything.
                var orPredicat = PredicateBuilder.New<conn_ftpViewModel>(true);
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Example: keyword "srv" keeps a row whose remote_conn_id or conn_string
                    // contains "srv".
                    orPredicat = orPredicat.Or(p => p.remote_conn_id.Contains(keyword));
                    orPredicat = orPredicat.Or(p => p.conn_string.Contains(keyword));
                                        
                    // ANDing the OR group keeps the two keyword tests together as one condition
                    // inside predicate.
                    predicate = predicate.And(orPredicat);
                }

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

                // The repository signals failure through DidError; when set, its messages are
                // passed through and Model is returned as QueryAsync left it.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's GetTotalRows and PageRows from counting
                // the returned Model, so the two differ when the result is paged.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A total of zero switches the message to the no-data text; this is still a
                // success response, not an error.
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
                response.DidError = true;
                // Any exception becomes an error response carrying the text from
                // util.GetException, and the repository is closed here because the final block
                // runs only when DidError is false.
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Reached on success and after the catch; only the success case logs at Warn and
            // closes, since every error path has already closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Fetches the single record whose remote_conn_id equals id through SingleOrDefaultAsync;
        /// when nothing matches, Model is null.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<conn_ftpViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ConnFtpRepository(sbpDbContext, loginUserName, repository_name, action);
            
            SingleModelResponse<conn_ftpViewModel> response = new SingleModelResponse<conn_ftpViewModel>();
            
            response.Controller = Controller;
            response.Action = action;
            
            var predicate = PredicateBuilder.New<conn_ftpViewModel>(true);
            predicate = predicate.And(p => p.remote_conn_id == id);
            
            try
            {
                if (!Auth.CanConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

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

                // The message is chosen from GetTotalRows rather than from whether Model is null,
                // so it depends on the count the repository holds after the lookup.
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
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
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
        /// Replaces the stored record with the full body; the id from the request overrides any
        /// remote_conn_id in the body, so the record to update is chosen by id.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<conn_ftpViewModel>> UpdateAsync(string id, conn_ftpViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();
            // The body is logged at Info before id is copied into it, so the log shows
            // remote_conn_id exactly as the client sent it.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnFtpRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<conn_ftpViewModel> response = new SingleModelResponse<conn_ftpViewModel>();
            
            response.Controller = Controller;
            response.Action = action;
            entity.remote_conn_id = id;

            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                
                // Update only stages the change; nothing is written until SaveAsync, whose
                // description argument is built from id.
                myRepository.Update(entity);                
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity rather than re-reading the stored
                    // row, unlike PatchAsync.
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
                response.Message = string.Format("更新{0}失敗", id);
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
        /// Applies only the properties present in the Delta to the stored record: load by id, Patch
        /// onto the loaded object, Update, SaveAsync, then read the record again for the response.
        /// </summary>
        [HttpPatch] 
        public async Task<SingleModelResponse<conn_ftpViewModel>> PatchAsync(string id,Delta<conn_ftpViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            
            // The Delta is serialized for the Info log as received, before any lookup.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            
            myRepository = new ConnFtpRepository(sbpDbContext, loginUserName, repository_name, action);
            
            SingleModelResponse<conn_ftpViewModel> response = new SingleModelResponse<conn_ftpViewModel>();
            
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<conn_ftpViewModel> filter = PredicateBuilder.New<conn_ftpViewModel>(true); 
            filter = filter.And(p => p.remote_conn_id == id); 
            
            conn_ftpViewModel conn_ftp = null;
            
            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                
                // The stored record has to be loaded first because Delta.Patch writes onto an
                // existing object; properties absent from the request keep their stored values.
                conn_ftp = await myRepository.SingleOrDefaultAsync(filter);

                if (conn_ftp != null)
                {
                    entity.Patch(conn_ftp);
                    
                    myRepository.Update(conn_ftp);
                    
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else {
                    // A missing id is recorded on the repository as an error so the shared branch
                    // below produces an error response; the response Message then comes from
                    // whatever the repository already holds.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Re-reading after the save returns the record as stored, including the
                    // patched fields.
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
        /// Adds the posted record; a null body is turned into a repository error instead of calling
        /// Insert, and on success the submitted entity is returned as Model.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<conn_ftpViewModel>> InsertAsync(conn_ftpViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new  ConnFtpRepository(sbpDbContext, loginUserName, repository_name, action);
            
            SingleModelResponse<conn_ftpViewModel> response = new SingleModelResponse<conn_ftpViewModel>();
            
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save description includes the new record's remote_conn_id.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.remote_conn_id));
                }
                else {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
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
        /// Deletes the record whose remote_conn_id equals id and returns that record, as loaded
        /// before deletion, as Model.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<conn_ftpViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ConnFtpRepository(sbpDbContext, loginUserName, repository_name, action);
            
            SingleModelResponse<conn_ftpViewModel> response = new SingleModelResponse<conn_ftpViewModel>();
            
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<conn_ftpViewModel> filter = PredicateBuilder.New<conn_ftpViewModel>(true); 
            filter = filter.And(p => p.remote_conn_id == id); 
            
            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                var conn_ftp = await myRepository.SingleOrDefaultAsync(filter);
                if (conn_ftp != null)
                {
                    // DeleteAsync is given the entity loaded above, and the deletion is persisted
                    // only by the SaveAsync that follows.
                    await myRepository.DeleteAsync(conn_ftp);                    
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else {
                    // Unlike PatchAsync, a missing id is not an error here: DidError stays false
                    // and the no-data message flows into a success response with a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = conn_ftp;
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
        /// Returns text built by the repository's get_insert_sql for remote_conn_id, gated by the
        /// read permission CanConn rather than CanEditConn. This action has no try/catch, so an
        /// exception from the repository propagates out of the action instead of becoming a
        /// DidError response.
        /// </summary>
        [HttpGet]
        [Route("api/ConnFtp/get_insert_sql")]
        public SingleModelResponse<string> getInsertSQL(string remote_conn_id)
        {
            string action = "getInsertSQL";

            loginUserName = GetLoginUserName();
            myRepository = new ConnFtpRepository(sbpDbContext, loginUserName, repository_name, action);
            
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanConn()) {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository result is assigned to Model before DidError is checked, so on failure
            // Model still holds whatever get_insert_sql returned.
            response.Model = myRepository.get_insert_sql(remote_conn_id);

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

            // Error paths have already closed the repository above, so only success logs at Warn
            // and closes here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        
        /// <summary>
        /// Follows the same flow as getInsertSQL, returning the text from get_update_sql; it is
        /// also gated by CanConn and has no exception handling.
        /// </summary>
        [HttpGet]
        [Route("api/ConnFtp/get_update_sql")]
        public SingleModelResponse<string> getUpdateSQL(string remote_conn_id)
        {
            string action = "getUpdateSQL";

            loginUserName = GetLoginUserName();
            myRepository = new ConnFtpRepository(sbpDbContext, loginUserName, repository_name, action);
            
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanConn()) {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            
            // As in getInsertSQL, Model is set before the DidError check and is kept on the error
            // response.
            response.Model = myRepository.get_update_sql(remote_conn_id);
        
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

            // Closing here covers only success, because the error branch above has already closed
            // the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
