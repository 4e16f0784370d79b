/*
 * Exposes Web API endpoints that read and maintain conn_sbp connection records, plus two endpoints
 * that return SQL text the repository builds for one record. Every action follows the same shape:
 * read the login name, build a ConnSbpRepository over the controller's shared CommSBPEntities
 * context, check an Auth permission (CanConn for reads, CanEditConn for writes), call the
 * repository, copy its DidError, ErrorMessage and Message into a response envelope, log, and call
 * Close. Failures caught inside the try blocks come back as a normal response with DidError set,
 * not as HTTP errors. Successes are logged at Warn with the whole serialized response, failures at
 * Error.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using LinqKit;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The attribute turns away unauthenticated callers before any action runs; the per-action Auth
    /// checks below add the finer read/edit permission on top.
    /// </summary>
    [Authorize]   
    public class ConnSbpController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so each action reads DidError, messages and row
        /// counts from a repository it created itself.
        /// </summary>
        private ConnSbpRepository myRepository;
        /// <summary>
        /// Every repository built by the actions of this controller instance wraps this one context
        /// object.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the top of each action and handed to the repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every repository as its name, while Controller below goes into each response
        /// and log entry.
        /// </summary>
        private string repository_name = "ConnSbp";
        private string Controller = "ConnSbp";
        public ConnSbpController() 
        {
            // Created once here rather than per action, so it is the one object that all
            // repositories in this instance share.
            this.sbpDbContext = new CommSBPEntities(); 
        }

        /// <summary>
        /// Returns one page of records filtered by an optional keyword. pageSize, pageNumber and
        /// order_type are passed to QueryAsync unchanged, and the first two are also echoed into
        /// the response; how zero values are treated is up to the repository.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<conn_sbpViewModel>> GetListsAsync(string keyword = "", Int32 pageSize = 0, Int32 pageNumber = 0 , bool order_type = true )
        {
            var action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ConnSbpRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<conn_sbpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // A permission failure returns at once with DidError set. Close is called here
                // because the success-path Close at the end is never reached.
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
                // Both starters are seeded with true. A LinqKit ExpressionStarter keeps that
                // default only while it has not been combined; the first And or Or replaces it. So
                // with no keyword, predicate stays true and matches every row.
                ExpressionStarter<conn_sbpViewModel> predicate = PredicateBuilder.New<conn_sbpViewModel>(true);
                ExpressionStarter<conn_sbpViewModel> keyword_predicate = PredicateBuilder.New<conn_sbpViewModel>(true);

                if (!String.IsNullOrEmpty(keyword))
                {
                    // With keyword "db1", keyword_predicate becomes remote_conn_id contains "db1"
                    // OR conn_string contains "db1". The And two lines down makes that the whole
                    // filter, because predicate was still unstarted.
                    keyword_predicate = keyword_predicate.Or(p => p.remote_conn_id.Contains(keyword));
                    keyword_predicate = keyword_predicate.Or(p => p.conn_string.Contains(keyword));
                    predicate = predicate.And(keyword_predicate);
                }
              

                // The query runs inside the try, so a thrown exception goes to the catch. Errors
                // the repository reports itself come back through DidError, which is checked next.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber
                ,predicate, order_type
                );
                //check if repository has error
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //check if model empty
                response.TotalRows = myRepository.GetTotalRows();
                // PageRows is the size of the page actually returned, and TotalRows is the
                // repository's count across all matches. For example, 45 matches with 5 rows
                // returned give "Total of records: 45,current of records:5".
                response.PageRows = response.Model.Count();
                // An empty result is still a success: DidError stays false and only the message
                // changes.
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
                // Any exception becomes an error response with text from util.GetException. Close
                // runs here because DidError now skips the final block.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }
            // Only the success path reaches this with DidError false, since every error path above
            // either returned or set DidError. This is where the repository is closed on success.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Looks up one record by exact remote_conn_id. The filter is built before the try, so it
        /// is ready once the permission check passes.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<conn_sbpViewModel>> GetAsync(string id)
        {
            var action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ConnSbpRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<conn_sbpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<conn_sbpViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);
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

                // Model is null when no row matches. The message below is then chosen from
                // GetTotalRows rather than from a null check on Model.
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

                // ErrorMessage is cleared explicitly, so a success response carries an empty
                // string in that field.
                response.DidError = false;
                response.ErrorMessage = "";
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
        /// Replaces a record with the request body. The body is logged at Info before the
        /// permission check, so even rejected requests leave a record of what was sent.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<conn_sbpViewModel>> UpdateAsync(string id, conn_sbpViewModel entity)
        {
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnSbpRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<conn_sbpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The id from the URL overwrites any remote_conn_id in the body, so the entity handed
            // to Update always carries the URL id. For example, a PUT for id A whose body names B
            // is sent to Update as A.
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

                // Update stages the change and SaveAsync commits it with a description built from
                // the id. DidError is checked only after both, so a failure from either lands in
                // the same branch.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity rather than a fresh read of the
                    // stored row.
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
        /// Applies a partial update in which only the properties the client sent in the Delta
        /// change on the stored record.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<conn_sbpViewModel>> PatchAsync(string  id, Delta<conn_sbpViewModel> entity)
        {

            var action = "PatchAsync";
            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnSbpRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<conn_sbpViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<conn_sbpViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);

            conn_sbpViewModel oriConn;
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

                // The current row is loaded first because Delta.Patch needs an existing object to
                // write onto.
                oriConn = await myRepository.SingleOrDefaultAsync(filter);
                if(oriConn != null)
                {
                    // Patch overwrites only the changed properties of oriConn and leaves the rest
                    // as stored. Update and SaveAsync then persist the merged object.
                    entity.Patch(oriConn);
                    myRepository.Update(oriConn);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));

                }
                else
                {
                    // A missing row is marked on the repository itself, so it flows into the same
                    // error branch as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again after the save, so the response shows the stored
                    // result and not the Delta.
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
        /// Adds a new record from the request body. A null body is turned into an error response by
        /// the check below instead of reaching Insert.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<conn_sbpViewModel>> InsertAsync(conn_sbpViewModel entity)
        {
            var action = "InsertAsync";

            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ConnSbpRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<conn_sbpViewModel>();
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
                    
                    // The save description uses the new record's remote_conn_id, since this route
                    // carries no id in the URL.
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.remote_conn_id));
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
                    // The entity is returned as received, so on success the client sees the object
                    // it posted.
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
        /// Deletes one record by remote_conn_id. It looks the record up first so the deleted data
        /// can be returned.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<conn_sbpViewModel>> DeleteAsync(string id)
        {
            var action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ConnSbpRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<conn_sbpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<conn_sbpViewModel>(true);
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

                var data = await myRepository.SingleOrDefaultAsync(filter);
                
                // Only an existing row is deleted. DeleteAsync stages the removal and SaveAsync
                // commits it.
                if (data != null)
                {
                    await myRepository.DeleteAsync(data);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing id is not treated as an error: DidError stays false, so the caller
                    // gets a success response with a null Model and the not-found message.
                    // Deleting the same id twice therefore succeeds both times.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

              


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // data is the row as it was read before the deletion.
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

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Returns SQL text built by the repository for one record, under a fixed route. Unlike the
        /// CRUD actions it is synchronous and has no try/catch, so an exception from get_insert_sql
        /// propagates out of the action without reaching Close.
        /// </summary>
        [HttpGet]
        [Route("api/ConnSbp/get_insert_sql")]
        public SingleModelResponse<string> getInsertSQL(string remote_conn_id)
        {
            var action = "getInsertSQL";

            loginUserName = GetLoginUserName();
            myRepository = new ConnSbpRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Only the read permission CanConn is checked, the same as for the list and get
            // actions.
            if (!Auth.CanConn())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The result is stored before DidError is checked, so an error response still carries
            // whatever the repository returned.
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

            // On the error path Close has already run in the branch above; this block closes the
            // repository on success.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Same flow as getInsertSQL, except that get_update_sql supplies the text. It likewise has
        /// no try/catch and checks only CanConn.
        /// </summary>
        [Route("api/ConnSbp/get_update_sql")]
        [HttpGet]
        public SingleModelResponse<string> getUpdateSQL(string remote_conn_id)
        {
            var action = "getUpdateSQL";

            loginUserName = GetLoginUserName();
            myRepository = new ConnSbpRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanConn())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // As in getInsertSQL, Model is set before the error check, so it is present in both
            // success and error responses.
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

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

    }
}
