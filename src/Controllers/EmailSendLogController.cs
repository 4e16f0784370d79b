/*
 * Serves a paged, filtered list of email send-log rows through one GET action. It follows the same
 * sequence as the email attachment controller: build an EmailSendLogRepository over the
 * controller's database context, check CanEmail, run QueryAsync with a LinqKit predicate, and copy
 * the repository's error state and counts into a ListModelResponse. Errors are logged at Error
 * level and successes at Warn level, and the repository is closed on each exit the method handles.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Web.Http;
using LinqKit;
using LandeTo.Responses;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using Newtonsoft.Json;
using SBPUTIL;
using System.Web;

namespace LandeTo.Controllers
{
    [Authorize]
    public class EmailSendLogController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of the action, so its error state and row count belong to the
        /// current call.
        /// </summary>
        EmailSendLogRepository myRepository;
        CommSBPEntities sbpDbContext;
        string loginUserName;
        string repository_name = "EmailSendLog";
        string Controller = "EmailSendLog";

        public EmailSendLogController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        // GET api/<controller>
        [HttpGet]
        public async Task<ListModelResponse<email_send_logViewModel>> GetListsAsync(string exec_group = "", string exec_status_key = "", string email_id = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailSendLogRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<email_send_logViewModel> response = new ListModelResponse<email_send_logViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                #region 權限
                // A refusal logs, closes the repository and returns before any filter is built.
                if (!Auth.CanEmail())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                #endregion
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                var predicate = PredicateBuilder.New<email_send_logViewModel>(true);
                var predicate2 = PredicateBuilder.New<email_send_logViewModel>(true);
                
                // Each key filter is added only when its parameter is non-empty, so omitting all
                // three lists every row subject to the keyword, and passing exec_group "G1" alone
                // narrows the list to that group.
                if (!String.IsNullOrEmpty(exec_group))
                    predicate = predicate.And(p => p.exec_group == exec_group);
                if (!String.IsNullOrEmpty(exec_status_key))
                    predicate = predicate.And(p => p.exec_status_key == exec_status_key);
                if (!String.IsNullOrEmpty(email_id))
                    predicate = predicate.And(p => p.email_id == email_id);

                // The keyword matches either a send_status containing it or a send_status_key
                // equal to it; for "OK", a row with send_status "OK sent" or send_status_key "OK"
                // qualifies, and this OR group is ANDed with the key filters.
                if (!String.IsNullOrEmpty(keyword))
                {
                    predicate2 = predicate2.Or(p => p.send_status.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.send_status_key==(keyword));

                    predicate = predicate.And(predicate2);
                }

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

                // TotalRows is the repository's count, while PageRows is the number of items
                // returned for this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");
            }
            catch (Exception ex)
            {
                // An exception becomes an error response and closes the repository here, since the
                // close at the end runs only on success.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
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
