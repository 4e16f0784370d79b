/*
 * Serves read-only queries over the delete-table execution log, either as a filtered, paged list
 * or as one row by its log key. Each request gets the caller's name, creates a new repository over
 * the controller's shared context, and checks view-log permission before anything is read. The
 * list query is built as a LinqKit predicate: it starts as always-true and gains one And clause
 * per supplied filter. Every exit, whether denied, failed or successful, serializes the response
 * to the log and closes the repository once.
 */
using Newtonsoft.Json;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Web.Http;
using SBPBatchSettingData.Models;
using LinqKit;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requests must be authenticated before either action runs; the finer view-log permission is
    /// checked inside each action.
    /// </summary>
    [Authorize]
    public class DelTableExecLogController : BaseApiController
    {
        /// <summary>
        /// Replaced on every action call, because the repository is built with the current user
        /// name and action name.
        /// </summary>
        private DelTableExecLogRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to each repository that the controller
        /// builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        private String loginUserName;
        private String repository_name = "DelTableExecLog";
        private String Controller = "DelTableExecLog";

        public DelTableExecLogController() : base()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Null or empty arguments add no filter, so a call with no arguments matches every row.
        /// pageSize and pageNumber go to the repository unchanged and are echoed back in the
        /// response.
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ListModelResponse<del_table_exec_logViewModel>> GetListsAsync(long? job_step_log_seq = null, long? exec_table_seq = null, 
            string tablename = "", String exec_status_key = "", String ssis_job_no = "",
            String ssis_job_name = "", DateTime? begin_date = null,
            DateTime? end_date = null, int pageSize = 0, int pageNumber = 0)
        {
            string action = "GetListsAsync";
            // The repository must be created before the permission check, because the denial path
            // calls Close on it.
            loginUserName = GetLoginUserName();
            myRepository = new DelTableExecLogRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<del_table_exec_logViewModel> response = new ListModelResponse<del_table_exec_logViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                // A denied caller gets DidError set and a fixed message, and the method returns
                // before any query is built.
                if (!Auth.CanViewLog())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // New(true) starts from a predicate that matches every row, so each later And only
                // narrows the result.
                ExpressionStarter<del_table_exec_logViewModel> searchCondition = PredicateBuilder.New<del_table_exec_logViewModel>(true);

                if (job_step_log_seq != null)
                {
                    // The lambda compares against the nullable parameter itself; this branch runs
                    // only when it holds a value.
                    searchCondition = searchCondition.And(p => p.job_step_log_seq == job_step_log_seq);
                }

                if (exec_table_seq != null)
                {
                    searchCondition = searchCondition.And(p => p.exec_table_seq == exec_table_seq);
                }

                if (!String.IsNullOrEmpty(exec_status_key))
                {
                    searchCondition = searchCondition.And(p => p.exec_status_key == exec_status_key);
                }

                if (!String.IsNullOrEmpty(tablename))
                {
                    // Contains gives a substring match on the table name, while the key and status
                    // filters above use exact equality.
                    searchCondition = searchCondition.And(p => p.tablename.Contains(tablename));
                }

                if (!String.IsNullOrEmpty(ssis_job_no))
                {
                    // These two job filters test the related job-step record through its
                    // navigation property, not columns of the log row itself.
                    searchCondition = searchCondition.And(p => p.job_step_exec_logViewModel.ssis_job_no == ssis_job_no);
                }

                if (!String.IsNullOrEmpty(ssis_job_name))
                {
                    searchCondition = searchCondition.And(p => p.job_step_exec_logViewModel.ssis_job_name.Contains(ssis_job_name));
                }

                if (begin_date.HasValue)
                {
                    // The begin bound is inclusive and keeps its time of day; it is not truncated
                    // to midnight.
                    searchCondition = searchCondition.And(p => p.create_time >= (begin_date));
                }
                if (end_date.HasValue)
                {
                    // Truncating the end date and adding a day makes the whole end day count. For
                    // example, 15:30 on a given day becomes midnight at the start of the next day,
                    // and the strict < keeps every row from the chosen day.
                    DateTime end_date_add = end_date.Value.Date.AddDays(1);
                    searchCondition = searchCondition.And(p => p.create_time < (end_date_add));
                }

                // The repository reports its failures through DidError rather than by throwing, so
                // the result is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, searchCondition);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count across all pages; PageRows counts only the
                // rows returned for this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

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
                // The catch sets DidError, so the success block below is skipped and Close runs
                // only once on this path.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Successful queries are also written to the log, at Warn level, with the full
            // serialized response.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        [System.Web.Http.HttpGet]
        public async Task<SingleModelResponse<del_table_exec_logViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();

            myRepository = new DelTableExecLogRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<del_table_exec_logViewModel> response = new SingleModelResponse<del_table_exec_logViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<del_table_exec_logViewModel> searchCondition = PredicateBuilder.New<del_table_exec_logViewModel>(true);
            // The key filter is built before the try block and is the only condition applied.
            searchCondition = searchCondition.And(p => p.exec_table_log_seq == id);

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

                // Repository errors come back through DidError here as well, and that path closes
                // the repository and returns early.
                response.Model = await myRepository.SingleOrDefaultAsync(searchCondition);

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

                // Whether the message reports found or not found depends on the repository's row
                // count, not on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", id);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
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
    }
}
