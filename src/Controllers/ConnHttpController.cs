/*
 * Exposes HTTP endpoints that list, read, replace, patch, insert and delete conn_http records, and
 * that return generated insert or update SQL text for one record. Every action follows the same
 * sequence: it reads the login user name, builds a fresh ConnHttpRepository over the controller's
 * one shared context, and checks an Auth permission (CanConn for reads and SQL text, CanEditConn
 * for writes). It then calls the repository and copies the repository's DidError, ErrorMessage and
 * Message into a response envelope. Finally it logs that envelope and calls Close on the
 * repository once on each path that returns normally.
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
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;


namespace LandeTo.Controllers
{
    /// <summary>
    /// The framework's Authorize filter only requires an authenticated caller. Each action then
    /// applies its own finer Auth check inside the method body.
    /// </summary>
    [Authorize]
    public class ConnHttpController : BaseApiController
    {
        /// <summary>
        /// This field is overwritten at the start of every action. It is only meaningful for the
        /// action that just assigned it, so error and success branches must read it before the
        /// action returns.
        /// </summary>
        ConnHttpRepository myRepository;
        /// <summary>
        /// The context is created once per controller instance. Every repository built by the
        /// actions of that instance is handed this same context.
        /// </summary>
        CommSBPEntities drarovioDbContext;
        /// <summary>
        /// This field is refreshed from GetLoginUserName at the start of each action and passed to
        /// the repository.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// This value is passed to every repository as its name. Controller holds the same text and
        /// is used as the controller label in responses and log entries.
        /// </summary>
        string repository_name = "ConnHttp";

        string Controller = "ConnHttp";
        public ConnHttpController()
        {
            // The context is created here rather than per action, so all repository instances
            // within one request work against the same change tracker.
            drarovioDbContext = new CommSBPEntities();
        }

        [HttpGet]
        public async Task<ListModelResponse<conn_httpViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            // The user name and action name are passed to the repository before any permission
            // check, so even a denied call constructs a repository. That is why the denial branch
            // still closes it.
            loginUserName = GetLoginUserName();
            myRepository = new ConnHttpRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Listing needs only read permission. A denied caller gets DidError true with the
                // fixed denial texts, and the denial is logged at Error level.
                if (!Auth.CanConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // A PredicateBuilder.New(true) starter matches every row until a first condition
                // is added. If the keyword is empty, filter stays unstarted and QueryAsync
                // receives a match-all predicate.
                var filter = PredicateBuilder.New<conn_httpViewModel>(true);
                var keywordFilter = PredicateBuilder.New<conn_httpViewModel>(true);
                // The first Or on the unstarted keywordFilter replaces its default rather than
                // combining with it, so the result is a pure OR of the three Contains tests. For
                // keyword "abc", a row matches if remote_conn_id, user_name or conn_string
                // contains "abc". Adding it with And then makes filter equal to that OR.
                if (!String.IsNullOrEmpty(keyword))
                {
                    keywordFilter = keywordFilter.Or(p => p.remote_conn_id.Contains(keyword));
                    keywordFilter = keywordFilter.Or(p => p.user_name.Contains(keyword));
                    keywordFilter = keywordFilter.Or(p => p.conn_string.Contains(keyword));
                    filter = filter.And(keywordFilter);
                }

                // The paging values and order_type are passed through unchanged, including the
                // defaults of 0. Any meaning of zero paging is decided by QueryAsync.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                // Repository failures are reported through its DidError flag rather than through
                // exceptions. The flag is checked before Model is counted.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    // TotalRows comes from the repository's own count, while PageRows counts only
                    // the rows returned. For example, a query with 45 matches and a page size of
                    // 20 could report TotalRows 45 and PageRows 20.
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = $"Total of records: {response.TotalRows},current of records:{response.PageRows}";
                    }
                    else
                    {
                        response.Message = $"查詢無資料";
                    }
                }              
            }
            catch (Exception ex)
            {
                // util.GetException formats the exception into the error text. Because DidError is
                // set here, the success block below skips logging and closing, so Close runs only
                // once.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"查詢失敗";

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // This block is reached only when no branch above reported an error. Successful
            // responses are logged at Warn level, and the repository is closed here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<conn_httpViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ConnHttpRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try block. It is a single equality test on
            // remote_conn_id against the route id.
            var filter = PredicateBuilder.New<conn_httpViewModel>(true);
            filter = filter.And(p=>p.remote_conn_id==id);            
            try
            {
                if (!Auth.CanConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync may return null when no row matches. Model is set to that
                // result either way.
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
                else
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // The found or not-found message depends on the row count the repository
                    // reports after the lookup, not on whether Model is null.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = $"查詢成功";
                    }
                    else
                    {
                        response.Message = $"查詢無資料";
                    }
                }
               
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"查詢失敗";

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

        // PUT: api/ConnHttp/5
        [HttpPut]
        public async Task<SingleModelResponse<conn_httpViewModel>> UpdateAsync(string id, conn_httpViewModel entity)
        {
            string action = nameof(UpdateAsync);
            loginUserName = GetLoginUserName();
            // The request body is logged at Info level as received, before its key is overwritten
            // below.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnHttpRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id replaces whatever key the body carried, so the update always targets
            // the URL's record. For example, PUT api/ConnHttp/A with a body naming B updates A.
            entity.remote_conn_id = id;
            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only marks the entity in the repository. Nothing is written until
                // SaveAsync runs on the next line, and SaveAsync receives a description text that
                // includes the id.
                myRepository.Update(entity);

                await myRepository.SaveAsync($"更新{id}");

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity after the save, not a fresh read
                    // from the store.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Close is called here without returning. The final block skips a second Close
                    // because DidError is already true.
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"更新{id}失敗";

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

        // PATCH: api/ConnHttp/5
        [HttpPatch]
        public async Task<SingleModelResponse<conn_httpViewModel>> PatchAsync(string id, Delta<conn_httpViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is logged as serialized, which reflects the Delta wrapper object rather
            // than a plain record.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnHttpRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<conn_httpViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);
            // retEntity stays null until the lookup finishes. It holds the stored record that the
            // Delta is applied to.
            conn_httpViewModel retEntity = null;
            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Patching needs the current stored values first, because only the properties
                // present in the request are overwritten.
                retEntity = await myRepository.SingleOrDefaultAsync(filter);

                if (retEntity != null)
                {
                    // Delta.Patch copies only the properties that were set in the request onto
                    // retEntity. All other stored values stay as read, and the merged record is
                    // then saved through the same Update and SaveAsync path as a full update.
                    entity.Patch(retEntity);
                    myRepository.Update(retEntity);
                    await myRepository.SaveAsync($"更新{id}");
                }
                else
                {
                    // A missing record is reported by setting the repository's own error flag and
                    // message. This lets the shared branch below build the error response in the
                    // same way as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = $"查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save, the record is read again with the same filter, so
                    // the response shows the stored state rather than the merged in-memory object.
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
            catch (System.Exception ex)
            {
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

        // POST: api/ConnHttp
        [HttpPost]
        public async Task<SingleModelResponse<conn_httpViewModel>> InsertAsync(conn_httpViewModel entity)
        {
            string action = nameof(InsertAsync);
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnHttpRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is turned into a repository-level error instead of a null
                // dereference, so it takes the normal error branch below.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // InsertAsync adds the entity and SaveAsync commits it. The save description
                    // includes the new record's key.
                    await myRepository.SaveAsync($"新增{entity.remote_conn_id}");
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = $"查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The submitted entity is returned as the model; it is not re-read from the
                    // store after insert.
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
            catch (System.Exception ex)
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

        // DELETE: api/ConnHttp/5
        [HttpDelete]
        public async Task<SingleModelResponse<conn_httpViewModel>> DeleteAsync(string id)
        {
            string action = nameof(DeleteAsync);
            loginUserName = GetLoginUserName();
            myRepository = new ConnHttpRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<conn_httpViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);
            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The record is loaded first because DeleteAsync takes the entity object, not the
                // id.
                conn_httpViewModel entity = await myRepository.SingleOrDefaultAsync(filter);

                if (entity != null)
                {             
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync($"刪除{id}");
                }
                else
                {
                    // Deleting an id that does not exist counts as success: DidError stays false,
                    // the message reports no data, and Model is null. Repeating a delete therefore
                    // does not produce an error response.
                    myRepository.DidError = false;
                    myRepository.Message = $"查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success, Model holds the entity that was just removed, so the caller
                    // receives its last values.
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
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"刪除失敗";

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
        /// This action is synchronous and has an explicit route. It needs only read permission,
        /// even though it returns SQL text for writing.
        /// </summary>
        [HttpGet]
        [Route("api/ConnHttp/get_insert_sql")]
        public SingleModelResponse<string> getInsertSQL(string remote_conn_id)
        {
            string action = "getInsertSQL";
            loginUserName = GetLoginUserName();
            myRepository = new ConnHttpRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Unlike the async actions, this method has no try block. Any exception thrown by the
            // repository propagates out of the action instead of being turned into an error
            // response.
            if (!Auth.CanConn())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
           
            // get_insert_sql builds the text for the given remote_conn_id. The string is returned
            // as the model, and failures are reported through the repository's DidError flag.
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
            // The success path logs and closes, matching the other actions. An error has already
            // been closed above, so this block is skipped then.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// This action mirrors getInsertSQL, with the same route style, the same read permission
        /// and the same lack of exception handling, but asks the repository for update SQL instead.
        /// </summary>
        [HttpGet]
        [Route("api/ConnHttp/get_update_sql")]
        public SingleModelResponse<string> getUpdateSQL(string remote_conn_id)
        {
            string action = "getUpdateSQL";
            loginUserName = GetLoginUserName();
            myRepository = new ConnHttpRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            if (!Auth.CanConn())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository's result is placed in Model even when DidError turns out to be true.
            // Callers should check DidError before using it.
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
