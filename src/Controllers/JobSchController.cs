/*
 * Serves HTTP endpoints for job-schedule records, each identified by the pair ssis_job_no and
 * sch_no. They list, read, replace, patch, insert (single or batch) and delete these records, and
 * return generated insert or update SQL text for one pair. Each action sets the login user name,
 * builds a new JobSchRepository over the controller's single CommSBPEntities context and checks
 * Auth permissions. It then calls the repository and copies the repository's DidError,
 * ErrorMessage and Message into a response envelope. When Auth.IsLineOwner is true, lookups are
 * narrowed to rows whose creator is the login user. Failures are logged at Error level and
 * successes at Warn level, and the repository is closed before the response is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.OData;
using SBPBatchSettingData.Models;
using LinqKit;
using SBPUTIL;
using LandeTo.Responses;
using System.Security.Claims;
using SBPBatchSettingData.Repository;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;


namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API's Authorize filter rejects unauthenticated requests before any action runs; the
    /// finer permission checks through Auth happen inside each action.
    /// </summary>
    [Authorize]
    public class JobSchController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so the later steps of an action, including its
        /// catch block, work with the repository created for that call.
        /// </summary>
        private JobSchRepository myRepository;
        /// <summary>
        /// Created once in the constructor; every repository built by this controller instance
        /// wraps this same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the top of each action and used twice: to tag the
        /// repository and to build the creator filters for line owners.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each JobSchRepository along with the user and action names.
        /// </summary>
        private string repository_name = "JobSch";
        /// <summary>
        /// Copied into every response's Controller property and into each log entry.
        /// </summary>
        private string Controller = "JobSch";

        /// <summary>
        /// Only the data context is created here; the repository needs the user and action names,
        /// so each action builds it.
        /// </summary>
        public JobSchController()
        {
            this.sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Read actions require both Auth.CanJob and Auth.CanSch, while write actions below require
        /// CanEditJob and CanEditSch.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<job_schViewModel>> GetListsAsync(string ssis_job_no = "", string sch_no = "",
                string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // This action name is passed to the repository, set on the response and written to
            // every log entry.
            string action = "GetListsAsync";

            loginUserName = this.GetLoginUserName();
            this.myRepository = new JobSchRepository(this.sbpDbContext,
                   loginUserName, repository_name, action);
            var response = new ListModelResponse<job_schViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                // If either permission is missing, the request stops here before any query runs,
                // and an error response is returned.
                if (!Auth.CanJob()|| !Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Paging values are echoed back unchanged; the controller doesn't validate them
                // and leaves zero or negative values to the repository.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both predicates start from LinqKit's default of true, so with no filters every
                // row matches. LinqKit's first Or or And on an unstarted starter replaces that
                // default rather than combining with it.
                var predicate_app = PredicateBuilder.New<job_schViewModel>(true);
                var pc_data = PredicateBuilder.New<job_schViewModel>(true);

                // Line owners only see records they created; this condition is ANDed with every
                // other filter.
                if (Auth.IsLineOwner())
                {
                    predicate_app = predicate_app.And(p => p.creator == loginUserName);
                }

                // The two key filters are ORed, so supplying both returns rows that match either
                // key. For example, ssis_job_no "J1" and sch_no "S1" give ssis_job_no == "J1" OR
                // sch_no == "S1".
                var pc_key = PredicateBuilder.New<job_schViewModel>(true);

                if (!string.IsNullOrEmpty(ssis_job_no))
                {
                    pc_key = pc_key.Or(p => p.ssis_job_no == ssis_job_no);
                }

                if (!string.IsNullOrEmpty(sch_no))
                {
                    pc_key = pc_key.Or(p => p.sch_no == sch_no);
                }

                // The key group is added only when at least one key was supplied, so an unstarted
                // pc_key never enters the final predicate.
                if (!string.IsNullOrEmpty(ssis_job_no) || !string.IsNullOrEmpty(sch_no))
                {
                    predicate_app = predicate_app.And(pc_key);
                }

                // A keyword is a substring match across four text columns. For example, "abc" with
                // a line owner gives creator == user AND (job no, job name, schedule name or
                // remote connection id contains "abc").
                if (!string.IsNullOrEmpty(keyword))
                {
                    pc_data = pc_data.Or(p => p.ssis_job_no.Contains(keyword));
                    pc_data = pc_data.Or(p => p.ssis_job_name.Contains(keyword));
                    pc_data = pc_data.Or(p => p.sch_name.Contains(keyword));
                    pc_data = pc_data.Or(p => p.remote_conn_id.Contains(keyword));

                    predicate_app = predicate_app.And(pc_data);
                }


                // order_type is passed straight through; how it maps to a sort direction is
                // decided in the repository.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate_app,order_type);

                // Repository failures come back through its DidError flag rather than as
                // exceptions, so this check follows every repository call in the controller.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count for the whole filtered set, while PageRows
                // counts only the rows returned for this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // For example, 42 matching rows with a page of 10 produce "Total of records:
                // 42,current of records:10". Zero rows produce the no-data message, still with
                // DidError false.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}",
                        response.TotalRows, response.PageRows);

                }
                else
                {
                    response.Message = String.Format("查詢無資料");

                }

            }
            catch (Exception ex)
            {
                // The exception text is built by SBPUTIL.util.GetException and returned to the
                // caller in ErrorMessage.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");

                this.WriteNLog(nlog_type.Error, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Error paths have already logged and closed the repository, so only a successful
            // request reaches this Warn-level log and close.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;



        }

        /// <summary>
        /// Unlike the list action, both keys must match here because the filter ANDs them, and line
        /// owners are further restricted to their own rows.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<job_schViewModel>> GetAsync(string ssis_job_no, string sch_no)
        {
            string action = "GetAsync";
            loginUserName = this.GetLoginUserName();
            this.myRepository = new JobSchRepository(this.sbpDbContext,
                   loginUserName, repository_name, action);
            var response = new SingleModelResponse<job_schViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The filter is built before the try block. It only composes expressions, and nothing
            // is queried until SingleOrDefaultAsync runs.
            var filter = PredicateBuilder.New<job_schViewModel>(true);
            filter = filter.And(p => p.ssis_job_no == ssis_job_no);
            filter = filter.And(p => p.sch_no == sch_no);
            if (Auth.IsLineOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            try
            {

                if (!Auth.CanJob() || !Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Model is null when no row matches the filter. This includes a row that exists
                // but was created by someone else when the caller is a line owner.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";


                // The success or no-data message depends on the repository's row count after the
                // single lookup, not on whether Model is null. For example, keys J1 and S1 give a
                // message containing "J1-S1".
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}-{1}成功", ssis_job_no, sch_no);
                }
                else
                {
                    response.Message = String.Format("查詢{0}-{1}無資料", ssis_job_no, sch_no);
                }
            }
            catch (Exception ex)
            {

                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");

                this.WriteNLog(nlog_type.Error, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;



        }

        /// <summary>
        /// Replaces the whole record identified by the route keys with the body entity.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<job_schViewModel>> UpdateAsync(string ssis_job_no, string sch_no, 
                    job_schViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = this.GetLoginUserName();
            // The incoming payload is logged at Info before any permission check, so rejected
            // requests are also recorded.
            this.WriteNLog(nlog_type.Info, this.Controller, action,
                                                 JsonConvert.SerializeObject(entity));
            this.myRepository = new JobSchRepository(this.sbpDbContext,
                   loginUserName, repository_name, action);
            var response = new SingleModelResponse<job_schViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // The route keys overwrite whatever keys the body carries, so the update always
            // targets the record named in the URL.
            entity.ssis_job_no = ssis_job_no;
            entity.sch_no = sch_no;
            try
            {

                if (!Auth.CanEditJob() || !Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Only line owners get this ownership check. The record must exist with creator
                // equal to the login user, or the request is refused with the permission-denied
                // message.
                if (Auth.IsLineOwner())
                {
                    ExpressionStarter<job_schViewModel> filter = PredicateBuilder.New<job_schViewModel>(true);
                    filter = filter.And(p => p.ssis_job_no == ssis_job_no && p.sch_no == sch_no && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, this.Controller, action,
                                              JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
             
                // Update only registers the change; nothing is written until SaveAsync runs, and
                // its message names the two keys.
                myRepository.Update(entity);

                await myRepository.SaveAsync(String.Format("更新{0}-{1}", ssis_job_no,sch_no));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the entity as received, with its keys overwritten,
                    // rather than a copy reloaded from the store.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("更新{0}-{1}失敗", ssis_job_no, sch_no);

                this.WriteNLog(nlog_type.Error, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;


        }

        /// <summary>
        /// Applies a partial update. Delta carries only the properties present in the request, and
        /// those are copied onto the stored record.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<job_schViewModel>> PatchAsync(string ssis_job_no, string sch_no, 
                           Delta<job_schViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = this.GetLoginUserName();
            this.WriteNLog(nlog_type.Info, this.Controller, action,
                                                 JsonConvert.SerializeObject(entity));
            this.myRepository = new JobSchRepository(this.sbpDbContext,
                   loginUserName, repository_name, action);
            var response = new SingleModelResponse<job_schViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The same filter serves twice: it loads the record before patching, and it reloads
            // the record afterwards for the response. For line owners it includes the creator
            // condition, so other users' rows count as not found.
            var filter = PredicateBuilder.New<job_schViewModel>(true);
            filter = filter.And(p => p.ssis_job_no == ssis_job_no);
            filter = filter.And(p => p.sch_no == sch_no);
            if (Auth.IsLineOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            job_schViewModel input = null;
            try
            {

                if (!Auth.CanEditJob() || !Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Loading the current row first is what makes a partial update possible, because
                // properties absent from the request keep their stored values.
                input = await myRepository.SingleOrDefaultAsync(filter);

                if (input != null)
                {
                    // Patch writes the request's changed properties into the loaded instance, and
                    // that instance is then updated and saved.
                    entity.Patch(input);
                    myRepository.Update(input);
                    await myRepository.SaveAsync(String.Format("更新{0}-{1}", ssis_job_no,sch_no));
                }
                else
                {
                    // A missing record is reported by setting the repository's error flag, so the
                    // shared branch below builds the error response and logs it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read back with the same filter, so the response shows the
                    // stored state after the save rather than the request body.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("更新失敗");

                this.WriteNLog(nlog_type.Error, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;


        }


        /// <summary>
        /// Inserts one record, with its keys taken from the body.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<job_schViewModel>> InsertAsync(job_schViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = this.GetLoginUserName();
            this.WriteNLog(nlog_type.Info, this.Controller, action,
                                                JsonConvert.SerializeObject(entity));
            this.myRepository = new JobSchRepository(this.sbpDbContext,
                  loginUserName, repository_name, action);
            var response = new SingleModelResponse<job_schViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                // Inserts need the edit permissions only; unlike UpdateAsync there is no creator
                // check for line owners.
                if (!Auth.CanEditJob()|| !Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (entity != null)
                {

                    // The keys are captured only to build the save message, for example "新增J1-S1".
                    string ssis_job_no = entity.ssis_job_no;
                    string sch_no = entity.sch_no;
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(String.Format("新增{0}-{1}", ssis_job_no,sch_no));
                }
                else
                {
                    // A null body is reported by setting the repository's error flag, so the
                    // shared branch below builds the error response.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // On success the response echoes the entity that was passed to InsertAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = String.Format("新增失敗");

                this.WriteNLog(nlog_type.Error, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }


        /// <summary>
        /// Has its own route, so a batch insert doesn't clash with the single-record POST.
        /// </summary>
        [HttpPost]
        [Route("api/JobSch/AddList")]
        public async Task<SingleModelResponse<string>> InsertListAsync(IEnumerable<job_schViewModel> entity)
        {
            string action = "InsertListAsync";
            loginUserName = this.GetLoginUserName();
            this.WriteNLog(nlog_type.Info, this.Controller, action,
                                                JsonConvert.SerializeObject(entity));
            this.myRepository = new JobSchRepository(this.sbpDbContext,
                  loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditJob()|| !Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (entity != null)
                {

                    // The whole collection goes to one synchronous Insert call and is written by a
                    // single SaveAsync.
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(String.Format("新增"));
                }
                else
                {
                    myRepository.DidError = true;
                    // A missing or unbindable body reaches this branch as null, and is reported as
                    // an error with no rows written.
                    myRepository.ErrorMessage = "查資料來源格式不正確";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // On success the Model is an empty string; the result is carried in DidError
                    // and Message only.
                    response.Model = "";
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = String.Format("新增失敗");

                this.WriteNLog(nlog_type.Error, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }

        /// <summary>
        /// Removes the one record matching both keys, restricted to the caller's own rows when the
        /// caller is a line owner.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<job_schViewModel>> DeleteAsync(string ssis_job_no, string sch_no)
        {
            string action = "DeleteAsync";
            loginUserName = this.GetLoginUserName();
            this.myRepository = new JobSchRepository(this.sbpDbContext,
                   loginUserName, repository_name, action);
            var response = new SingleModelResponse<job_schViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // As in GetAsync, the keys are ANDed, and the creator condition is added for line
            // owners.
            var filter = PredicateBuilder.New<job_schViewModel>(true);
            filter = filter.And(p => p.ssis_job_no == ssis_job_no);
            filter = filter.And(p => p.sch_no == sch_no);
            if (Auth.IsLineOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            try
            {
                if (!Auth.CanEditJob()|| !Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                //實體刪除

                var entity = await myRepository.SingleOrDefaultAsync(filter);

                // The record must be loaded first because the repository deletes by entity rather
                // than by key.
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    // The save message uses the record's sch_name rather than the sch_no from the
                    // route.
                    await myRepository.SaveAsync(String.Format("刪除{0}-{1}", ssis_job_no, entity.sch_name));

                }
                else
                {
                    // A missing record is not an error here. DidError stays false, the no-data
                    // message is returned, and Model is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success Model holds the deleted entity as it was loaded, or null when
                    // nothing matched.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action,
                                          JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("刪除失敗");

                this.WriteNLog(nlog_type.Error, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;


        }


        /// <summary>
        /// Has its own route. It returns, as a string in Model, the insert SQL text the repository
        /// generates for one key pair.
        /// </summary>
        [HttpGet]
        [Route("api/JobSch/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string ssis_job_no, string sch_no)
        {
            string action = "getInsertSQLAsync";
            loginUserName = this.GetLoginUserName();
            this.myRepository = new JobSchRepository(this.sbpDbContext,loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;
                        
            // The permission check runs outside any try block, as does the repository call below,
            // so exceptions from either are not turned into an error response here.
            if (!Auth.CanJob() || !Auth.CanSch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, this.Controller, action,
                                      JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // How the SQL text is built is entirely up to Get_insert_sqlAsync; the controller
            // passes the keys through unchanged.
            response.Model = await myRepository.Get_insert_sqlAsync(ssis_job_no, sch_no);

            // An error reported through the repository's flag is logged and closed here; the check
            // below then skips the success log.
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, this.Controller, action,
                                      JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Only the success path logs at Warn and closes here, because the error branch above
            // has already closed the repository.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;


        }


        /// <summary>
        /// Works like the insert-SQL action, but asks the repository for update SQL text for the
        /// key pair under its own route.
        /// </summary>
        [HttpGet]
        [Route("api/JobSch/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string ssis_job_no, string sch_no)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = this.GetLoginUserName();
            this.myRepository = new JobSchRepository(this.sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;

            // The same read permissions as the other GET actions are required, even though the
            // returned text is an update statement.
            if (!Auth.CanJob() || !Auth.CanSch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The keys are passed through unchanged; no line-owner creator filter is applied in
            // this action.
            response.Model = await myRepository.Get_update_sqlAsync(ssis_job_no, sch_no);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // As in the other actions, a successful response is logged at Warn and the repository
            // is closed before returning.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,
                                           JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
