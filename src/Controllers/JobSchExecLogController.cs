/*
 * Serves read-only queries over job schedule execution log records through two authorized GET
 * actions: a paged, filtered list, and a lookup of one record by its sequence number. Each action
 * builds a JobSchExecLogRepository on the controller's shared database context and checks
 * Auth.CanViewLog. It then runs a LinqKit predicate through the repository and copies the
 * repository's error flag, messages and row counts into a response envelope. Each outcome is
 * serialized to NLog, errors at Error level and successes at Warn level, and the repository is
 * closed before the response is returned.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web.Http;

namespace LandeTo.Controllers
{
    [AuthorizeAttribute]
    public class JobSchExecLogController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of each action, so it holds the repository from the most recent
        /// call.
        /// </summary>
        private JobSchExecLogRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this instance creates.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        private string loginUserName;
        /// <summary>
        /// Passed to the repository as its name. Controller holds the same text and is stamped into
        /// each response and log entry.
        /// </summary>
        private string repository_name = "JobSchExecLog";
        private string Controller = "JobSchExecLog";


        public JobSchExecLogController()
        {
            sbpDbContext = new CommSBPEntities();
        }



        [HttpGetAttribute]
        public async Task<ListModelResponse<job_sch_exec_logViewModel>> GetListsAsync(string sch_no, string ssis_job_no, DateTime begin_date, DateTime end_date,
            int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name goes to the repository, the response and each log entry, so it must
            // match the method for the logs to identify the call.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobSchExecLogRepository(sbpDbContext, loginUserName, repository_name, action);



            ListModelResponse<job_sch_exec_logViewModel> response = new ListModelResponse<job_sch_exec_logViewModel>();
            response.Controller = Controller;
            response.Action = action;


            try
            {
                // A caller without permission gets an error response with a permission message,
                // and no query runs.
                if (!Auth.CanViewLog())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }



                // Page settings are echoed back exactly as given. How zero values are treated is
                // left to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starts from an always-true predicate so that each And narrows it. Both the job
                // number and the schedule number must match exactly.
                var predicate = LinqKit.PredicateBuilder.New<job_sch_exec_logViewModel>(true);
                predicate = predicate.And(p => p.ssis_job_no == ssis_job_no);
                predicate = predicate.And(p => p.sch_no == sch_no);
                // Moving end_date forward one day and comparing with < makes the range cover the
                // whole end day. With begin and end both at midnight of the same day, records from
                // that midnight up to just before the next midnight match. If end_date carries a
                // time of day, the cutoff becomes 24 hours after that time.
                end_date = end_date.AddDays(1);
                predicate = predicate.And(p => p.last_update_time >= begin_date && p.last_update_time < end_date);

                // order_type is passed straight to QueryAsync, which decides the sort direction.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

                // The repository reports failures through its DidError flag rather than by
                // throwing, so this check is needed after the await.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // TotalRows comes from the repository's count, while PageRows counts only the
                // items returned in Model. The message below reports both.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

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
                // An exception thrown inside the try becomes an error response carrying
                // util.GetException's text. The repository is closed here, and the DidError flag
                // stops the block below from closing it again.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only a successful run reaches here with DidError false. It logs the full response at
            // Warn level and then closes the repository.
            if (response.DidError == false)
            {


                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }


            return response;
        }


        [HttpGetAttribute]
        public async Task<SingleModelResponse<job_sch_exec_logViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobSchExecLogRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<job_sch_exec_logViewModel> response = new SingleModelResponse<job_sch_exec_logViewModel>();
            response.Controller = Controller;
            response.Action = action;


            // Built before the try so that it matches only the record whose job_sch_log_seq equals
            // id.
            var predicate = LinqKit.PredicateBuilder.New<job_sch_exec_logViewModel>(true);
            var job_sch_log_seq = id;
            predicate = predicate.And(p => p.job_sch_log_seq == job_sch_log_seq);


            try
            {
                if (!Auth.CanViewLog())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }



                // Model holds whatever SingleOrDefaultAsync returns. The found or no-data message
                // below is chosen from GetTotalRows, not from Model.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // Clears the error fields explicitly before the message is chosen.
                response.DidError = false;
                response.ErrorMessage = "";

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", job_sch_log_seq);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", job_sch_log_seq);
                }



            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Uses the same success logging and closing as the list action.
            if (response.DidError == false)
            {

                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }
    }



}
