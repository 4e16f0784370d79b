/*
 * Serves HTTP endpoints for listing, reading, replacing, partially updating and inserting
 * sch_oneday_time schedule records. Every action follows the same path: read the login user, build
 * a new repository over the controller's shared database context, check permission through Auth,
 * call the repository, then copy its DidError, ErrorMessage and Message into a response envelope
 * stamped with controller and action names. When Auth.IsLineOwner is true, reads and updates are
 * narrowed to rows whose creator is the login user. The early-return branches, the catch block and
 * the trailing success block each close the repository, and failures are logged at Error while
 * successes are logged at Warn.
 */
using System;
using System.Linq;
using System.Web.Http;
using System.Web.Http.OData;
using Newtonsoft.Json;
using System.Threading.Tasks;
using LandeTo.Responses;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using static SBPUTIL.util;
using LinqKit;

namespace LandeTo.Controllers
{
    [Authorize]
    public class SchOneDayTimeController : SchController
    {
        /// <summary>
        /// Replaced with a new repository at the start of every action, so it only refers to the
        /// repository of the action currently running.
        /// </summary>
        private SBPBatchSettingData.Repository.SchOneDayTimeRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set at the start of each action and captured by the creator filters, so it must be
        /// assigned before any owner predicate is built.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each repository constructor together with the user name and action name.
        /// </summary>
        private string repository_name = "SchOneDayTime";
        /// <summary>
        /// Written into every response and every log entry as the controller label.
        /// </summary>
        private string Controller = "SchOneDayTime";

