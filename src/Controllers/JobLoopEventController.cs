/*
 * Serves HTTP endpoints for job loop event records: a filtered, paged list, a single lookup by
 * loop_seq, a full update, a partial patch, an insert, a delete, and two routes that return SQL
 * text built by the repository for one record. Each action stores a new JobLoopEventRepository in
 * the shared myRepository field. That repository is built over the one context created in the
 * constructor, plus the current login name and the action name. The action then checks permission,
 * calls the repository, and copies its DidError, ErrorMessage and Message into a response
 * envelope. Reads check Auth.CanJob and writes check Auth.CanEditLoopJob. Failures log at Error
 * level and close the repository at once, while a successful response logs at Warn level and
 * closes it in a final block, so each path that returns a response closes it once.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LandeTo.Responses;
using LinqKit;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller through the class attribute, and then runs its
    /// own finer permission check before touching data.
    /// </summary>
    [Authorize]
    public class JobLoopEventController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so the Close calls later in an action always
        /// refer to the repository that action created.
        /// </summary>
        private JobLoopEventRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller builds,
        /// so all actions on one instance share the same context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Read from GetLoginUserName at the start of each action and passed to the repository
        /// constructor along with the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor as its name, and kept apart from Controller even
        /// though both hold the same text.
        /// </summary>
        private string repository_name = "JobLoopEvent";
        /// <summary>
        /// Copied into every response's Controller property and passed as the controller argument
        /// of each WriteNLog call.
        /// </summary>
        private string Controller = "JobLoopEvent";

        public JobLoopEventController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Builds one LinqKit predicate from the query-string filters, asks the repository for one
        /// page of matches, and reports both the total match count and the count on the returned
        /// page.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<job_loop_eventViewModel>> GetListsAsync(string ssis_job_no = "", string job01 = "", string job02 = "", string job03 = "", string keyword = "",
            int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The job fields are matched with == below, and Update and Insert store null job
            // fields as empty strings, so turning a null argument into "" keeps the comparison in
            // line with what is stored.
            job01 = job01 == null ? "" : job01;
            job02 = job02 == null ? "" : job02;
            job03 = job03 == null ? "" : job03;

            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // A fresh repository is built per call, carrying this action's name alongside the user
            // name.
            myRepository = new JobLoopEventRepository(drarovioDbContext, loginUserName, repository_name, action);

            ListModelResponse<job_loop_eventViewModel> response = new ListModelResponse<job_loop_eventViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // 檢核權限
                if (!Auth.CanJob())
                {
                    // A denied caller gets an error envelope with no Model, and the repository is
                    // closed before returning, since the final success block is never reached on
                    // this path.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // The paging values are echoed back unchanged and also passed to QueryAsync, which
                // decides how they select the page.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both builders start from a default of true, so an empty filter set matches every
                // row. LinqKit replaces that default with the first expression added, so a chain
                // of Or calls is not swallowed by it.
                ExpressionStarter<job_loop_eventViewModel> predicate = PredicateBuilder.New<job_loop_eventViewModel>(true);
                ExpressionStarter<job_loop_eventViewModel> predicateLF = PredicateBuilder.New<job_loop_eventViewModel>(true);

                //其他條件，直接用and串聯起來
                if ((!String.IsNullOrEmpty(ssis_job_no)))
                {
                    // ssis_job_no is a substring match, and the IsNullOrEmpty guard means a null
                    // or empty argument adds no condition.
                    predicate = predicate.And(p => p.ssis_job_no.Contains(ssis_job_no));
                }
                // If any one of the three job values is given, all three must match exactly. For
                // example, job01="A" with the other two empty matches only rows whose job02 and
                // job03 are empty strings, not rows with any job02 or job03.
                if ((!String.IsNullOrEmpty(job01) || !String.IsNullOrEmpty(job02) || !String.IsNullOrEmpty(job03)))
                {
                    predicate = predicate.And(p => p.job01 == job01);
                    predicate = predicate.And(p => p.job02 == job02);
                    predicate = predicate.And(p => p.job03 == job03);
                }

                //剛才用Or串聯的運算式，最後再用and接起來
                if (!string.IsNullOrEmpty(keyword))
                {
                    // The keyword is tried against six fields: the two key fields need an exact
                    // match and the other four accept a substring.
                    predicateLF = predicateLF.Or(p => p.event_type_key == keyword);
                    predicateLF = predicateLF.Or(p => p.event_type.Contains(keyword));
                    predicateLF = predicateLF.Or(p => p.remote_conn_id.Contains(keyword));

                    predicateLF = predicateLF.Or(p => p.src_path_key == keyword);
                    predicateLF = predicateLF.Or(p => p.src_path.Contains(keyword));

                    predicateLF = predicateLF.Or(p => p.file_keyword.Contains(keyword));

                    // The OR group is attached as a single AND term, giving (other filters) AND
                    // (any keyword field matches).
                    predicate = predicate.And(predicateLF);
                }

                // The combined predicate and the order_type flag go to the repository, which runs
                // the query and records its own error state and total row count.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

                #region 檢查內容
                // The repository reports a failed query through its DidError flag instead of
                // throwing, so this check is needed before the Model is trusted.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // TotalRows is the full match count from the repository, while PageRows counts
                // only the rows in this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // With 45 matches and 20 rows returned, the message reads "Total of records:
                // 45,current of records:20"; zero matches selects the no-data message instead.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
                #endregion
            }
            catch (Exception e)
            {
                // Any exception becomes an error envelope with the exception text from
                // SBPUTIL.util.GetException. The repository is closed here because DidError now
                // skips the success block below.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = String.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            // Only a successful response reaches this point with DidError false, so the Warn log
            // and this Close run once per successful call.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Looks up a single record whose loop_seq equals the id and returns it, or a null Model
        /// with a no-data message.
        /// </summary>
        [HttpGet ]
        public async Task<SingleModelResponse<job_loop_eventViewModel>> GetAsync(int id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobLoopEventRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<job_loop_eventViewModel> response = new SingleModelResponse<job_loop_eventViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<job_loop_eventViewModel> predicate = PredicateBuilder.New<job_loop_eventViewModel>(true);

            // The filter is built before the try block, so it exists whether or not the permission
            // check passes.
            predicate = predicate.And(p => p.loop_seq == id);
            try
            {
                // 檢核權限
                if (!Auth.CanJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync returns null when no row matches; any repository failure
                // shows up in DidError, which is checked next.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                #region 檢查內容
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                // The error fields are set explicitly on success so the envelope never carries
                // stale values.
                response.DidError = false;
                response.ErrorMessage = "";

                // The message depends on the row count the repository reports after the lookup,
                // not on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢成功");
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
                #endregion
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = String.Format("查詢失敗");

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
        /// Replaces a whole record with the body supplied, using the id from the request as the
        /// key, and echoes the submitted entity back on success.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<job_loop_eventViewModel>> UpdateAsync(int id, job_loop_eventViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();

            // The incoming body is logged at Info level before the permission check, so denied
            // attempts also leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new JobLoopEventRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_loop_eventViewModel> response = new SingleModelResponse<job_loop_eventViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The id argument overrides any loop_seq in the body, so the record updated is always
            // the one the id names.
            entity.loop_seq = id;
            try
            {
                // 檢核權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Null job fields are stored as empty strings, the same form the list filter
                // compares against with ==.
                entity.job01 = (entity.job01 == null) ? "" : entity.job01;
                entity.job02 = (entity.job02 == null) ? "" : entity.job02;
                entity.job03 = (entity.job03 == null) ? "" : entity.job03;

                // Update only marks the entity; nothing is written until SaveAsync, whose text
                // argument carries the id into the repository.
                myRepository.Update(entity);

                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The Model is the entity as submitted, with loop_seq set to the id and job
                    // fields normalized, and not a fresh read from storage.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    // On a save failure the repository is closed here, because DidError on the
                    // response keeps the final success block from running.
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = String.Format("更新{0}失敗", id);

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
        /// Applies only the properties set in the Delta to the stored record, saves it, and returns
        /// the record read back after the save.
        /// </summary>
        [HttpPatch ]
        public async Task<SingleModelResponse<job_loop_eventViewModel>> PatchAsync(int id, System.Web.Http.OData.Delta<job_loop_eventViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new JobLoopEventRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_loop_eventViewModel> response = new SingleModelResponse<job_loop_eventViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<job_loop_eventViewModel> filter = PredicateBuilder.New<job_loop_eventViewModel>(true);
            // The same loop_seq filter serves both the initial load and the re-read after saving.
            filter = filter.And(p => p.loop_seq == id);

            job_loop_eventViewModel myEntity = null;
            try
            {
                // 檢核權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // The current stored record is loaded first so that the Delta can be applied on
                // top of it.
                myEntity = await myRepository.SingleOrDefaultAsync(filter);

                if (myEntity != null)
                {
                    // Delta.Patch copies only the properties the client sent onto the loaded
                    // entity and leaves the rest unchanged.
                    entity.Patch(myEntity);

                    myRepository.Update(myEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is flagged on the repository's own error state, so the
                    // single DidError check below handles it like a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again after saving, so the response shows the stored
                    // state and not the Delta.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = String.Format("更新失敗");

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
        /// Adds a new record from the request body and returns that body, with job fields
        /// normalized, as the Model.
        /// </summary>
        [HttpPost ]
        public async Task<SingleModelResponse<job_loop_eventViewModel>> InsertAsync(job_loop_eventViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new JobLoopEventRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_loop_eventViewModel> response = new SingleModelResponse<job_loop_eventViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // 檢核權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // A null body is not sent to the repository; instead, its error flag is set so the
                // shared check below builds the error response.
                if (entity != null)
                {
                    entity.job01 = (entity.job01 == null) ? "" : entity.job01;
                    entity.job02 = (entity.job02 == null) ? "" : entity.job02;
                    entity.job03 = (entity.job03 == null) ? "" : entity.job03;

                    await myRepository.InsertAsync(entity);
                    // The save text uses ssis_job_no, not a key, because the new record has no id
                    // supplied by the caller.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.ssis_job_no));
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
                    // The Model is the same object passed to InsertAsync, so it holds whatever the
                    // repository set on it during the insert.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = String.Format("新增失敗");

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
        /// Deletes the record whose loop_seq equals the id and returns the deleted record; a
        /// missing record is reported as a success with a no-data message.
        /// </summary>
        [HttpDelete ]
        public async Task<SingleModelResponse<job_loop_eventViewModel>> DeleteAsync(int id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new JobLoopEventRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_loop_eventViewModel> response = new SingleModelResponse<job_loop_eventViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<job_loop_eventViewModel> filter = PredicateBuilder.New<job_loop_eventViewModel>(true);
            filter = filter.And(p => p.loop_seq == id);
            try
            {
                // 檢核權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // The record is loaded first, because the repository's DeleteAsync takes the
                // entity rather than a key.
                job_loop_eventViewModel myEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (myEntity != null)
                {
                    await myRepository.DeleteAsync(myEntity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Not finding the record is treated as success: DidError stays false and Model
                    // stays null, so the caller gets the no-data message instead of an error.
                    myRepository.DidError = false;
                    myRepository.Message = string.Format("查無資料");
                }
                
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The Model is the entity as loaded before deletion, or null when nothing
                    // matched.
                    response.Model = myEntity;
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = String.Format("刪除失敗");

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
        /// Returns SQL text for one loop_seq, built by the repository's Get_insert_sqlAsync, under
        /// the attribute route given above the method, and guarded by the read permission CanJob.
        /// </summary>
        [HttpGet]
        [Route("api/JobLoopEvent/get_insert_sql/{loop_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(int loop_seq)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new JobLoopEventRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // 檢核權限
            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            // The repository returns the text and reports failures through DidError, which decides
            // which envelope is built next.
            response.Model = await myRepository.Get_insert_sqlAsync(loop_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                // The error branch closes here, and the final block then skips the Close because
                // DidError is set on the response.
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

        /// <summary>
        /// Same flow as getInsertSQLAsync, but the text comes from Get_update_sqlAsync for the
        /// given loop_seq.
        /// </summary>
        [HttpGet]
        [Route("api/JobLoopEvent/get_update_sql/{loop_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(int loop_seq)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new JobLoopEventRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // 檢核權限
            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            // As with the insert text, a repository failure is read from DidError after the call,
            // not caught as an exception.
            response.Model = await myRepository.Get_update_sqlAsync(loop_seq);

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

            // Success is logged at Warn level with the SQL text in the serialized response, and
            // then the repository is closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return response;
        }
    }
}
