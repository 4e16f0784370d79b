/*
 * Serves a Web API over remote database connection records (conn_DBViewModel keyed by
 * remote_conn_id): paged keyword search, single-record read, full update, partial patch, insert,
 * delete, and two endpoints that return SQL text built by the repository. Each action builds a new
 * ConnDBRepository over the controller's one CommSBPEntities context and checks a permission,
 * CanConn for reads and CanEditConn for writes. It then calls the repository and copies the
 * repository's DidError, ErrorMessage and Message into a response envelope tagged with the
 * controller and action names. Failures are logged at Error level and successes at Warn level with
 * the serialized response, and write actions also log the incoming body at Info level first.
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
using System.Linq.Expressions;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using System.Web.Http;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.OData;
using System.Web.Http.Description;

namespace LandeTo.Controllers
{
   /// <summary>
   /// Only authenticated callers reach any action; the Auth.CanConn and Auth.CanEditConn checks
   /// inside each action add a second, per-operation permission gate on top of this.
   /// </summary>
   [Authorize]
   public class ConnDBController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so it always refers to the repository built for
        /// the action currently running in this instance; each action closes it before returning a
        /// response.
        /// </summary>
        private ConnDBRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to every repository this instance
        /// builds, so all actions on the instance read and write through the same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;


        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and handed to the
        /// repository, which receives the caller's name with every operation.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to each repository constructor together with the action name; Controller below is
        /// copied into every response and every log entry.
        /// </summary>
        string repository_name = "ConnDB";
        string Controller = "ConnDB";

        

        /// <summary>
        /// Only the database context is created here; the repository needs the login user and
        /// action name, so it can only be built inside each action.
        /// </summary>
        public ConnDBController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        // GET: api/ConnDB
        // 取得多筆記錄
        [HttpGet()]
        public async Task<ListModelResponse<conn_DBViewModel>> GetListsAsync(string keyword = ""
                  , int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The repository is built before the try block, so the catch handler can always call
            // Close on it.
            myRepository = new ConnDBRepository(sbpDbContext, loginUserName, repository_name, action);
            //回傳BundleResponse物件
            ListModelResponse<conn_DBViewModel> response = new ListModelResponse<conn_DBViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Reading the list needs only the CanConn right; on refusal the response carries
                // the error text, is logged, the repository is closed and no query runs.
                if (!Auth.CanConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging values are echoed back unchanged, including the default 0, before the
                // query runs, and the same values are handed to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starts as an always-true LinqKit predicate, so with no keyword the query applies
                // no filter and every record is eligible for the page.
                Expression<Func<conn_DBViewModel, bool>> predicate = PredicateBuilder.New<conn_DBViewModel>(true);

                // A separate starter holds the keyword terms so they can be OR-ed together and
                // then AND-ed onto the main predicate as one group.
                var keywordPredicate = PredicateBuilder.New<conn_DBViewModel>(true);
                if (!string.IsNullOrEmpty(keyword))
                {
                    // On an unstarted starter the first Or replaces the true default, so the group
                    // becomes id OR provider OR connection string containing the keyword; keyword
                    // "sql" matches a row whose db_provider contains "sql" even if the other two
                    // fields do not.
                    keywordPredicate = keywordPredicate.Or(p => p.remote_conn_id.Contains(keyword));
                    keywordPredicate = keywordPredicate.Or(p => p.db_provider.Contains(keyword));
                    keywordPredicate = keywordPredicate.Or(p => p.conn_string.Contains(keyword));


                    // Combining with And keeps the always-true base, so the final filter is true
                    // AND (any of the three Contains tests).
                    predicate = predicate.And(keywordPredicate);
                }

                // The repository applies the filter, paging and order_type (true by default) and
                // reports failures through its DidError flag instead of throwing, which is why the
                // flag is checked right after.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                // On a repository error the response copies its messages, is logged and returned
                // at once, so the totals and success message below are never set.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //執行不發生錯誤, 取得所戴入的值
                response.TotalRows = myRepository.GetTotalRows();
                // TotalRows is the repository's count across all matches while PageRows counts
                // only the returned page; with 25 matches and a page of 10 the message reads
                // "Total of records: 25,current of records:10".
                response.PageRows = response.Model.Count();

                // The message depends on the repository's total row count rather than on the page,
                // so a page past the last one still gets the totals message when any record
                // matches.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");

            }
            catch (Exception ex)
            {
                response.DidError = true;
                // Any exception thrown inside the try, including from the permission check or the
                // query, becomes an error response with the text from util.GetException instead of
                // leaving the action.
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Error branches above have already logged and closed the repository, so this block
            // runs only on success: it logs the finished response at Warn level and closes the
            // repository once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        // GET: api/ConnDB/5
        // 取得指定 ID的單筆記錄
        [HttpGet()]
        public async Task<SingleModelResponse<conn_DBViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ConnDBRepository(sbpDbContext, loginUserName, repository_name, action);
            //回傳BundleResponse物件
            SingleModelResponse<conn_DBViewModel> response = new SingleModelResponse<conn_DBViewModel>();
            response.Controller = Controller;
            response.Action = action;

            Expression<Func<conn_DBViewModel, bool>> predicate = PredicateBuilder.New<conn_DBViewModel>(true);
            // Matches the single record whose remote_conn_id equals the route id; the predicate is
            // built before the try block because it does not touch the repository.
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

                // SingleOrDefaultAsync yields null when nothing matches, and the response then
                // carries a null Model without being marked as an error.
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

                //執行不發生錯誤, 取得所戴入的值
                response.DidError = false;
                response.ErrorMessage = "";

                // Whether "查詢成功" or "查詢無資料" is chosen comes from the repository's row count after
                // the lookup, not from checking Model for null.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢成功");
                else
                    response.Message = string.Format("查詢無資料");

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
        /// Replaces a whole record: the body supplies every field and the route id names the
        /// record, and the response returns the body as sent, not a re-read from the database.
        /// </summary>
        [HttpPut()]
        // PUT: api/ConnDB/5
        // 更新資料
        public async Task<SingleModelResponse<conn_DBViewModel>> UpdateAsync(string id, conn_DBViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();

            // The request body is logged before the permission check, so refused and failed
            // updates still leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnDBRepository(sbpDbContext, loginUserName, repository_name, action);
            //回傳BundleResponse物件
            SingleModelResponse<conn_DBViewModel> response = new SingleModelResponse<conn_DBViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites any remote_conn_id in the body, so the record updated is
            // always the one named in the URL.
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

                // Update only stages the change; nothing reaches the database until SaveAsync,
                // which takes a label such as "更新" followed by the id.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The model returned is the incoming entity with the route id applied.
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

            // Success is logged and the repository closed here; the error branch inside the try
            // has already closed it, so it is not closed a second time.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Applies a partial update: only properties present in the Delta are copied onto the
        /// stored record, then the saved record is read back and returned.
        /// </summary>
        [HttpPatch()]
        // PATCH: api/ConnDB/5
        // 更新某一個欄位Status
        public async Task<SingleModelResponse<conn_DBViewModel>> PatchAsync(string id, Delta<conn_DBViewModel> entity)
        {
            

            string action = "PatchAsync";
            loginUserName = GetLoginUserName();

            // Logs the Delta received as it serializes, before any permission check or lookup.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnDBRepository(sbpDbContext, loginUserName, repository_name, action);

            //回傳BundleResponse物件
            SingleModelResponse<conn_DBViewModel> response = new SingleModelResponse<conn_DBViewModel>();
            response.Controller = Controller;
            response.Action = action;

            

            // The same id filter serves both the initial load and the re-read after saving.
            Expression<Func<conn_DBViewModel, bool>> filter = PredicateBuilder.New<conn_DBViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);

            // Stays null when the record is missing, which sends the flow to the not-found error
            // branch.
            conn_DBViewModel response_entity = null;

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

                //先取出資料
                response_entity = await myRepository.SingleOrDefaultAsync(filter);
                // The record must exist before patching; Patch needs a loaded object to copy the
                // changed properties onto.
                if (response_entity != null)
                {
                    // Delta.Patch writes only the changed properties onto the loaded record and
                    // leaves every other field as it was stored.
                    entity.Patch(response_entity);

                    // The patched object is handed to Update and then saved with a label such as
                    // "更新" followed by the id, so the stored row gets the merged values.
                    myRepository.Update(response_entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is reported by setting the repository's own error fields,
                    // so the shared DidError check below handles it like any other repository
                    // failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }


                // This one check covers both the save result and the not-found case set just
                // above.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Re-reading after the save returns the stored state of the whole record
                    // rather than the patch body.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter); ;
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
        /// Adds a new record from the body; the response echoes the body back, not a re-read of the
        /// stored row.
        /// </summary>
        [HttpPost()]
        // POST: api/ConnDB
        // 新增一筆記錄
        public async Task<SingleModelResponse<conn_DBViewModel>> InsertAsync(conn_DBViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();

            // Logs the incoming body before the permission check, so refused inserts are also
            // recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnDBRepository(sbpDbContext, loginUserName, repository_name, action);

            //回傳BundleResponse物件
            SingleModelResponse<conn_DBViewModel> response = new SingleModelResponse<conn_DBViewModel>();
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

                // A null body is turned into a repository-level error so the shared DidError
                // branch below reports it.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.remote_conn_id));
                }
                else
                {
                    // Setting DidError here makes the check below produce an error response
                    // carrying "查無資料來源資料".
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The model returned is the object as submitted; any values the database fills
                    // in on insert appear only if the repository writes them back to this object.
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
        /// Deletes the record named by the route id, first loading it so that a missing record
        /// gives a clear response instead of a failed delete.
        /// </summary>
        [HttpDelete()]
        // DELETE: api/ConnDB/5
        // 刪除id的記錄
        public async Task<SingleModelResponse<conn_DBViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new ConnDBRepository(sbpDbContext, loginUserName, repository_name, action);
            //回傳BundleResponse物件
            SingleModelResponse<conn_DBViewModel> response = new SingleModelResponse<conn_DBViewModel>();
            response.Controller = Controller;
            response.Action = action;


            // Filter for the single record whose remote_conn_id equals the route id, built before
            // the permission check.
            Expression<Func<conn_DBViewModel, bool>> filter = PredicateBuilder.New<conn_DBViewModel>(true);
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


                //先查詢是否有資料
                var response_entity = await myRepository.SingleOrDefaultAsync(filter);

                // Only a record that was found is deleted; the load also supplies the object
                // returned in the response.
                if (response_entity != null)
                {
                    // DeleteAsync stages the removal, and SaveAsync with a label such as "刪除"
                    // followed by the id commits it.
                    await myRepository.DeleteAsync(response_entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing record counts as success here: DidError stays false, the message
                    // says "查無資料" and the response Model is null, so deleting twice does not
                    // report an error.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                // On success the response's error text comes from the repository and may be empty;
                // on failure it is logged and the repository closed here.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = response_entity;//應要是被刪除資料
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
        /// Returns text for an insert statement for the given connection id through a fixed route;
        /// this action runs synchronously and, unlike the actions above, has no try/catch, so an
        /// exception from the repository leaves the action without a response envelope.
        /// </summary>
        [HttpGet()]
        [Route("api/ConnDB/get_insert_sql")]
        public SingleModelResponse<string> getInsertSQL(string remote_conn_id)
        {
            string action = "getInsertSQL";
            loginUserName = GetLoginUserName();
            // Built before the permission check, so the refusal branch can close it.
            myRepository = new ConnDBRepository(sbpDbContext, loginUserName, repository_name, action);
            //回傳BundleResponse物件
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //權限檢查
            if (!Auth.CanConn())
            {
                // A read right (CanConn) is enough to obtain the generated SQL; on refusal no SQL
                // is requested.
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository builds the statement from remote_conn_id and reports problems through
            // DidError; Model keeps whatever it returned even when the error flag is set.
            response.Model = myRepository.get_insert_sql(remote_conn_id);

            // The error branch logs and closes the repository; the success branch only copies the
            // repository's message, leaving logging and closing to the block below.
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

            // Runs only on success, so the repository is closed once on either path.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Same flow as getInsertSQL, asking the repository for update text instead: CanConn check,
        /// synchronous call, repository error fields copied into the response.
        /// </summary>
        [HttpGet()]
        [Route("api/ConnDB/get_update_sql")]
        public SingleModelResponse<string> getUpdateSQL(string remote_conn_id)
        {

            string action = "getUpdateSQL";
            loginUserName = GetLoginUserName();
            myRepository = new ConnDBRepository(sbpDbContext, loginUserName, repository_name, action);
            //回傳BundleResponse物件
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //權限檢查
            if (!Auth.CanConn())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The route returns whatever string the repository builds for this remote_conn_id.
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

            // Success is logged at Warn level and the repository closed; the error branch above
            // has already done both on failure.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