        public SchOneDayTimeController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        // GET: sch_oneday_time
        [HttpGet]
        public async Task<ListModelResponse<sch_oneday_timeViewModel>> GetListsAsync(string keyword = "", string sch_name = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // Paged search. sch_name is a substring filter, keyword matches either sch_name or
            // creator, and pageSize, pageNumber and order_type are passed straight to QueryAsync
            // and echoed back on the response.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();

            myRepository = new SBPBatchSettingData.Repository.SchOneDayTimeRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<sch_oneday_timeViewModel> response = new ListModelResponse<sch_oneday_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Without schedule permission the response returns with no Model and with the
                // permission-denied message, and no query runs.
                if (!Auth.CanSch())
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

                // Starting from true means that when no filter below is added, every row matches.
                var wherePredicate = PredicateBuilder.New<sch_oneday_timeViewModel>(true);

                if (Auth.IsLineOwner())
                {
                    // Line owners see only their own rows; this condition is ANDed with any
                    // others, so they cannot widen it through keyword.
                    wherePredicate = wherePredicate.And(p => p.creator == loginUserName);
                }

                if (!String.IsNullOrEmpty(sch_name))
                {
                    wherePredicate = wherePredicate.And(p => p.sch_name.Contains(sch_name));
                }

                // LinqKit's starter uses its true default only until the first condition is added,
                // so the first Or replaces the default instead of producing true OR ..., which
                // would match everything. An empty keyword leaves this predicate unused.
                var orPredicate = PredicateBuilder.New<sch_oneday_timeViewModel>(true);

                if (!String.IsNullOrEmpty(keyword))
                {
                    orPredicate = orPredicate.Or(p => p.sch_name.Contains(keyword));
                    orPredicate = orPredicate.Or(p => p.creator.Contains(keyword));
                    // Example: owner u1, sch_name "A", keyword "k" gives creator == "u1" AND
                    // sch_name contains "A" AND (sch_name contains "k" OR creator contains "k").
                    wherePredicate = wherePredicate.And(orPredicate);
                }

                // Repository failures arrive through its DidError flag instead of as exceptions,
                // so the flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, wherePredicate, order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // PageRows counts only the rows returned for this page. Example: GetTotalRows 42
                // and 10 rows returned give the message "Total of records: 42,current of
                // records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    // An empty result is not an error: DidError stays false and only the message
                    // changes.
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception exp)
            {
                // Setting DidError here also stops the trailing block from closing the repository
                // a second time.
                response.DidError = true;
                response.ErrorMessage = exp.GetException();
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            //如果有錯誤前往前self closed
            if (!response.DidError)
            {
                // Successful responses are logged in full at Warn level before the repository is
                // closed.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // GET: sch_oneday_time/5
        [HttpGet]
        public async Task<SingleModelResponse<sch_oneday_timeViewModel>> GetAsync(string id)
        {
            // Fetches one record by sch_no. The id route value is used as the key, and line owners
            // get the extra creator condition.
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.SchOneDayTimeRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<sch_oneday_timeViewModel> response = new SingleModelResponse<sch_oneday_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<sch_oneday_timeViewModel>(true);
            // Copied into a local so that the lambda below captures this value.
            var sch_no = id;

            // The key filter is built before the permission check; the creator condition is added
            // only after the check passes.
            filter = filter.And(p => p.sch_no == sch_no);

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

                if (Auth.IsLineOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // Model is null when nothing matches, including rows that exist but belong to
                // another creator under the owner filter.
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

                // Explicitly resets the status, so the success or no-data message comes from
                // GetTotalRows and not from Model.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", sch_no);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", sch_no);
                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = exp.GetException();
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            //如果有錯誤前往前self closed
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // PUT: sch_oneday_time/5
        [HttpPut]
        public async Task<SingleModelResponse<sch_oneday_timeViewModel>> UpdateAsync(string id, sch_oneday_timeViewModel entity)
        {
            // Full replacement of a record: the body is saved as given, under the key taken from
            // the route.
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();

            // The incoming body is logged before any permission check, so rejected requests are
            // logged as well.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new SBPBatchSettingData.Repository.SchOneDayTimeRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<sch_oneday_timeViewModel> response = new SingleModelResponse<sch_oneday_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var sch_no = id;
            // The route id overrides any sch_no in the body, so the update targets the addressed
            // record.
            entity.sch_no = sch_no;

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

                // For line owners the record must first be found with both this sch_no and their
                // user name; otherwise nothing is updated and a not-found error is returned. Other
                // callers skip this lookup.
                if (Auth.IsLineOwner())
                {
                    var ownerFilter = PredicateBuilder.New<sch_oneday_timeViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.sch_no == sch_no);
                    ownerFilter = ownerFilter.And(p => p.creator == loginUserName);

                    if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "查無資料異常";
                        response.Message = string.Format("更新{0}失敗", sch_no);
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                        myRepository.Close();
                        return response;
                    }
                }

                // The entity returned by Update becomes the response Model, and its sch_name is
                // used in the description passed to SaveAsync.
                entity = myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", entity.sch_name));

                // SaveAsync reports failure through DidError, so the outcome is read from the flag
                // instead of from the return value.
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
                    return response;
                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = exp.GetException();
                // The failure message includes the route key so that the log shows which record
                // failed.
                response.Message = string.Format("更新{0}失敗", sch_no);

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            //如果有錯誤前往前self closed
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // PATCH: sch_oneday_time/5
        [HttpPatch]
        public async Task<SingleModelResponse<sch_oneday_timeViewModel>> PatchAsync(string id, Delta<sch_oneday_timeViewModel> entity)
        {
            // Partial update: loads the stored record, applies only the properties present in the
            // request, saves, then reads the record again to return its stored state.
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new SBPBatchSettingData.Repository.SchOneDayTimeRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<sch_oneday_timeViewModel> response = new SingleModelResponse<sch_oneday_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<sch_oneday_timeViewModel>(true);
            var sch_no = id;

            // The same filter is used for the load and for the re-read after saving, so both refer
            // to the same row.
            filter = filter.And(p => p.sch_no == sch_no);

            // Declared outside try; it stays null when no row matches the filter.
            sch_oneday_timeViewModel viewmodel = null;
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

                if (Auth.IsLineOwner())
                {
                    // Adding creator to the load filter means a line owner patching someone else's
                    // record gets the not-found path.
                    filter = filter.And(p => p.creator == loginUserName);
                }

                viewmodel = await myRepository.SingleOrDefaultAsync(filter);

                if (viewmodel != null)
                {
                    // Delta copies only the properties set in the request onto the loaded object;
                    // other fields keep their stored values.
                    entity.Patch(viewmodel);

                    myRepository.Update(viewmodel);
                    await myRepository.SaveAsync(string.Format("更新{0}", viewmodel.sch_name));
                }
                else
                {
                    // Sets the repository's own error flag so that a missing record goes through
                    // the same error branch below as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Re-queried instead of returning viewmodel, so Model shows the record as read
                    // back after the save.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = exp.GetException();
                // Unlike the other failure messages in this action, this one does not include the
                // key.
                response.Message = string.Format("更新失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            //如果有錯誤前往前self closed
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        // POST: sch_oneday_time
        [HttpPost]
        public async Task<SingleModelResponse<sch_oneday_timeViewModel>> InsertAsync(sch_oneday_timeViewModel entity)
        {
            // Creates a record. Only CanEditSch is checked; there is no owner condition because
            // the row does not exist yet.
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();

            // Logged before the null check, so a missing body is logged too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new SBPBatchSettingData.Repository.SchOneDayTimeRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<sch_oneday_timeViewModel> response = new SingleModelResponse<sch_oneday_timeViewModel>();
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
                if (entity != null)
                {
                    // The entity returned by Insert, rather than the posted one, becomes the
                    // response Model.
                    entity = myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.sch_name));
                }
                else
                {
                    // A missing body is recorded on the repository's flag and so reaches the error
                    // branch without calling Insert or SaveAsync.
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
                    return response;
                }

            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = exp.GetException();
                // A generic insert-failure message, because the entity may have no usable name
                // when the exception occurs.
                response.Message = string.Format("新增失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            //如果有錯誤前往前self closed
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

    }
}
