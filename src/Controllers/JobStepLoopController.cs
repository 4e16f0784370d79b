/*
 * Exposes HTTP endpoints to list, read, replace, partially update, create and delete job step loop
 * records, and to fetch insert and update SQL text for one record. Every action runs the same
 * sequence: it reads the login name, builds a fresh JobStepLoopRepository over the context created
 * in the constructor, and fills in the response's Controller and Action. It then checks
 * permission, calls the repository, copies the repository's DidError, ErrorMessage and Message
 * into the response, logs, and closes the repository. Failures that the code handles are reported
 * inside the response object with DidError set. Successful responses are logged at Warn level and
 * failures at Error level.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;
using LinqKit;
using Newtonsoft.Json;
using SBPUTIL;
using LandeTo.Responses;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller. The finer per-action checks go through
    /// Auth.CanJob for reads and SQL text, and Auth.CanEditJob for writes.
    /// </summary>
    [AuthorizeAttribute]
    public class JobStepLoopController : BaseApiController
    {
        /// <summary>
        /// Each action reassigns this field at its start, so it holds the repository of the request
        /// now running on this instance. Each handled exit path of an action closes it.
        /// </summary>
        private JobStepLoopRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository that its actions
        /// build.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository
        /// together with the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository as its name. Controller below holds the same text, and that
        /// field is copied into each response and log entry.
        /// </summary>
        private string repository_name = "JobStepLoop";
        private string Controller = "JobStepLoop";

        /// <summary>
        /// Only creates the context. The repository is built inside each action, because its
        /// constructor also takes the action name and the login user of the request.
        /// </summary>
        public JobStepLoopController()
        {
            this.drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of loop records, optionally narrowed by job step id, along with the
        /// total and page row counts. pageSize, pageNumber and order_type go unchanged to
        /// QueryAsync, so the repository decides what paging and sort order mean, including for the
        /// default zeros.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<job_step_loopViewModel>> GetListsAsync(string job_step_id = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobStepLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<job_step_loopViewModel> response = new ListModelResponse<job_step_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // The permission check sits inside the try, after the repository exists. A denied
                // caller therefore still gets an Error log entry and a closed repository before
                // the early return.
                if (!Auth.CanJob())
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

                // PredicateBuilder.New(true) starts with a filter that matches every row, so with
                // an empty job_step_id the query has no narrowing condition.
                ExpressionStarter<job_step_loopViewModel> filter = PredicateBuilder.New<job_step_loopViewModel>(true);

                if (!String.IsNullOrEmpty(job_step_id))
                {
                    // This is a substring match, not equality. A job_step_id of "AB" also matches
                    // a record whose id is "XAB1".
                    filter = filter.And(p => p.job_step_id.Contains(job_step_id));
                }

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                // QueryAsync reports failure through the repository's DidError flag rather than by
                // throwing, so the flag is checked before the counts are read.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count after the query, while PageRows
                // counts only the returned items. If the repository reports 42 and the page holds
                // 10, the message reads "Total of records: 42,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();

                response.PageRows = response.Model.Count();

                // A count of zero selects the no-data message, and the response still counts as a
                // success.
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
                // The catch leaves DidError true, so the closing block below is skipped and this
                // path closes the repository exactly once.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Reached only after success or after the catch. The early returns above have already
            // logged and closed, so this block adds the success log and the single Close for the
            // success path.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Looks up one record by exact job_step_loop_id. A missing record is not an error:
        /// DidError stays false, Model holds whatever SingleOrDefaultAsync returned, and only the
        /// message differs.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<job_step_loopViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new JobStepLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_step_loopViewModel> response = new SingleModelResponse<job_step_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // This filter is an exact match on the key, unlike the substring filter used for
            // listing.
            ExpressionStarter<job_step_loopViewModel> filter = PredicateBuilder.New<job_step_loopViewModel>(true);
            filter = filter.And(p => p.job_step_loop_id == id);

            try
            {
                if (!Auth.CanJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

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
                }

                // The row count held by the repository after SingleOrDefaultAsync picks the
                // message. A count of 0 gives the no-data message while the response still reports
                // success.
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

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Replaces a record with the full body sent by the caller. The id from the request
        /// overwrites any job_step_loop_id in the body, so the body cannot redirect the update to
        /// another record.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<job_step_loopViewModel>> UpdateAsync(string id, job_step_loopViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the repository exists or permission
            // is checked, so denied and failing requests still leave their input in the log.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobStepLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_step_loopViewModel> response = new SingleModelResponse<job_step_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            entity.job_step_loop_id = id;

            try
            {
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update hands the changed entity to the repository. SaveAsync then writes it, and
                // it receives a message built from the id.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                // On success the response returns the submitted entity as Model without re-reading
                // the stored row, unlike PatchAsync.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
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
                response.Message = string.Format("更新{0}失敗", id);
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

        /// <summary>
        /// Applies a partial update, where only the properties present in the Delta change on the
        /// stored record. The record is read first, patched in memory, passed to Update and saved.
        /// It is then read again, so the response shows the record as the repository returns it
        /// after the save.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<job_step_loopViewModel>> PatchAsync(string id, Delta<job_step_loopViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobStepLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_step_loopViewModel> response = new SingleModelResponse<job_step_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<job_step_loopViewModel> filter = PredicateBuilder.New<job_step_loopViewModel>(true);
            filter = filter.And(p => p.job_step_loop_id == id);
            job_step_loopViewModel rowData = null;

            try
            {
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                rowData = await myRepository.SingleOrDefaultAsync(filter);

                // A missing record is turned into a repository error so that it flows through the
                // shared failure branch below. Message keeps whatever value the repository already
                // had.
                if (!(rowData is null))
                {
                    // Delta.Patch copies onto rowData only the properties the client set. For
                    // example, a body carrying a single field leaves every other field of the
                    // loaded row unchanged.
                    entity.Patch(rowData);
                    myRepository.Update(rowData);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // A second lookup with the same filter fetches the record after SaveAsync,
                    // instead of echoing the patched object.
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
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Creates one record from the request body. A null body is reported as a repository error
        /// rather than an exception. On success the same entity object is returned as Model.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<job_step_loopViewModel>> InsertAsync(job_step_loopViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobStepLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_step_loopViewModel> response = new SingleModelResponse<job_step_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (!(entity is null))
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses the entity's job_step_loop_id as it stands after
                    // InsertAsync.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.job_step_loop_id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                // This check sees the flag whether it was set by the repository calls or by the
                // null-body branch above.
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
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Deletes one record by exact id and returns the row that was read before deletion as
        /// Model. Deleting an id that does not exist counts as success: DidError is false, Model is
        /// null, and only the message tells the caller nothing was found.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<job_step_loopViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobStepLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_step_loopViewModel> response = new SingleModelResponse<job_step_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<job_step_loopViewModel> filter = PredicateBuilder.New<job_step_loopViewModel>(true);
            filter = filter.And(p => p.job_step_loop_id == id);

            try
            {
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                job_step_loopViewModel rowData = await myRepository.SingleOrDefaultAsync(filter);

                if (!(rowData is null))
                {
                    await myRepository.DeleteAsync(rowData);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // DidError is set to false explicitly, so a missing record is reported as
                    // success with a no-data message. Repeated deletes of the same id therefore
                    // all return DidError false.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // rowData is the row read before deletion, so the caller sees what was
                    // removed.
                    response.Model = rowData;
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

        /// <summary>
        /// Returns SQL text that the repository builds for the given record, served on its own
        /// fixed route. Only read permission through CanJob is required, even though the text
        /// concerns an insert.
        /// </summary>
        [HttpGet]
        [Route("api/JobStepLoop/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string job_step_loop_id)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobStepLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;
            // The check runs after the repository is created, so the denied path can close it
            // before returning.
            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Model is set before DidError is checked, so a failed call still returns whatever
            // text the repository produced, together with its error details.
            response.Model = await myRepository.Get_insert_sqlAsync(job_step_loop_id);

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
            // On the error branch DidError is already true, so this block runs only after success,
            // and Close happens once on either branch.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Follows the same flow as getInsertSQLAsync but asks the repository for update SQL text.
        /// Its permission check, Model assignment and error handling are identical.
        /// </summary>
        [HttpGet]
        [Route("api/JobStepLoop/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string job_step_loop_id)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobStepLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;
            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            response.Model = await myRepository.Get_update_sqlAsync(job_step_loop_id);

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
            // Reached with DidError false only from the success branch above, which left the
            // repository open. This block logs the result and closes the repository.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
