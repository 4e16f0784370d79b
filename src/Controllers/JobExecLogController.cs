/*
 * Serves two authorized GET actions over job execution log records: a filtered, paged list and a
 * single record looked up by sequence number. Each action creates a new repository over the
 * controller's shared context and checks Auth.CanViewLog. It then builds a LinqKit predicate, runs
 * the query and copies either the repository's error state or its row counts into a response
 * object. Failures are logged at Error and successes at Warn, each as the serialized response
 * through WriteNLog, and the repository is closed on each of those paths.
 */
using System;
using System.Linq;
using System.Web.Http;
using LandeTo.Responses;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;

namespace LandeTo.Controllers
{
    [Authorize]
    public class JobExecLogController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of each action, so the catch block and the closing success block
        /// both refer to the instance created earlier in the same call.
        /// </summary>
        SBPBatchSettingData.Repository.JobExecLogRepository myRepository;
        /// <summary>
        /// Created once per controller instance in the constructor and handed to every repository
        /// the actions build.
        /// </summary>
        SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;

        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository
        /// constructor.
        /// </summary>
        string loginUserName;
        string repository_name = "JobExecLog";
        string Controller = "JobExecLog";

        public JobExecLogController()
        {
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }

        //=== === === === === === GET === === === === === === === === === === === === === ===
        // getList    
        [HttpGet]
        public async Task<ListModelResponse<job_exec_logViewModel>>GetListsAsync(string keyword = "", string ssis_job_no = "", 
            string job_loop_replace_desc = "", int pageSize = 0, int pageNumber = 0, bool order_type = false  )
        {
            const string action = "GetListsAsync";

            loginUserName = GetLoginUserName();

            // initialize repository and ListModelResponse  
            myRepository = new SBPBatchSettingData.Repository.JobExecLogRepository(sbpDbContext, loginUserName, repository_name,action);
            ListModelResponse<job_exec_logViewModel> response = new ListModelResponse<job_exec_logViewModel>();

            response.Controller = Controller;
            response.Action = action;

            try
            {
                // permission check
                if (!Auth.CanViewLog())
                {
                    // A failed permission check returns with DidError set and the repository
                    // closed, so no query runs.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // set response page for search
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // set functions for linq.expression
                var predicatePre = LinqKit.PredicateBuilder.New<job_exec_logViewModel>(true);
                var predicate = LinqKit.PredicateBuilder.New<job_exec_logViewModel>(true);

                // add and / or expressions for search fields
                if (!string.IsNullOrEmpty(ssis_job_no))
                {
                    // An exact match on the job number, used only when the argument is non-empty.
                    predicatePre = predicatePre.And(p => p.ssis_job_no == ssis_job_no);
                }

                if (!string.IsNullOrEmpty(job_loop_replace_desc))
                {
                    // A substring match on the loop description, in contrast to the exact job
                    // number filter.
                    predicatePre = predicatePre.And(p => p.job_loop_replace_desc.Contains(job_loop_replace_desc));
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    // The keyword is tried against four columns. exec_status_key must match
                    // exactly, while the others match as substrings.
                    predicate = predicate.Or(p => p.ssis_job_no.Contains(keyword));
                    predicate = predicate.Or(p => p.ssis_job_name.Contains(keyword));
                    predicate = predicate.Or(p => p.exec_status_key == keyword);
                    predicate = predicate.Or(p => p.exec_status.Contains(keyword));
                    // The OR group is added as a single term, so the keyword narrows the field
                    // filters. For example, ssis_job_no "J" with keyword "A1" means the job number
                    // equals "J" and any one of the four keyword tests holds.
                    predicatePre = predicatePre.And(predicate);
                }

                // run query
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicatePre, order_type);

                // The repository reports query failures through DidError, ErrorMessage and
                // Message, which are copied into the response as they are.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository, while PageRows counts the returned model.
                // For example, 42 and 10 produce "Total of records: 42,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    
                }
                else
                {
                    // A total of zero rows is still a success, but it gets the no-data message.
                    response.Message = String.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                // The catch block closes the repository itself because DidError is now true, so
                // the block below is skipped.
                myRepository.Close();
            }

            // Only the success path reaches this block, since every failure path has already
            // logged and closed. This keeps Close from running twice.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        //getInfo
        [HttpGet]
        public async Task<SingleModelResponse<job_exec_logViewModel>> GetAsync(long id)
        {
            
            const string action = "GetAsync";

            loginUserName = GetLoginUserName();

            // initialize repository and SingleModelResponse  
            myRepository = new SBPBatchSettingData.Repository.JobExecLogRepository(sbpDbContext, loginUserName, repository_name,action);
            SingleModelResponse<job_exec_logViewModel> response = new SingleModelResponse<job_exec_logViewModel>();

            response.Controller = Controller;
            response.Action = action;

            var predicate = LinqKit.PredicateBuilder.New<job_exec_logViewModel>(true);
            // The id is copied into a local that the lambda captures, and the predicate is built
            // before the try block.
            long job_log_seq = id;
            predicate = predicate.And(p => p.job_log_seq == job_log_seq);

            try
            {

                // permission check
                if (!Auth.CanViewLog())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.Model = await myRepository.SingleOrDefaultAsync(predicate );

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // DidError and ErrorMessage are set explicitly before the success message is
                // chosen.
                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on the repository's GetTotalRows count, not on the returned
                // Model.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", job_log_seq);
                    
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", job_log_seq);
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
