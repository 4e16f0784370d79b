/*
 * Serves paged, filtered reads of audit-log rows for one schema and table over HTTP GET. The
 * action builds a LinqKit predicate from the query-string arguments and passes it, with the page
 * size, page number and order flag, to a repository created per request. It then copies the
 * repository's rows, total count and error state into a ListModelResponse. Every exit path closes
 * the repository and logs the serialized response.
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
using static LandeTo.Controllers.AuditLoggerController;

namespace LandeTo.Controllers
{
    [Authorize]
    public class AuditLoggerController : BaseApiController
    {
        /// <summary>
        /// Assigned on each request rather than in the constructor, because it needs the login name
        /// and the action name, which are known only inside the action.
        /// </summary>
        AuditLoggerRepository myRepository;
        CommSBPEntities sbpDbContext;
        /// <summary>
        /// Kept as a field so the owner filter lambda reads the name resolved for the current
        /// request.
        /// </summary>
        string loginUserName;
        string repository_name = "AuditLogger";
        string Controller = "AuditLogger";


        public AuditLoggerController()
        {
            // The context is created per controller instance and handed to the repository; the
            // repository's Close is called on every exit path of the action.
            sbpDbContext = new CommSBPEntities();

        }


       
        /// <summary>
        /// Only schemaname and tablename are required. A keyword starting with "=" asks for exact
        /// matches, otherwise substring matches are used. pageSize and pageNumber are passed
        /// through to the repository unchanged, so their handling of 0 depends on QueryAsync.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<audit_loggerViewModel>> GetListsAsync(string schemaname , string tablename , string keyword ="" , int pageSize = 0 , int pageNumber = 0 , bool order_type = true)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            // Created before the try block so the catch handler can always call Close on it.
            myRepository = new AuditLoggerRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<audit_loggerViewModel> response = new ListModelResponse<audit_loggerViewModel>();
            response.Controller = Controller;
            response.Action = action;
            

            try
            {
                //權限檢查
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }



                bool equal_flag = false ;

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both builders start as true. In LinqKit the first And or Or replaces that
                // starting value, so the search group does not stay a blanket match.
                var predicate_query = PredicateBuilder.New<audit_loggerViewModel>(true);
                var predicate_search = PredicateBuilder.New<audit_loggerViewModel>(true);


                predicate_query = predicate_query.And(p => p.schemaname ==  schemaname);
                predicate_query = predicate_query.And(p => p.tablename ==  tablename);

                // Owners see only rows they created; the lambda captures the loginUserName field
                // set above.
                if(Auth.IsOwner())
                {
                    predicate_query = predicate_query.And(p => p.creator == loginUserName);

                }


                if (!string.IsNullOrEmpty(keyword))
                {
                    // The "=" prefix is removed before any lambda is built, so the lambdas capture
                    // the stripped value. For example, "=abc" becomes "abc" with exact matching.
                    if (keyword.StartsWith("="))
                    {
                        equal_flag = true;
                        keyword = keyword.Substring(1);
                    }

                    // columnname is compared exactly in both modes. So keyword "ab" matches
                    // columnname "ab", or any of the five other fields containing "ab".
                    predicate_search = predicate_search.Or(p => p.columnname ==  keyword );

                    if (equal_flag)
                    {

                        predicate_search = predicate_search.Or(p => p.keyvalue ==  keyword );
                        predicate_search = predicate_search.Or(p => p.oldvalue ==  keyword );
                        predicate_search = predicate_search.Or(p => p.newvalue ==  keyword );
                        predicate_search = predicate_search.Or(p => p.audit_action_key ==  keyword );
                        predicate_search = predicate_search.Or(p => p.audit_action ==  keyword );

                    }
                    else
                    {
                        predicate_search = predicate_search.Or(p => p.keyvalue.Contains(keyword) );
                        predicate_search = predicate_search.Or(p => p.oldvalue.Contains(keyword) );
                        predicate_search = predicate_search.Or(p => p.newvalue.Contains(keyword) );
                        predicate_search = predicate_search.Or(p => p.audit_action_key.Contains(keyword) );
                        predicate_search = predicate_search.Or(p => p.audit_action.Contains(keyword) );

                    }

                    
                    // The OR group is ANDed onto the schema, table and owner conditions, so the
                    // keyword only narrows results.
                    predicate_query = predicate_query.And(predicate_search);
                }



                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate_query, order_type);

                // Repository failures surface through its DidError flag rather than an exception,
                // so this check returns early with the repository's messages.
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

                // The total count is read from the repository after the query; zero or below
                // selects the no-data message.
                if (myRepository.GetTotalRows() <= 0)
                    response.Message = string.Format("查詢無資料");

                else
                    response.Message = string.Format("Total of records: {0},current of records:{1}",
                        response.TotalRows, response.PageRows);
            }
            catch (Exception ex)
            {
                // DidError set here also keeps the success block below from running, so Close is
                // called only once on this path.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // A successful query is logged at Warn level with the full serialized response, rows
            // included.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }



    }
}
