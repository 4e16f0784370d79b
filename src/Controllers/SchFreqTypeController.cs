/*
 * Serves two authorized HTTP GET actions over sch_freq_typeViewModel records: a paged list
 * filtered by description and a lookup by the freq_type key. Each action resolves the login user
 * and builds a new SchFreqTypeRepository on the controller's context. It then checks Auth.CanSch()
 * and queries through a LinqKit predicate. Repository errors and caught exceptions are turned into
 * fields of a ListModelResponse or SingleModelResponse, so callers must inspect DidError and
 * cannot rely on the HTTP status.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using NLog;
using LinqKit;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authentication is enforced for the whole controller, and each action adds its own
    /// Auth.CanSch() permission check.
    /// </summary>
    [Authorize]
    public class SchFreqTypeController : BaseApiController
    {
        /// <summary>
        /// A new repository is assigned in each action, so its error state and total row count come
        /// from that action's query alone.
        /// </summary>
        SchFreqTypeRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository built here.
        /// </summary>
        CommSBPEntities drarovioDbContext;
        string loginUserName;
        string repository_name = "SchFreqType";

        public SchFreqTypeController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        // GET: api/SchFreqType
        [System.Web.Http.HttpGet]
        public async Task<ListModelResponse<sch_freq_typeViewModel>> GetListsAsync(string freq_type_desc = "", int pageSize = 0, int pageNumber = 0)
        {
            loginUserName = GetLoginUserName();

            // Instantiate repository
            myRepository = new SchFreqTypeRepository(drarovioDbContext, loginUserName, repository_name, "GetListsAsync");

            ListModelResponse<sch_freq_typeViewModel> response = new ListModelResponse<sch_freq_typeViewModel>();
            try
            {
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // A predicate seeded with true matches everything, so the list is unfiltered
                // unless the description adds a condition.
                var whereClause = PredicateBuilder.New<sch_freq_typeViewModel>(true);

                // An empty or null freq_type_desc leaves the predicate unchanged; "abc" adds a
                // condition that the description contains "abc".
                if (!string.IsNullOrEmpty(freq_type_desc))
                {
                    whereClause = whereClause.And(p => p.freq_type_desc.Contains(freq_type_desc));
                }

                response.Model = await myRepository.QueryAsync(pageSize: pageSize, pageNumber: pageNumber, whereClause: whereClause);

                // On a repository error the action stops here, so TotalRows and PageRows stay
                // unset in the returned envelope.
                if (myRepository.DidError)
                {
                    response.DidError = myRepository.DidError;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // 搜尋所有符合條件的數目
                response.TotalRows = myRepository.GetTotalRows();

                // 搜尋此頁的項目數
                response.PageRows = response.Model.Count();

                // With 42 matching rows and 10 on this page the message reads "Total of records:
                // 42,current of records:10"; with zero matches the no-data message is used.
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
                // Exceptions from the repository call or from counting Model end up here as an
                // error envelope with the formatted exception text.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }

            return response;
        }

        // GET: api/SchFreqType/5
        [System.Web.Http.HttpGet]
        public async Task<SingleModelResponse<sch_freq_typeViewModel>> GetAsync(int id)
        {
            loginUserName = GetLoginUserName();

            // Instantiate repository
            myRepository = new SchFreqTypeRepository(drarovioDbContext, loginUserName, repository_name, "GetAsync");

            SingleModelResponse <sch_freq_typeViewModel> response = new SingleModelResponse<sch_freq_typeViewModel>();

            // The predicate is built outside the try, so only the permission check and the
            // repository call are covered by the catch.
            var whereClause = PredicateBuilder.New<sch_freq_typeViewModel>(true);
            // The route id is copied to a local that the lambda captures; id 3 gives the condition
            // freq_type == 3 and messages that include 3.
            int freq_type = id;

            whereClause = whereClause.And(p => p.freq_type == freq_type);
            try
            {
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                response.Model = await myRepository.SingleOrDefaultAsync(whereClause: whereClause);

                if (myRepository.DidError)
                {
                    response.DidError = myRepository.DidError;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // Reset explicitly so a lookup without a repository error carries DidError false
                // and an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";

                // The repository's row count, not the Model value, decides between the success and
                // no-data messages.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功",freq_type);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料",freq_type);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }

            return response;
        }
    }
}
