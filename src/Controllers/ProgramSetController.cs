/*
 * Serves a paged, keyword-filtered list of program set records to authorized callers through Web
 * API. Each GetLists call builds its own repository on the controller's single EF context, passing
 * the login user name, repository name and action name. It then checks the batch permission,
 * composes a LinqKit predicate and hands paging, the filter and sort direction to the repository's
 * QueryAsync. Every exit serializes the response into the log through WriteNLog and closes the
 * repository. Failures are logged at Error level and a successful result at Warn level.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using LandeTo.Responses;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using LinqKit;
using System.Linq.Expressions;

namespace LandeTo.Controllers
{
    [Authorize]
    public class ProgramSetController : BaseApiController
    {
        /// <summary>
        /// Assigned anew in each GetLists call rather than in the constructor, because its
        /// constructor takes the login name and action name known only inside the request.
        /// </summary>
        private SBPBatchSettingData.Repository.ProgramSetRepository myRepository;
        private SBPBatchSettingData.Models.CommSBPEntities drarovioDbContext;
        private string loginUserName;
        private string repository_name = "ProgramSet";
        private string Controller = "ProgramSet";
        public ProgramSetController()
        {            
            // One context per controller instance; every repository created in GetLists is built
            // on it.
            drarovioDbContext = new SBPBatchSettingData.Models.CommSBPEntities();

        }
        
        /// <summary>
        /// 取得資料集合
        /// </summary>
        /// <param name="keyword"></param>
        /// <param name="pageSize">每頁顯示筆數</param>
        /// <param name="pageNumber">目前頁次，第一頁為: 0</param>
        /// <param name="order_type">排序類型, true:遞增排序；false:遞減排序</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.program_setViewModel>> GetLists(string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ProgramSetRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<SBPBatchSettingData.ViewModel.program_setViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {

                // A denied call still logs and closes the repository before returning, so this
                // early exit, like every other path, ends with Close.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both starters begin as match-all, so with no keyword var_predicate adds no
                // condition. LinqKit uses a starter's default only until the first And or Or, so
                // the first Or on wherePredicateOR replaces the true rather than being OR-ed with
                // it.
                var var_predicate = PredicateBuilder.New<SBPBatchSettingData.ViewModel.program_setViewModel>(true);
                var wherePredicateOR = PredicateBuilder.New<SBPBatchSettingData.ViewModel.program_setViewModel>(true);
                if (!string.IsNullOrEmpty(keyword))
                {
                    wherePredicateOR = wherePredicateOR.Or(p => p.ssis_program_set_no.Contains(keyword));
                    wherePredicateOR = wherePredicateOR.Or(p => p.ssis_program_set_desc.Contains(keyword));
                    wherePredicateOR = wherePredicateOR.Or(p => p.program_no.Contains(keyword));
                    // For keyword A1 the filter becomes ssis_program_set_no contains A1 OR
                    // ssis_program_set_desc contains A1 OR program_no contains A1.
                    var_predicate = var_predicate.And(wherePredicateOR);
                }

                

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, var_predicate, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Read only after QueryAsync has run. PageRows counts the rows actually returned,
                // so on a last partial page it is smaller than TotalRows minus earlier pages would
                // suggest only by what remains.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count(); ;

                // A zero total gives the no-data message with DidError still false, so an empty
                // result is reported as success.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",
                    response.TotalRows,
                    response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }



            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("查詢失敗");
                WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // Close runs here because DidError is now true and the success block below is
                // skipped, so each path closes the repository once.
                myRepository.Close();
            }

            // Reached with DidError false only when the query succeeded; the other exits have
            // already logged and closed.
            if (!response.DidError)
            {
                WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
