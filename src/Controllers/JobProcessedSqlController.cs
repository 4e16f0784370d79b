/*
 * Serves a Web API for job_processed_sql records, keyed by ssis_job_no plus exec_status_key, with
 * list, get, update, patch, insert and delete actions and two endpoints that return SQL text built
 * by the repository. Each action reads the login name, builds a new JobProcessedSqlRepository over
 * the context created in the constructor, checks a permission through Auth, calls the repository
 * and copies its DidError, ErrorMessage and Message into a response envelope. Read actions check
 * CanBatch and write actions check CanEditBatch. Every exit path shown serializes the response to
 * JSON, logs it (Error level on failure, Warn on success) and calls Close on the repository. Most
 * actions catch exceptions and report them inside the response instead of throwing.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using System.Threading.Tasks;
using System.Web.Http.OData;
using Newtonsoft.Json;

using LinqKit;

using SBPUTIL;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requires an authenticated caller for every action. The per-action Auth.CanBatch or
    /// Auth.CanEditBatch checks then decide what that caller may do.
    /// </summary>
    [Authorize]
    public class JobProcessedSqlController : BaseApiController
    {
        /// <summary>
        /// Overwritten at the start of each action, so it only ever refers to the repository built
        /// for the action that is running.
        /// </summary>
        private JobProcessedSqlRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to each repository this instance builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository
        /// constructor.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each repository constructor as its name.
        /// </summary>
        private string repository_name = "JobProcessedSql";
        /// <summary>
        /// Written into every response and every log entry as the controller name.
        /// </summary>
        private string Controller = "JobProcessedSql";

        public JobProcessedSqlController()
        {
            // Repositories take this context in their constructor, so it must exist before any
            // action runs.
            sbpDbContext = new CommSBPEntities();
        }

        // GET api/<controller>
        [System.Web.Http.HttpGet()]
        public async Task<ListModelResponse<job_processed_sqlViewModel>> GetListsAsync(string ssis_job_no, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The same action name goes to the repository, the response and every log call in this
            // method, so log entries can be matched to the request.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobProcessedSqlRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<job_processed_sqlViewModel> response = new ListModelResponse<job_processed_sqlViewModel>();

            response.Controller = Controller;
            response.Action = action;
            

            try
            {
                // The permission failure returns before any query runs. It still logs the response
                // and closes the repository, like the other exit paths.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging values are echoed back exactly as received. How zero or negative
                // values are treated is left to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Seeded with true so that, when no filter is added, every row matches.
                ExpressionStarter<job_processed_sqlViewModel> predicate = PredicateBuilder.New<job_processed_sqlViewModel>(true);
                // Kept as a separate starter so the keyword conditions form their own group before
                // being ANDed into the main predicate.
                ExpressionStarter<job_processed_sqlViewModel> predicate_keyword = PredicateBuilder.New<job_processed_sqlViewModel>(true);

				// An empty or null job number adds no condition, so all jobs are listed. For
				// example, ssis_job_no "A" with no keyword yields only ssis_job_no == "A".
				if (!string.IsNullOrEmpty(ssis_job_no)) 
                { 
                    predicate = predicate.And(p => p.ssis_job_no == ssis_job_no); 
                }

				if (!string.IsNullOrEmpty(keyword))
                {
                    
                    // The starter has been given no condition yet, so LinqKit's first Or replaces
                    // the default true instead of OR-ing with it. The group therefore matches only
                    // rows whose sql_statement contains the keyword.
                    predicate_keyword = predicate_keyword.Or(p => p.sql_statement.Contains(keyword));
                    
                    // With ssis_job_no "A" and keyword "insert", the final predicate is
                    // ssis_job_no == "A" AND sql_statement contains "insert".
                    predicate = predicate.And(predicate_keyword);
                }
                                                      

                // order_type is passed through unchanged. Its effect on sort order is decided
                // inside QueryAsync.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

                // The repository reports failure through DidError rather than by throwing, so this
                // must be checked before the row counts are read.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository after the query, while PageRows counts only
                // the rows returned in this page's Model.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message is chosen from the repository's total row count. A count of zero
                // produces the no-data message instead of the record totals.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception err)
            {
                // util.GetException turns the exception into the ErrorMessage text. The request
                // then ends with a normal response instead of an error status.
                response.DidError = true;
                response.ErrorMessage = util.GetException(err);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // Close runs here for the exception path. The check below then skips because
                // DidError is already true, so Close is not called twice.
                myRepository.Close();
            }
            // Reached after a normal run or after the catch. Only successful results are logged
            // here, at Warn level, before the repository is closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // GET api/<controller>/5
        [System.Web.Http.HttpGet()]
        public async Task<SingleModelResponse<job_processed_sqlViewModel>> GetAsync(string ssis_job_no, string exec_status_key)
        {
            // Fetches one record by its two-part key. Both keys are always ANDed, so each must
            // match.
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobProcessedSqlRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<job_processed_sqlViewModel> response = new SingleModelResponse<job_processed_sqlViewModel>();

            response.Controller = Controller;
            response.Action = action;

            

			// The predicate is built before the try block from both route values. An empty key is
			// compared as-is, not skipped as in the list action.
			ExpressionStarter<job_processed_sqlViewModel> predicate = PredicateBuilder.New<job_processed_sqlViewModel>(true);
			predicate = predicate.And(p => p.ssis_job_no == ssis_job_no);
            predicate = predicate.And(p => p.exec_status_key == exec_status_key);
            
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

                // Returns the matching view model, or the type's default when none matches. The
                // repository also records errors in DidError.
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

                // Explicitly resets the error fields so a successful lookup reports a clean state
                // even when no row was found.
                response.DidError = false;
                response.ErrorMessage = "";
                // The success and no-data messages depend on the repository's row count, not on
                // whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}-{1}成功", ssis_job_no, exec_status_key);
                }
                else
                {
                    response.Message = string.Format("查詢{0}-{1}無資料", ssis_job_no, exec_status_key);
                }
            }
            catch (Exception err)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(err);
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

        // PUT api/<controller>/5
        [System.Web.Http.HttpPut()]
        public async Task<SingleModelResponse<job_processed_sqlViewModel>> UpdateAsync(string ssis_job_no, string exec_status_key, job_processed_sqlViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // Logs the raw request body at Info before the repository is built, so the input is
            // recorded even if the update later fails.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobProcessedSqlRepository(sbpDbContext, loginUserName, repository_name, action);
            // The keys from the route overwrite any keys in the body, so the record updated is
            // always the one the URL names.
            entity.ssis_job_no = ssis_job_no;
            entity.exec_status_key = exec_status_key;

            SingleModelResponse<job_processed_sqlViewModel> response = new SingleModelResponse<job_processed_sqlViewModel>();

            response.Controller = Controller;
            response.Action = action;

             

            try
            {
                // Write actions use CanEditBatch, a separate check from the CanBatch used by
                // reads.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only stages the change. SaveAsync commits it, and the formatted string
                // gives the save a label naming both keys.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}-{1}", ssis_job_no, exec_status_key)); 

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    // Returns the submitted entity with its route keys applied, not a fresh read
                    // of the stored row.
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
            catch (Exception err)
            {
                // Exceptions from Update or SaveAsync land here, and the message names the keys
                // that failed.
                response.DidError = true;
                response.ErrorMessage = util.GetException(err);
                response.Message = string.Format("更新{0}-{1}失敗", ssis_job_no, exec_status_key);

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

        // PATCH api/<controller>/5
        [System.Web.Http.HttpPatch()]
        public async Task<SingleModelResponse<job_processed_sqlViewModel>> PatchAsync(string ssis_job_no, string exec_status_key, Delta<job_processed_sqlViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is logged as received, before the stored record is loaded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobProcessedSqlRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<job_processed_sqlViewModel> response = new SingleModelResponse<job_processed_sqlViewModel>();

            response.Controller = Controller;
            response.Action = action;

            

			// The filter is kept in a variable because it is used twice: once to load the record
			// and once to re-read it after saving.
			ExpressionStarter<job_processed_sqlViewModel> filter = PredicateBuilder.New<job_processed_sqlViewModel>(true);

			filter = filter.And(p => p.ssis_job_no == ssis_job_no);
            filter = filter.And(p => p.exec_status_key == exec_status_key);
            
            job_processed_sqlViewModel data = null;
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

                // The stored record is loaded first so the patch applies on top of its current
                // values.
                data = await myRepository.SingleOrDefaultAsync(filter);
                if (data != null)
                {
                    // Delta.Patch copies only the properties that were set in the request. All
                    // other fields keep their stored values.
                    entity.Patch(data);
                    myRepository.Update(data);
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}", ssis_job_no, exec_status_key));
                }
                else
                {
                    // A missing record is flagged on the repository itself, so it flows through
                    // the same error branch as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Re-reads the record after saving, so the response shows the stored state
                    // rather than the in-memory patched object.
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
            catch (Exception err)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(err);
                // Unlike the update action, this failure message does not include the keys.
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

        // POST api/<controller>
        [System.Web.Http.HttpPost()]
        public async Task<SingleModelResponse<job_processed_sqlViewModel>> InsertAsync(job_processed_sqlViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobProcessedSqlRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<job_processed_sqlViewModel> response = new SingleModelResponse<job_processed_sqlViewModel>();

            response.Controller = Controller;
            response.Action = action;

            try
            {
                // The permission check comes before the null check, so an unauthorized caller gets
                // the permission error even with an empty body.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is not sent to the repository. It is marked as a repository error so
                // the shared error branch reports it.
                if (entity != null)
                {
                    // The keys are read before Insert so the save label can name the new record.
                    string ssis_job_no = entity.ssis_job_no;
                    string exec_status_key = entity.exec_status_key;
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}-{1}", ssis_job_no, exec_status_key));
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
                    // The response returns the entity as submitted, not a fresh read from storage.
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
            catch (Exception err)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(err);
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

        // DELETE api/<controller>/5
        [System.Web.Http.HttpDelete()]
        public async Task<SingleModelResponse<job_processed_sqlViewModel>> DeleteAsync(string ssis_job_no, string exec_status_key)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobProcessedSqlRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<job_processed_sqlViewModel> response = new SingleModelResponse<job_processed_sqlViewModel>();

            response.Controller = Controller;
            response.Action = action;

			// Both keys are required, and the record is loaded before deletion so the response can
			// return what was removed.
			ExpressionStarter<job_processed_sqlViewModel> predicate = PredicateBuilder.New<job_processed_sqlViewModel>(true);
			predicate = predicate.And(p => p.ssis_job_no == ssis_job_no);
            predicate = predicate.And(p => p.exec_status_key == exec_status_key);
            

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

                job_processed_sqlViewModel entity = await myRepository.SingleOrDefaultAsync(predicate);
				if (entity != null)
				{
					// DeleteAsync stages the removal, and SaveAsync commits it under a label
					// naming both keys.
					await myRepository.DeleteAsync(entity);
					await myRepository.SaveAsync(string.Format("刪除{0}-{1}", ssis_job_no, exec_status_key)); 
				}
				else
				{
				    // A missing record is not treated as an error. The call succeeds with a
				    // no-data message and a null Model, so repeating a delete returns success the
				    // second time.
				    myRepository.DidError = false;
					myRepository.Message = "查無資料";
				}

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    // On success this holds the deleted record's last loaded values. When nothing
                    // matched, it is null.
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
            catch (Exception err)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(err);
                // The delete failure message omits the keys, unlike the save label used above.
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


        #region "額外補充Function"
      
        /// <summary>
        /// 取得sqlserver單筆的insert語法
        /// </summary>
        /// <param name="ssis_job_no">作業代號-1/作業代號-2/作業代號-n</param>
        /// <param name="exec_status_key">執行狀態鍵值</param>
        /// <returns></returns>
        [System.Web.Http.HttpGet()]
        [System.Web.Http.Route("api/JobProcessedSql/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string ssis_job_no, string exec_status_key)
        {
            // This action has no try/catch, so an exception from the repository call propagates to
            // the framework instead of becoming an error response.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobProcessedSqlRepository(sbpDbContext, loginUserName, repository_name, action);


            SingleModelResponse<string> response = new SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;


            
            // Generating SQL text only needs the read permission CanBatch, not the edit
            // permission.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            
            // Model carries the SQL text built by the repository for the record identified by both
            // keys.
            response.Model = await myRepository.Get_insert_sqlAsync(ssis_job_no, exec_status_key);

            // Repository-reported failures return early with the repository's own error text and
            // message.
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // After the early returns above, only the success state remains, so the fields are set
            // explicitly before logging.
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;

            if (!response.DidError)
            {
                // Logs the successful response, including the generated SQL, at Warn level before
                // closing the repository.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 取得sqlserver單筆的update語法
        /// </summary>
        /// <param name="ssis_job_no">作業代號-1/作業代號-2/作業代號-n</param>
        /// <param name="exec_status_key">執行狀態鍵值</param>
        /// <returns></returns>
        [System.Web.Http.HttpGet()]
        [System.Web.Http.Route("api/JobProcessedSql/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string ssis_job_no, string exec_status_key)
        {
            // Same flow as getInsertSQLAsync, but asks the repository for UPDATE text. Exceptions
            // are not caught here either.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobProcessedSqlRepository(sbpDbContext, loginUserName, repository_name, action);


            SingleModelResponse<string> response = new SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;


           
            // Uses the read permission CanBatch, matching the insert-SQL endpoint.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            
            // Model receives the UPDATE statement text built by the repository for the two given
            // keys.
            response.Model = await myRepository.Get_update_sqlAsync(ssis_job_no, exec_status_key);

            // A repository failure returns early, after logging the response and closing the
            // repository.
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Success state is set explicitly, so the message passed back is whatever the
            // repository last recorded.
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;

            if (!response.DidError)
            {
                // Logs the successful response at Warn level, then closes the repository for this
                // action.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion
    }
}
