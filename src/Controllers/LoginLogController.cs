/*
 * Serves paged, filtered reads of login-log rows over HTTP GET. The action combines an optional
 * creator filter and an optional keyword search into one LinqKit predicate. It passes that
 * predicate, with the paging and order arguments, to a repository created per request, then copies
 * rows, totals and error state into a ListModelResponse. The repository is closed and the
 * serialized response logged on every exit path.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using static LandeTo.Controllers.LoginLogController;

namespace LandeTo.Controllers
{
    [Authorize]
    public class LoginLogController : BaseApiController
    {
        /// <summary>
        /// Assigned inside the action because its constructor needs the login name and the action
        /// name.
        /// </summary>
        LoginLogRepository myRepository;
        CommSBPEntities sbpDbContext;
        string loginUserName;
        string repository_name = "LoginLog";
        string Controller = "LoginLog";


        public LoginLogController()
        {
            // The context is shared with the repository created in the action, and the repository
            // is closed before the action returns.
            sbpDbContext = new CommSBPEntities();

        }


       
        /// <summary>
        /// creator and keyword each switch from substring to exact matching when prefixed with "=".
        /// Empty values add no condition, so with no arguments only paging limits the result.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<login_logViewModel>> GetListsAsync(string creator = "", string keyword ="" , int pageSize = 0 , int pageNumber = 0 , bool order_type = true)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            // Created before the try block so the catch handler can always close it.
            myRepository = new LoginLogRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<login_logViewModel> response = new ListModelResponse<login_logViewModel>();
            response.Controller = Controller;
            response.Action = action;
            

            try
            {
                //權限檢查
                if (!Auth.CanAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The two flags are separate, so creator and keyword can use different match modes
                // in one call.
                bool equal_flag_keyword = false , equal_flag_creator = false ;

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                var predicate_query = PredicateBuilder.New<login_logViewModel>(true);
                var predicate_search = PredicateBuilder.New<login_logViewModel>(true);


                if(!string.IsNullOrEmpty(creator))
                {
                    if(creator.StartsWith("="))
                    {
                        equal_flag_creator = true;
                        // The prefix is stripped before the lambda captures creator. "=jdoe"
                        // therefore matches only "jdoe", while "jd" matches any creator containing
                        // "jd".
                        creator = creator.Substring(1);
                    }

                        if(equal_flag_creator)
                        {
                            predicate_query= predicate_query.And(p => p.creator == creator);
                        }
                        else
                        { 
                            predicate_query = predicate_query.And(p => p.creator.Contains(creator));
                        }
                }
                
                if (!string.IsNullOrEmpty(keyword))
                {
                    if (keyword.StartsWith("="))
                    {
                        equal_flag_keyword = true;
                        keyword = keyword.Substring(1);
                    }

                    // Exact mode compares client_ip, exec_status_key and user_agent for equality;
                    // substring mode uses Contains on the same three fields.
                    if (equal_flag_keyword)
                    {
                        predicate_search= predicate_search.Or(p => p.client_ip ==  keyword );
                        predicate_search = predicate_search.Or(p => p.exec_status_key == keyword );
                        predicate_search = predicate_search.Or(p => p.user_agent == keyword );

                    }
                    else
                    {
                        predicate_search = predicate_search.Or(p => p.client_ip.Contains(keyword) );
                        predicate_search = predicate_search.Or(p => p.exec_status_key.Contains(keyword) );
                        predicate_search = predicate_search.Or(p => p.user_agent.Contains(keyword) );


                    }

                    
                    // The starting true of predicate_search was replaced by the first Or. ANDing
                    // it here therefore requires at least one of the three fields to match.
                    predicate_query = predicate_query.And(predicate_search);
                }



                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate_query, order_type);

                // The repository reports failure through DidError, so a failed query returns early
                // with the repository's own messages.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A total of zero or less selects the no-data message; otherwise the message
                // reports the total and the rows on this page.
                if (myRepository.GetTotalRows() <= 0)
                    response.Message = string.Format("查詢無資料");

                else
                    response.Message = string.Format("Total of records: {0},current of records:{1}",
                        response.TotalRows, response.PageRows);
            }
            catch (Exception ex)
            {
                // DidError set here keeps the success block from running, so the repository is
                // closed once on this path.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                // A successful query is logged at Warn level with the whole serialized response.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }



    }
}
