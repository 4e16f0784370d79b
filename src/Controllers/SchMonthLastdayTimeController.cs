/*
 * Exposes create, read, update and patch web endpoints for month-last-day schedule records as
 * sch_month_lastdaytimeViewModel. Every action follows the same pipeline. It reads the login user,
 * creates a fresh SchMonthLastdayTimeRepository over the shared database context, checks
 * permissions through Auth, and builds a LinqKit predicate. It then calls the repository, copies
 * the repository's DidError, ErrorMessage and Message into a response envelope, logs that envelope
 * as JSON, and closes the repository. Failures come back inside the envelope with DidError set
 * rather than as exceptions. Line owners are limited to records whose creator matches their own
 * login name.
 */
using LinqKit;
using Newtonsoft.Json;
using NLog;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
namespace LandeTo.Controllers
{
    /// <summary>
    /// Requests must be authenticated before any action runs. Finer permission checks (CanSch,
    /// CanEditSch, IsLineOwner) happen inside each action.
    /// </summary>
    [Authorize]
    public class SchMonthLastdayTimeController : SchController
    {
        #region --LandeTo attribute--
        /// <summary>
        /// Reassigned at the start of every action, so it always refers to the repository built for
        /// the current call. Each exit path closes it exactly once.
        /// </summary>
        SchMonthLastdayTimeRepository myRepository = null;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// creates.
        /// </summary>
        CommSBPEntities sbpDbContext = null;
        /// <summary>
        /// Filled by GetLoginUserName at the start of each action. The lambdas that filter by
        /// creator read this field, so it must be set before a query runs.
        /// </summary>
        string loginUserName = "";
        /// <summary>
        /// Passed to the repository together with the action name. The Controller field below is
        /// stamped on every response and log entry.
        /// </summary>
        string repository_name = "SchMonthLastdayTime";
        string Controller = "SchMonthLastdayTime";
        #endregion
        #region --Contructor--
        public SchMonthLastdayTimeController() : base()
        {
            // Web API normally creates one controller per request, so in practice each request
            // gets its own context.
            sbpDbContext = new CommSBPEntities();
        }
        #endregion
        // GET api/<controller>
        [HttpGet]
        public async Task<ListModelResponse<sch_month_lastdaytimeViewModel>> GetListsAsync(string keyword = "", string sch_name = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name is stored on the response, passed to the repository and used in
            // every log call for this request.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The repository is built before the permission check so that the denial path can call
            // Close on it like the other exits.
            myRepository = new SchMonthLastdayTimeRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<sch_month_lastdaytimeViewModel> response = new ListModelResponse<sch_month_lastdaytimeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Reading requires CanSch. Without it, the caller gets an error envelope and the
                // repository is never queried.
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Early returns must close the repository themselves, because the shared Close
                    // at the end of the method is skipped.
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Starting with true means that, with no optional filters, the query matches every
                // row.
                var filter = PredicateBuilder.New<sch_month_lastdaytimeViewModel>(true);
                // Line owners see only rows they created. Other users with CanSch see all
                // creators.
                if (Auth.IsLineOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }
                // sch_name narrows by substring; an empty or null value adds no condition.
                if (!string.IsNullOrEmpty(sch_name))
                {
                    filter = filter.And(p => p.sch_name.Contains(sch_name));
                }
                // A separate starter is used so that the two keyword conditions are OR-ed with
                // each other and then AND-ed with the rest. LinqKit drops a starter's default once
                // the first Or is applied, so f2 does not match everything.
                var f2 = PredicateBuilder.New<sch_month_lastdaytimeViewModel>(true);
                if (!string.IsNullOrEmpty(keyword))
                {
                    f2 = f2.Or(p => p.sch_name.Contains(keyword));
                    f2 = f2.Or(p => p.creator.Contains(keyword));
                    // For example, keyword "abc" and sch_name "x" from a line owner give: creator
                    // == user AND sch_name contains "x" AND (sch_name contains "abc" OR creator
                    // contains "abc").
                    filter = filter.And(f2);
                }
                // pageSize, pageNumber and order_type go to the repository unchanged. The same
                // values are echoed on the response so the client can see which page it got.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                // The repository reports failures through DidError instead of throwing. That is
                // why it is checked right after the query.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count of matching rows. PageRows is how many rows
                // came back on this page.
                response.TotalRows = myRepository.GetTotalRows();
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
                // util.GetException turns the caught exception into the error text. The catch
                // closes the repository itself, because DidError is now true and the final block
                // will skip it.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Success responses are logged at Warn level with the whole envelope. Failure paths
            // have already logged at Error level and closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // GET api/<controller>/5
        [HttpGet]
        public async Task<SingleModelResponse<sch_month_lastdaytimeViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SchMonthLastdayTimeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<sch_month_lastdaytimeViewModel> response = new SingleModelResponse<sch_month_lastdaytimeViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try, but it only captures values. Nothing touches the
            // database until SingleOrDefaultAsync runs.
            var filter = PredicateBuilder.New<sch_month_lastdaytimeViewModel>(true);
            var sch_no = id;
            // The route id is treated as sch_no. A line owner asking for another user's record
            // therefore gets no data rather than an error.
            filter = filter.And(p => p.sch_no == sch_no);
            if (Auth.IsLineOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync returns null when nothing matches. That is reported as a
                // successful lookup with a no-data message, not as an error.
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
                response.DidError = false;
                response.ErrorMessage = "";
                // The found or not-found message depends on the repository's row count after the
                // lookup, not on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", sch_no); ;
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", sch_no); ;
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
            // The shared success exit logs and closes once, matching the close calls on the error
            // paths above.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // PUT api/<controller>/5
        [HttpPut]
        public async Task<SingleModelResponse<sch_month_lastdaytimeViewModel>> UpdateAsync(string id, sch_month_lastdaytimeViewModel entity)
        {
            #region "時間"
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming payload is logged at Info level before anything else, so even requests
            // that are denied or fail leave a trace of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchMonthLastdayTimeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<sch_month_lastdaytimeViewModel> response = new SingleModelResponse<sch_month_lastdaytimeViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var sch_no = id;
            // The route id overwrites any sch_no in the body, so the record updated is always the
            // one named in the URL.
            entity.sch_no = sch_no;
            var filter = PredicateBuilder.New<sch_month_lastdaytimeViewModel>(true);
            filter = filter.And(p => p.sch_no == sch_no);
            if (Auth.IsLineOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                // Writing requires CanEditSch, which is a separate check from the CanSch read
                // permission.
                if (!Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Only line owners go through this ownership lookup. If no record with this sch_no
                // has them as creator, the update is refused with a repository error. Other
                // editors skip the lookup and update directly.
                if (Auth.IsLineOwner() && await myRepository.SingleOrDefaultAsync(filter) == null)
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                else
                {
                    // Update replaces the record with the submitted entity as a whole. SaveAsync
                    // is given a description containing the schedule name.
                    myRepository.Update(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", entity.sch_name));
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity rather than re-reading the stored
                    // record. This differs from PatchAsync.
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
                // The failure message includes entity.sch_name from the request body.
                response.Message = string.Format("更新{0}失敗", entity.sch_name);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // As in the other actions, only the success path reaches this close. Every other path
            // has already closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
            #endregion
        }

        // PATCH api/<controller>/5
        [HttpPatch]
        public async Task<SingleModelResponse<sch_month_lastdaytimeViewModel>> PatchAsync(string id, Delta<sch_month_lastdaytimeViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // Delta holds only the properties the client sent. Serializing it logs the request as
            // received before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchMonthLastdayTimeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<sch_month_lastdaytimeViewModel> response = new SingleModelResponse<sch_month_lastdaytimeViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<sch_month_lastdaytimeViewModel>(true);
            var sch_no = id;
            filter = filter.And(p => p.sch_no == sch_no);
            if (Auth.IsLineOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            // Declared outside the try. The record is loaded inside the try only after the
            // permission check passes.
            sch_month_lastdaytimeViewModel sbp;
            try
            {
                if (!Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The same filter both finds the record and enforces line-owner ownership. A
                // missing record and another user's record both end in the same no-data error.
                sbp = await myRepository.SingleOrDefaultAsync(filter);
                if (sbp != null)
                {
                    // Delta.Patch copies only the changed properties onto the loaded record.
                    // Fields the client left out keep their stored values.
                    entity.Patch(sbp);
                    myRepository.Update(sbp);
                    await myRepository.SaveAsync(string.Format("更新{0}", sbp.sch_name));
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
                    // The record is read again after saving, so the response shows the stored
                    // state rather than the in-memory patched object.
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

        // POST api/<controller>
        [HttpPost]
        public async Task<SingleModelResponse<sch_month_lastdaytimeViewModel>> InsertAsync(sch_month_lastdaytimeViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // For POST the whole body is logged before validation, so a null body is logged too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchMonthLastdayTimeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<sch_month_lastdaytimeViewModel> response = new SingleModelResponse<sch_month_lastdaytimeViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing body becomes a repository-style error. It then follows the same error
                // path as a failed save instead of throwing.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.sch_name));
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
                    // The response returns the entity object that was passed to Insert. It is not
                    // re-read from the database after the save.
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
            // This is the single success exit. The denial, repository-error and exception paths
            // above each closed the repository themselves.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

    }
}
