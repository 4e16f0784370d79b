/*
 * Serves read-only HTTP GET queries over error-message log records: one paged list and one lookup
 * by sequence number. Each action builds a fresh ErrMsgLogRepository from the controller's shared
 * CommSBPEntities context and the caller's login name, then checks Auth.CanViewLog and runs the
 * query. It copies either the repository's error state or its row counts into a response envelope,
 * logs that envelope as JSON through WriteNLog, and closes the repository before returning.
 * Failures inside the try block come back as DidError with a message instead of as thrown
 * exceptions.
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
    /// Every action requires an authenticated caller, and each action also checks the narrower
    /// view-log permission itself through Auth.CanViewLog.
    /// </summary>
    [Authorize]
    public class ErrMsgLogController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of each action, so it only holds the repository for the request
        /// in progress.
        /// </summary>
        private ErrMsgLogRepository myRepository;        
        /// <summary>
        /// Created once per controller instance and shared by every repository this controller
        /// builds.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        private string loginUserName;        
        /// <summary>
        /// These names go to the repository and into each response and log entry, so they identify
        /// this controller's output.
        /// </summary>
        private string repository_name = "ErrMsgLog";        
        private string Controller = "ErrMsgLog";


        public ErrMsgLogController()
        {
            this.drarovioDbContext = new CommSBPEntities();
        }

        #region GET LIST
        /// <summary>
        /// Returns one page of error-message log rows. Only job_step_log_seq is added to the
        /// predicate here. job_log_seq, ssis_job_no, job_loop_replace_desc, job_step_id and
        /// order_type go to QueryAsync as separate arguments, so that method decides how they
        /// filter and sort.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<err_msg_logViewModel>> GetListsAsync( long? job_log_seq = null  , long? job_step_log_seq = null, String job_step_id = "", string ssis_job_no = "", string job_loop_replace_desc = "", int pageSize = 0, int pageNumber = 0, bool order_type = false)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ErrMsgLogRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<err_msg_logViewModel> response = new ListModelResponse<err_msg_logViewModel>();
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

                // Starting from an always-true LinqKit predicate means it matches every row when
                // no filter is added, and each And only narrows it.
                var predicate = PredicateBuilder.New<err_msg_logViewModel>(true);

                if ( job_step_log_seq != null) 
                {    
                    predicate = predicate.And(p => p.job_step_log_seq == job_step_log_seq );
                }


                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, job_log_seq, ssis_job_no, job_loop_replace_desc, job_step_id, order_type);


                // The repository reports query errors through its own DidError flag rather than by
                // throwing, so this check copies its messages into the response.
                if (myRepository.DidError )
                {
                    response.DidError = true ;
                    response.ErrorMessage = myRepository.ErrorMessage ;
                    response.Message = myRepository.Message ;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count for the whole query, while PageRows counts
                // only the returned page. If 10 rows of 45 matches come back, the message reads
                // "Total of records: 45,current of records:10".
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
                // Setting DidError here keeps the success block below from logging and closing the
                // repository a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex) ;
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Successful calls are logged at Warn level with the whole serialized response.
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
        /// Looks up one error-message log row whose err_msg_seq equals id. A missing row is not
        /// treated as an error: DidError stays false and the message reports no data for that id.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<err_msg_logViewModel>> GetAsync(long id )
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ErrMsgLogRepository( drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<err_msg_logViewModel> response = new SingleModelResponse<err_msg_logViewModel>();            
            response.Controller = Controller;
            response.Action = action;                                            

            var predicate = PredicateBuilder.New<err_msg_logViewModel>(true);         
            predicate = predicate.And(p => p.err_msg_seq == id);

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

                // Cleared explicitly so that a successful response carries an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";

                // Found versus not found is judged by the repository's row count after the lookup,
                // not by whether Model is null.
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
