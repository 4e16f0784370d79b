/*
 * Serves read-only HTTP GET queries over file execution log rows, and only for callers who pass
 * both the Authorize attribute and Auth.CanViewLog. Each action reads the login name and builds a
 * FileExecLogRepository on the controller's shared database context. It then fetches either a
 * filtered page or the rows for one step-log sequence. Optional filters are folded into a LinqKit
 * predicate that the repository evaluates, while some parameters are handed to the repository
 * directly. Every outcome writes the response as JSON to the log, and each path after the
 * repository is built closes it before returning.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using SBPUTIL;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using System.Linq.Expressions;
using SBPBatchSettingData.Models;
using System;
using LinqKit;

namespace LandeTo.Controllers
{
    [Authorize]
    public class FileExecLogController : BaseApiController
    {
        /// <summary>
        /// Reassigned by every action; after a query it carries the DidError, ErrorMessage, Message
        /// and total-row state that the action copies into the response.
        /// </summary>
        FileExecLogRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to each repository the actions build.
        /// </summary>
        CommSBPEntities sbpDbContext;
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor along with the user and action names.
        /// </summary>
        string repository_name = "FileExecLog";
        private string Controller = "FileExecLog";

        public FileExecLogController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        [HttpGet]
        public async Task<ListModelResponse<file_exec_logViewModel>> GetListsAsync(
            long? job_log_seq = null,
            long? job_step_log_seq = null,
            long? exec_file_seq = null,
            string filename = "",
            string exec_status_key = "",
            string func_key = "",
            string ssis_job_no = "",
            string job_loop_replace_desc = "",
            string job_step_id = "",
            string keyword = "",
            DateTime? begin_date = null,
            DateTime? end_date = null,
            int pageSize = 0, int pageNumber = 0,
            bool order_type = true)
        {
            // The action name goes into the repository and into every log entry this method
            // writes.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExecLogRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_exec_logViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // A denied caller gets an error response that is logged and returned without any
                // query. PageSize and PageNumber stay unset on this path.
                if (Auth.CanViewLog() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Starts from true so that each optional filter below can be ANDed on. With no
                // filters supplied, every row matches.
                ExpressionStarter<file_exec_logViewModel> predicate = PredicateBuilder.New<file_exec_logViewModel>(true); ;
                if (job_step_log_seq != null)
                {
                    predicate = predicate.And(p => p.job_step_log_seq == job_step_log_seq);
                }
                if (exec_file_seq != null)
                {
                    predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);
                }
                // Null and empty strings both count as "no filter" here. exec_status_key and
                // func_key match exactly, while filename below matches as a substring.
                if (string.IsNullOrEmpty(exec_status_key) == false)
                {
                    predicate = predicate.And(p => p.exec_status_key == exec_status_key);
                }
                if (string.IsNullOrEmpty(filename) == false)
                {
                    predicate = predicate.And(p => p.filename.Contains(filename));
                }
                if (string.IsNullOrEmpty(func_key) == false)
                {
                    predicate = predicate.And(p => p.func_key == func_key);
                }




                // The keyword terms are ORed among themselves and then ANDed onto the main
                // predicate as one group. In LinqKit the first Or replaces the starter's default
                // true, so a keyword yields exactly three alternatives. Without a keyword the
                // group stays match-all and adds no restriction.
                ExpressionStarter<file_exec_logViewModel> predicate_like = PredicateBuilder.New<file_exec_logViewModel>(true); ;
                if (string.IsNullOrEmpty(keyword) == false)
                {
                    predicate_like = predicate_like.Or(p => p.filename.Contains(keyword));
                    predicate_like = predicate_like.Or(p => p.sheetname.Contains(keyword));
                    // The status key matches the keyword only as a prefix, whereas filename and
                    // sheetname match it anywhere.
                    predicate_like = predicate_like.Or(p => p.exec_status_key.StartsWith(keyword));
                }
                predicate = predicate.And(predicate_like);
                // begin_date is compared as given, time of day included, and is inclusive.
                if (begin_date != null)
                {
                    predicate = predicate.And(p => p.create_time >= begin_date);
                }
                if (end_date != null)
                {
                    // The end bound is moved to midnight starting the next day and compared with
                    // <, so the whole end day is included. For example, an end_date at 15:30 still
                    // admits rows created at 23:59 that day.
                    DateTime end_date2 = end_date.Value.Date.AddDays(1);
                    predicate = predicate.And(p => p.create_time < end_date2);
                }
                // job_log_seq, the two job text fields, job_step_id and order_type are handed to
                // the repository rather than added to the predicate. pageSize and pageNumber pass
                // through unchanged, including their zero defaults.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate,
                    job_log_seq, ssis_job_no, job_loop_replace_desc, job_step_id, order_type);
                // A failure the repository reports through DidError, rather than by throwing, is
                // copied into the response and returned after the repository is closed.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository after the query, and PageRows counts the
                // returned page. For example, 45 total rows with 20 returned gives "Total of
                // records: 45,current of records:20".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    // An empty result is not an error: DidError stays false and only the message
                    // changes.
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // The repository is closed here, and because DidError is now true the success
                // block below is skipped, so Close is not called twice.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format($"查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Reached only on success, which is logged at Warn level before the repository is
            // closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<file_exec_logViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExecLogRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_exec_logViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The id is matched against job_step_log_seq. The predicate is built before the try,
            // so it does not depend on the permission check.
            var predicate = PredicateBuilder.New<file_exec_logViewModel>(true);
            predicate = predicate.And(p => p.job_step_log_seq == id);

            try
            {
                if (Auth.CanViewLog() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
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
                // The error fields are cleared explicitly before the message is chosen.
                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on the repository's total-row count, not on whether Model
                // holds a value.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format($"查詢{id}成功");
                }
                else
                {
                    response.Message = String.Format($"查詢{id}無資料");
                }
            }
            catch (Exception ex)
            {
                // As in the list action, the catch logs and closes, and the success block is then
                // skipped.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format($"查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

    }
}
