/*
 * Serves read-only HTTP GET endpoints for table error-message log rows: a filtered, paged list and
 * a single-row lookup. Each action stores a new TableErrMsgLogRepository, built over the shared
 * CommSBPEntities context, in myRepository. It then checks Auth.CanViewLog, builds a LinqKit
 * predicate, queries the repository and copies the repository's DidError, ErrorMessage and Message
 * into the response envelope. Every exit path logs the serialized response through WriteNLog
 * (Error level for failures, Warn level for successes) and calls myRepository.Close before
 * returning.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using LandeTo.Responses;
using SBPUTIL;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;
using System.Web;
using System.Security.Principal;
using System.Threading.Tasks;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The attribute admits only authenticated callers; the view-log permission is checked
    /// separately inside each action.
    /// </summary>
    [Authorize]
    public class TableErrMsgLogController : BaseApiController
    {
       
        /// <summary>
        /// 要用的repository
        /// </summary>
        TableErrMsgLogRepository myRepository;
        /// <summary>
        /// Context created once per controller instance and passed to every repository an action
        /// builds, including the job and job-step log repositories used for the fallback lookup.
        /// </summary>
        CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and handed to the repository
        /// constructor.
        /// </summary>
        string loginUserName;

        /// <summary>
        /// 此查詢開頭
        /// </summary>
        string repository_name = "TableErrMsgLog";
        /// <summary>
        /// 此查詢錯誤的開頭
        /// </summary>
        string Controller = "TableErrMsgLog";


        public TableErrMsgLogController()
        {
            sbpDbContext = new CommSBPEntities();
        }


        /// <summary>
        /// Returns the rows matching every supplied filter; a null sequence number or an empty
        /// string skips that filter. pageSize, pageNumber and order_type go unchanged to
        /// QueryAsync, and the first two are echoed in the response.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<table_err_msg_logViewModel>> GetListsAsync(long? job_log_seq=null, long? job_step_log_seq=null,long? exec_table_log_seq=null, long? exec_table_seq=null, string job_step_id = "", string ssis_job_no = "", string tablename = "",int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new TableErrMsgLogRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<table_err_msg_logViewModel> response = new ListModelResponse<table_err_msg_logViewModel>();

            {
                response.Controller = Controller;
                response.Action = action;
                try
                {
                    // 權限檢查
                    if (!Auth.CanViewLog())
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
                    // Starting from true means that with no filters every row matches; each And
                    // below narrows it, so job_log_seq=5 with tablename="ORD" matches rows with
                    // job_log_seq 5 whose related table name contains ORD.
                    var predicate = PredicateBuilder.New<table_err_msg_logViewModel>(true);

                    if (job_log_seq != null)
                    {
                        predicate = predicate.And(p => p.job_log_seq == job_log_seq);
                    }
                    if (job_step_log_seq != null)
                    {
                        predicate = predicate.And(p => p.job_step_log_seq == job_step_log_seq);
                    }
                    if (exec_table_log_seq != null)
                    {
                        predicate = predicate.And(p => p.exec_table_log_seq == exec_table_log_seq);
                    }
                    if (exec_table_seq != null)
                    {
                        // exec_table_seq and tablename are tested on the related
                        // table_exec_logViewModel rather than on the log row itself, and tablename
                        // is a substring match, not equality.
                        predicate = predicate.And(p => p.table_exec_logViewModel.exec_table_seq == exec_table_seq);
                    }
                    if (!string.IsNullOrEmpty(tablename))
                    {
                        predicate = predicate.And(p => p.table_exec_logViewModel.tablename.Contains(tablename));
                    }

                    // The caller's job_step_id or ssis_job_no is used only when neither direct
                    // sequence was given, and job_step_id wins if both are set. The chosen key is
                    // resolved through its repository to the last failed run's sequence, and that
                    // sequence becomes an equality filter.
                    if (job_log_seq == null && job_step_log_seq == null)
                    {
                        if (!string.IsNullOrEmpty(job_step_id))
                        {
                            JobStepExecLogRepository repo = new JobStepExecLogRepository(sbpDbContext);
                            // The parameter is assigned before the lambda is built, so the filter
                            // compares against the looked-up sequence.
                            job_step_log_seq = await repo.get_last_fail_job_step_log_seqAsync(job_step_id);
                            predicate = predicate.And(p => p.job_step_log_seq == job_step_log_seq);
                        }
                        else if (!string.IsNullOrEmpty(ssis_job_no))
                        {
                            JobExecLogRepository repo = new JobExecLogRepository(sbpDbContext);
                            job_log_seq = await repo.get_last_fail_job_log_seqAsync(ssis_job_no);
                            predicate = predicate.And(p => p.job_log_seq == job_log_seq);
                        }
                    }
                    // The query runs only after all filters are combined; DidError must be checked
                    // before row counts are read.
                    response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

                    if (myRepository.DidError)
                    {
                        response.DidError = true;
                        response.ErrorMessage = myRepository.ErrorMessage;
                        response.Message = myRepository.Message;
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                    // TotalRows is read from the repository after the query, while PageRows counts
                    // only the rows in the returned Model.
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

                    // Any exception, including one from the permission check or the fallback
                    // lookups, becomes an error response instead of propagating. The repository is
                    // closed here because the block after the try is skipped once DidError is set.
                    response.DidError = true;
                    response.ErrorMessage = util.GetException(ex);
                    response.Message = string.Format("查詢失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

            }

            // Reached on success and after a caught exception; the DidError test keeps the catch
            // path from logging and closing the repository a second time.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        /// <summary>
        /// Looks up the row whose err_msg_seq equals id, following the same permission, error,
        /// logging and close sequence as the list action.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<table_err_msg_logViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            
            loginUserName = GetLoginUserName();
            myRepository = new TableErrMsgLogRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<table_err_msg_logViewModel> response = new SingleModelResponse<table_err_msg_logViewModel>();

            {
                response.Controller = Controller;
                response.Action = action;
                try
                {
                    // 權限檢查
                    if (!Auth.CanViewLog())
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }


                    var predicate = PredicateBuilder.New<table_err_msg_logViewModel>(true);

                    // Copied into a local so the predicate and the message text use the same
                    // value.
                    long err_msg_seq = id;
                    predicate = predicate.And(p => p.err_msg_seq == err_msg_seq);

                    table_err_msg_logViewModel data = await myRepository.SingleOrDefaultAsync(predicate);
                    response.Model = data;
                    if (myRepository.DidError)
                    {
                        response.DidError = true;
                        response.ErrorMessage = myRepository.ErrorMessage;
                        response.Message = myRepository.Message;
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }

                    // Set explicitly so a successful response carries no error text.
                    response.DidError = false;
                    response.ErrorMessage = "";

                    // The message depends on the repository's row count, not on whether data is
                    // null; for id 42 it reads 查詢42成功 or 查詢42無資料.
                    if (myRepository.GetTotalRows() > 0) { response.Message = string.Format("查詢{0}成功", err_msg_seq); }
                    else { response.Message = string.Format("查詢{0}無資料", err_msg_seq); }

                }
                catch (Exception ex)
                {

                    response.DidError = true;
                    response.ErrorMessage = util.GetException(ex);
                    response.Message = string.Format("查詢失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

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
