/*
 * Serves read-only HTTP GET lookups of table execution log records to authenticated callers who
 * pass the Auth.CanViewLog check. Each action builds a new TableExecLogRepository on the
 * controller's shared CommSBPEntities context, composes a LinqKit predicate from its arguments and
 * hands it to the repository. Outcomes are reported through the response object rather than
 * thrown. Repository error flags are copied onto the response, every outcome is logged as
 * serialized JSON via WriteNLog, and the repository is closed on the denial, error, exception and
 * success paths.
 */
using System;
using System.Linq;
using LinqKit;
using System.Threading.Tasks;
using System.Web.Http;
using LandeTo.Responses;
using SBPUTIL;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using Newtonsoft.Json;



namespace LandeTo.Controllers
{
    [Authorize]
    public class TableExecLogController : BaseApiController
    {
        /// <summary>
        /// Reassigned by each action with that action's name, so it holds nothing until an action
        /// runs.
        /// </summary>
        private TableExecLogRepository myRepository;
        /// <summary>
        /// One context per controller instance, created in the constructor and shared by every
        /// repository the actions create.
        /// </summary>
        private CommSBPEntities sbpDbContext;

        private String loginUserName;
        /// <summary>
        /// Passed to the repository constructor, while Controller below labels the response and the
        /// log entries.
        /// </summary>
        private string repository_name = "TableExecLog";
        private String Controller = "TableExecLog";

        public TableExecLogController() : base()
        {
            this.sbpDbContext = new CommSBPEntities();
        }

        [HttpGet]
        public async Task<ListModelResponse<table_exec_logViewModel>> GetListsAsync(long? job_log_seq = null, long? job_step_log_seq = null, long? exec_table_seq = null, string tablename = "", string exec_status_key = "", string import_mode_key = "", 
                                         string ssis_job_no = "", string job_loop_replace_desc = "", string job_step_id = "",string keyword = "", DateTime? begin_date = null, DateTime? end_date = null, int pageSize = 0, int pageNumber = 0, Boolean order_type = true)
        {
            // Sent to the repository, stamped on the response and written into each log entry for
            // this call.
            String action = "GetListsAsync";

            this.loginUserName = GetLoginUserName();
            this.myRepository = new TableExecLogRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new ListModelResponse<table_exec_logViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            
            try
            {
                //檢查權限
                if (!Auth.CanViewLog())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Paging values are echoed back as given, and QueryAsync decides what a zero
                // means.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Seeding the builder with true lets an empty filter match every row, so each
                // optional argument below narrows the result only when it is supplied; null or
                // empty arguments add no condition.
                var query = PredicateBuilder.New<table_exec_logViewModel>(true);

                if (job_step_log_seq != null)
                {
                    query = query.And(p => p.job_step_log_seq == job_step_log_seq);
                }

                if (exec_table_seq != null)
                {
                    query = query.And(p => p.exec_table_seq == exec_table_seq);
                }

                if (!string.IsNullOrEmpty(exec_status_key))
                {
                    query = query.And(p => p.exec_status_key == exec_status_key);
                }

                if (!string.IsNullOrEmpty(tablename))
                {//關鍵字		
                    // A substring match, unlike the exact matches used for the key fields.
                    query = query.And(p => p.tablename.Contains(tablename));
                }

                if (!string.IsNullOrEmpty(import_mode_key))
                {
                    query = query.And(p => p.import_mode_key == import_mode_key);
                }


                // The keyword conditions are ORed in their own builder and then ANDed onto the
                // main filter, so a row must match the table name substring, the exact import mode
                // or the status prefix while still meeting every other filter. With no keyword,
                // or_query keeps its true seed and the And leaves the filter unchanged.
                var or_query = PredicateBuilder.New<table_exec_logViewModel>(true);
                if (!string.IsNullOrEmpty(keyword))
                {
                    or_query = or_query.Or(p => p.tablename.Contains(keyword));
                    or_query = or_query.Or(p => p.import_mode_key == keyword);
                    or_query = or_query.Or(p => p.exec_status_key.StartsWith(keyword));
                }
                query = query.And(or_query);



                if (begin_date != null)
                {
                    // Inclusive lower bound that uses the time part exactly as supplied.
                    query = query.And(p => p.create_time >= begin_date);
                }

                if (end_date != null)
                {
                    // Moves the bound to midnight after the given day and compares with <, so the
                    // whole end day is included whatever its time part; an end date of the 5th at
                    // 15:30 becomes midnight starting the 6th.
                    DateTime end_date2 = ((DateTime)end_date).Date.AddDays(1);
                    query = query.And(p => p.create_time < end_date2);
                }

                // job_log_seq, ssis_job_no, job_loop_replace_desc, job_step_id and order_type are
                // not in the predicate; they are passed separately so the repository applies them.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, query, job_log_seq,ssis_job_no, job_loop_replace_desc, job_step_id,order_type);

                // The repository reports failure through flags rather than exceptions, and its
                // messages replace the response's.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count of all matches, while PageRows counts only
                // the rows returned for this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows,response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
              

            }
            catch (Exception ex)
            {
                // Any exception becomes an error response, and DidError then keeps the success
                // block below from running.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            // Only a successful query reaches here with DidError false; it is logged at Warn level
            // and closes the repository, since the error paths have already closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }


        [HttpGet]
        public async Task<SingleModelResponse<table_exec_logViewModel>> GetAsync(Int64 id)
        {

            String action = "GetAsync";

            this.loginUserName = GetLoginUserName();
            this.myRepository = new TableExecLogRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<table_exec_logViewModel>();
            response.Controller = this.Controller;
            response.Action = action;


            // Built before the try, this filter matches only the row whose exec_table_log_seq
            // equals id.
            var query = PredicateBuilder.New<table_exec_logViewModel>(true);
            var exec_table_log_seq = id;
            query = query.And(p => p.exec_table_log_seq == exec_table_log_seq);

            try
            {
                //檢查權限
                if (!Auth.CanViewLog())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }


                // The message chosen below depends on GetTotalRows, not on whether Model came back
                // set.
                response.Model = await myRepository.SingleOrDefaultAsync(query);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Cleared explicitly so a successful lookup reports an empty error message.
                response.DidError = false;
                response.ErrorMessage = "";

                // Both the found and the not-found messages embed the requested id.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", exec_table_log_seq);
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", exec_table_log_seq);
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

            // Mirrors the list action, where only the success path logs at Warn and closes the
            // repository here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }


    }
}
