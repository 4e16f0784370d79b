/*
 * Answers HTTP GET queries over file-import execution log records with a filtered, paged list and
 * a single-row lookup. Each action pairs a new FileImportExecLogRepository with the controller's
 * one CommSBPEntities context, rejects callers without view-log permission, and builds a LinqKit
 * predicate from whichever query parameters were supplied. It then fills a response envelope from
 * the repository's result or error flags, writes it to the log as JSON, and closes the repository
 * on each exit path inside the try block.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authentication is required for every action, and view-log permission is checked separately
    /// inside each one.
    /// </summary>
    [Authorize]
    public class FileImportExecLogController : BaseApiController
    {
        /// <summary>
        /// Replaced by each action with a repository bound to that call's user name and action
        /// name.
        /// </summary>
        private FileImportExecLogRepository myRepository;        
        /// <summary>
        /// One context per controller instance, handed to every repository the controller creates.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        private string loginUserName;        
        /// <summary>
        /// Passed to the repository and stamped on every response and log entry.
        /// </summary>
        private string repository_name = "FileImportExecLog";        
        private string Controller = "FileImportExecLog";


        public FileImportExecLogController()
        {
            this.drarovioDbContext = new CommSBPEntities();
        }

        #region GET LIST
        /// <summary>
        /// Returns one page of file-import log rows. Every filter is optional and is skipped at its
        /// default value (null, empty string or zero), so a call with no arguments matches all
        /// rows.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_import_exec_logViewModel>> GetListsAsync( long? job_step_log_seq = null, long? exec_file_seq = null, string sheetname = "", string filename = "", string exec_status_key = "", int fail_cnt = 0, DateTime? begin_date = null, DateTime? end_date = null, int pageSize = 0, int pageNumber = 0 )
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportExecLogRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<file_import_exec_logViewModel> response = new ListModelResponse<file_import_exec_logViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // A denied caller gets a DidError response with a no-permission message. The
                // repository is closed here because this early return skips the closing steps at
                // the end of the method.
                if (!Auth.CanViewLog())
                {                    
                    response.DidError = true ;
                    response.ErrorMessage = "無權限執行";                                         
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response) );
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // An always-true starting predicate lets each optional filter below be ANDed on
                // independently.
                var predicate = PredicateBuilder.New<file_import_exec_logViewModel>(true);

                if ( job_step_log_seq != null) 
                {    
                    predicate = predicate.And(p => p.job_step_log_seq == job_step_log_seq );
                }

                if (exec_file_seq != null)
                {    
                    predicate = predicate.And(p => p.exec_file_seq == exec_file_seq );
                }

                // Status is matched exactly, while sheetname and filename below use substring
                // matching through Contains.
                if (!string.IsNullOrEmpty(exec_status_key))
                {
                    predicate = predicate.And(p => p.exec_status_key == exec_status_key);
                }

                if (!string.IsNullOrEmpty(sheetname))
                {
                    predicate = predicate.And(p => p.sheetname.Contains(sheetname));
                }

                if (!string.IsNullOrEmpty(filename))
                {
                    predicate = predicate.And(p => p.filename.Contains(filename));
                }
                
                // A nonzero fail_cnt acts as a minimum: fail_cnt 3 keeps rows with 3 or more
                // failures. Zero means no failure filter, so rows cannot be limited to exactly
                // zero failures here.
                if (fail_cnt != 0)
                {
                    predicate = predicate.And(p => p.fail_cnt >= fail_cnt);
                }


                // begin_date is an inclusive lower bound on create_time, including any time-of-day
                // it carries.
                if (begin_date != null) // 起始日排程建立時間
                {
                    predicate = predicate.And(p => p.create_time >= begin_date);
                }

                if (end_date != null) // 結束日排程建立時間
                {
                    // The end bound is moved to midnight of the following day and compared with <,
                    // so the whole end day is included. An end_date of day D at 15:30 becomes day
                    // D+1 at 00:00, which keeps rows created at 23:59 on day D.
                    DateTime end_date2 = (DateTime)end_date;
                    end_date2 = end_date2.Date.AddDays(1);
                    predicate = predicate.And(p => p.create_time < end_date2);
                }


                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate);


                // Query errors arrive through the repository's DidError flag, not as exceptions,
                // so its messages are copied into the response.
                if (myRepository.DidError )
                {
                    response.DidError = true ;
                    response.ErrorMessage = myRepository.ErrorMessage ;
                    response.Message = myRepository.Message ;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows counts every match and PageRows counts only this page. For example, 3
                // rows returned out of 23 gives "Total of records: 23,current of records:3".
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
                // Marking DidError stops the success block below from logging and closing the
                // repository again.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex) ;
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Successful calls are logged at Warn level with the full serialized response.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response) );
                myRepository.Close();
            }
            return response;            
        }
        #endregion


        #region GET SINGLE OBJECT        
        /// <summary>
        /// Returns one file-import log row whose job_step_log_seq equals id. The id is matched
        /// against the job-step sequence field, and SingleOrDefaultAsync determines the outcome
        /// when rows share that value.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_import_exec_logViewModel>> GetAsync(long id )
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportExecLogRepository( drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_exec_logViewModel> response = new SingleModelResponse<file_import_exec_logViewModel>();            
            response.Controller = Controller;
            response.Action = action;                                            

            var predicate = PredicateBuilder.New<file_import_exec_logViewModel>(true);         
            predicate = predicate.And(p => p.job_step_log_seq == id);

            try
            {
                if (!Auth.CanViewLog())
                {                    
                    response.DidError = true ;
                    response.ErrorMessage = "無權限執行";                                         
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response) );
                    myRepository.Close();
                    return response;
                }




                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError )
                {
                    response.DidError = true ;
                    response.ErrorMessage = myRepository.ErrorMessage ;
                    response.Message = myRepository.Message ;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Reset explicitly so that a successful or no-data response carries an empty error
                // message.
                response.DidError = false;
                response.ErrorMessage = "";

                // The repository's row count decides whether the message reports success or no
                // data for this id.
                if (myRepository.GetTotalRows() > 0)                                         
                {
                    response.Message = string.Format("查詢{0}成功", id);                    
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }                
            }
            catch (Exception ex)
            {                                
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex) ;
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response) );
                myRepository.Close();
            }
            return response;            
        }
        #endregion
    }
}
