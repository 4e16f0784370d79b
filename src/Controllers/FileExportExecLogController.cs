/*
 * Serves read-only HTTP GET queries over file export execution log rows for callers who pass the
 * Authorize attribute and Auth.CanViewLog. Each action builds a FileExportExecLogRepository on the
 * controller's shared context, then runs either a paged query or a lookup by step-log sequence.
 * The list query's filters become a LinqKit predicate, which is the only filtering passed to the
 * repository. Each path after the repository is built logs the response as JSON and closes the
 * repository before returning.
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
    public class FileExportExecLogController : BaseApiController
    {
        /// <summary>
        /// Rebuilt per action; the actions read its DidError, messages and total-row count after
        /// each query.
        /// </summary>
        FileExportExecLogRepository myRepository;
        /// <summary>
        /// One context per controller instance, shared by the repositories its actions create.
        /// </summary>
        CommSBPEntities sbpDbContext;
        private string loginUserName;
        string repository_name = "FileExportExecLog";
        private string Controller = "FileExportExecLog";

        public FileExportExecLogController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        [HttpGet]
        public async Task<ListModelResponse<file_export_exec_logViewModel>> GetListsAsync(
            long? job_step_log_seq = null,
            long? exec_file_seq = null,
            string filename = "",
            string exec_status_key = "",
            DateTime? begin_date = null,
            DateTime? end_date = null,
            int pageSize = 0, int pageNumber = 0)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportExecLogRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_export_exec_logViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Permission is checked before any query runs. A denial is logged as an error, and
                // PageSize and PageNumber are left unset.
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
                // The true starter makes the following conditional Ands narrowing filters, so with
                // none supplied every row matches.
                ExpressionStarter<file_export_exec_logViewModel> predicate = PredicateBuilder.New<file_export_exec_logViewModel>(true); ;
                if (job_step_log_seq != null)
                {
                    predicate = predicate.And(p => p.job_step_log_seq == job_step_log_seq);
                }
                if (exec_file_seq != null)
                {
                    predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);
                }
                // An empty or null status skips the filter. A supplied status must match exactly,
                // while filename below matches as a substring.
                if (string.IsNullOrEmpty(exec_status_key) == false)
                {
                    predicate = predicate.And(p => p.exec_status_key == exec_status_key);
                }
                if (string.IsNullOrEmpty(filename) == false)
                {
                    predicate = predicate.And(p => p.filename.Contains(filename));
                }

                // begin_date is an inclusive lower bound used with its time of day.
                if (begin_date != null)
                {
                    predicate = predicate.And(p => p.create_time >= begin_date);
                }
                if (end_date != null)
                {
                    // Moving the end to the next day's midnight with < makes the end day fully
                    // inclusive. For example, 09:00 on a day still admits rows from 22:00 that
                    // day.
                    DateTime end_date2 = end_date.Value.Date.AddDays(1);
                    predicate = predicate.And(p => p.create_time < end_date2);
                }

                // Only the predicate and the paging values, which may be the zero defaults, reach
                // the repository.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate);
                // Repository failures arrive as DidError rather than exceptions, and are copied,
                // logged and returned.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // Zero total rows yields a no-data message, not an error.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // The catch closes the repository itself, and because DidError is set, the success
                // block below does not close it again.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format($"查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success is logged at Warn level.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<file_export_exec_logViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportExecLogRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_exec_logViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Selects by job_step_log_seq equal to id. This is built outside the try.
            var predicate = PredicateBuilder.New<file_export_exec_logViewModel>(true);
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
                response.DidError = false;
                response.ErrorMessage = "";
                // Whether the message reports success or no data depends on the repository's
                // total-row count.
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
                // Exceptions from the lookup are reported with the query-failed message and
                // logged.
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
