/*
 * Serves read-only Web API queries over file error message log records, as a paged filtered list
 * or as a single record by key. Each action stores the caller's name in a field, builds a fresh
 * FileErrMsgLogRepository on the shared database context, and checks Auth.CanViewLog. It then
 * queries with a LinqKit predicate and copies the repository's error state into the response.
 * Every outcome is serialized and logged through WriteNLog, and the repository is closed once per
 * path before the response is returned.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Threading.Tasks;
using LinqKit;

using Newtonsoft.Json;
using SBPUTIL;

using SBPBatchSettingData.Models;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData;


namespace LandeTo.Controllers
{
    /// <summary>
    /// Requires an authenticated caller before any action runs; the per-action Auth.CanViewLog
    /// check is a second, separate gate.
    /// </summary>
    [Authorize]
    public class FileErrMsgLogController : BaseApiController
    {
        // GET api/<controller>
        FileErrMsgLogRepository myRepository;
        /// <summary>
        /// One context per controller instance, shared by the main repository and the job log
        /// repositories created in GetListsAsync.
        /// </summary>
        CommSBPEntities drarovioDbContext;
        string loginUserName;
        string repository_name = "FileErrMsgLog";

        /// <summary>
        /// Stamped into every response and every log entry so that log lines can be traced to this
        /// controller.
        /// </summary>
        private String Controller = "FileErrMsgLog";

        public FileErrMsgLogController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 取得多筆錯誤訊息資料
        /// </summary>
        /// <param name="job_log_seq">JOB_LOG_SEQ</param>
        /// <param name="job_step_log_seq">JOB_STEP_LOG_SEQ</param>
        /// <param name="exec_log_seq">EXEC_LOG_SEQ</param>
        /// <param name="exec_file_seq">EXEC_FILE_SEQ</param>
        /// <param name="job_step_id">JOB代碼</param>
        /// <param name="ssis_job_no">SSIS的JOB代碼</param>
        /// <param name="filename">檔案名稱</param>
        /// <param name="pageSize">頁數量</param>
        /// <param name="pageNumber">當前頁數</param>
        /// <returns></returns> 
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.file_err_msg_logViewModel>> GetListsAsync
           (long? job_log_seq = null, long? job_step_log_seq = null, long? exec_log_seq = null, long? exec_file_seq = null,
            string job_step_id = "", string ssis_job_no = "", string filename = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // Created before the try block because the denial, error and exception paths all call
            // Close on it.
            myRepository = new FileErrMsgLogRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<SBPBatchSettingData.ViewModel.file_err_msg_logViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.file_err_msg_logViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // A caller who lacks log-view rights gets an error response without any query
                // being run.
                if (!Auth.CanViewLog())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;

                }
                // Paging inputs are echoed back unchanged, including the default of 0.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting from an always-true predicate means a call with no filters matches
                // every row; each And below narrows it. For example, job_log_seq=5 and filename
                // "a" yields job_log_seq == 5 && filename contains "a".
                ExpressionStarter<SBPBatchSettingData.ViewModel.file_err_msg_logViewModel> sb = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_err_msg_logViewModel>(true);            

                if (job_log_seq != null)
                {
                    sb = sb.And(p => p.job_log_seq == job_log_seq);
                }
                if (job_step_log_seq != null)
                {
                    sb = sb.And(p => p.job_step_log_seq == job_step_log_seq);
                }
                if (exec_log_seq != null)
                {
                    sb = sb.And(p => p.exec_log_seq == exec_log_seq);
                }
                if (exec_file_seq != null)
                {
                    // The file sequence and file name filters go through the
                    // file_exec_logViewModel navigation rather than the error row itself.
                    sb = sb.And(p => p.file_exec_logViewModel.exec_file_seq == exec_file_seq);
                }


                // A null or empty filename adds no condition; any other value matches as a
                // substring.
                if (!string.IsNullOrEmpty(filename))
                {
                    sb = sb.And(p => p.file_exec_logViewModel.filename.
                    Contains(filename));
                }

                // job進入失敗的檔案
                if (job_log_seq == null && job_step_log_seq == null)
                {
                    // Reached only when neither sequence was supplied. job_step_id wins over
                    // ssis_job_no, and if both are empty no job filter is added.
                    if (!string.IsNullOrEmpty(job_step_id))

                    {
                        // Resolves the most recent failed step log sequence for this job step id,
                        // then filters on it while the filename and exec filters still apply.
                        job_step_log_seq = await new JobStepExecLogRepository(drarovioDbContext).get_last_fail_job_step_log_seqAsync(job_step_id);
                        sb = sb.And(p => p.job_step_log_seq == job_step_log_seq);
                    }
                    else if (!string.IsNullOrEmpty(ssis_job_no))
                    {
                        // Same fallback at job level: the last failed job log sequence for the
                        // SSIS job number becomes the filter.
                        job_log_seq = await new JobExecLogRepository(drarovioDbContext).get_last_fail_job_log_seqAsync(ssis_job_no);
                        sb = sb.And(p => p.job_log_seq == job_log_seq);
                    }
                }

                // The repository applies paging, the predicate and order_type together; failures
                // are reported through DidError rather than thrown.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, sb, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is taken from the repository, while PageRows counts only the rows
                // returned in this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message depends on the repository's total, not on the page, so a page past
                // the end with matches elsewhere still reports totals.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception e)
            {
                // Any exception becomes an error response; it is logged and not rethrown, so the
                // caller always receives a response object.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches here with Close still pending; the other paths have
            // already closed the repository.
            if (!response.DidError)
            {
                // Successful queries are logged at Warn level with the full serialized response.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        //取得單筆錯誤訊息資料
        // GET api/<controller>/5
        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_err_msg_logViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileErrMsgLogRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.file_err_msg_logViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_err_msg_logViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<SBPBatchSettingData.ViewModel.file_err_msg_logViewModel> sb = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_err_msg_logViewModel>(true);
            // Matches on err_msg_seq, so id is the error message sequence and not any of the job
            // or file sequences.
            sb = sb.And(p => p.err_msg_seq == id);

            try
            {
                if (!Auth.CanViewLog())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;

                }

                // Model can be null when no row matches; that case is not treated as an error.
                response.Model = await myRepository.SingleOrDefaultAsync(sb);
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

                // The found/not-found message follows the repository's row count rather than a
                // null check on Model.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", id);

                }


            }
            catch (Exception e)
            {
                // Mirrors the list action: an exception is turned into an error response, logged,
                // and the repository is closed.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Closes the repository on success only, because the early-return and exception paths
            // have already closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }

    }
}
