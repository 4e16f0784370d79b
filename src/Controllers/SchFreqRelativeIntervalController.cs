/*
 * Serves two authorized HTTP GET actions over sch_freq_relative_intervalViewModel records: a
 * filtered, paged list and a lookup of one record by its freq_relative_interval key. Each action
 * reads the login user name and builds a new SchFreqRelativeIntervalRepository on the controller's
 * shared context. It then checks Auth.CanSch() and hands a LinqKit predicate to the repository.
 * Results and failures come back inside a response envelope, not as HTTP errors. When the
 * repository reports a problem, its DidError, ErrorMessage and Message are copied into that
 * envelope.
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
    /// Every action needs an authenticated caller, and each action also checks the scheduling
    /// permission through Auth.CanSch().
    /// </summary>
    [Authorize]
    public class SchFreqRelativeIntervalController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of each action, so its DidError flag and row count reflect only
        /// the query made in that action.
        /// </summary>
        SchFreqRelativeIntervalRepository myRepository;
        /// <summary>
        /// One context per controller instance, shared by every repository that instance creates.
        /// </summary>
        CommSBPEntities drarovioDbContext;
        string loginUserName;
        /// <summary>
        /// Passed to the repository constructor together with the user name and an action label.
        /// </summary>
        string repository_name = "SchFreqRelativeInterval";

        public SchFreqRelativeIntervalController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        // GET: api/SchFreqRelativeInterval
        [System.Web.Http.HttpGet]
        public async Task<ListModelResponse<sch_freq_relative_intervalViewModel>> GetListsAsync(string freq_relative_interval_desc = "", int pageSize = 0, int pageNumber = 0)
        {
            loginUserName = GetLoginUserName();

            // Instantiate repository
            myRepository = new SchFreqRelativeIntervalRepository(drarovioDbContext, loginUserName, repository_name, "getInsertSQLAsync");

            ListModelResponse<sch_freq_relative_intervalViewModel> response = new ListModelResponse<sch_freq_relative_intervalViewModel>();

            try
            {
                // The permission check is inside the try, so an exception it throws is reported as
                // a query failure instead of escaping the action.
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting from true means that with no filter every row matches, and each
                // condition is ANDed onto it.
                var whereClause = PredicateBuilder.New<sch_freq_relative_intervalViewModel>(true);

                // A null or empty description adds no condition; for example "abc" turns the
                // predicate into true AND freq_relative_interval_desc contains "abc".
                if (!string.IsNullOrEmpty(freq_relative_interval_desc))
                {
                    whereClause = whereClause.And(p => p.freq_relative_interval_desc.Contains(freq_relative_interval_desc));
                }

                response.Model = await myRepository.QueryAsync(pageSize: pageSize, pageNumber: pageNumber, whereClause: whereClause);

                // The repository reports failures through flags, so they must be checked before
                // Model or the row count are used.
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

                // TotalRows counts all matches across pages, while PageRows counts only this page;
                // 42 matches with 10 returned gives "Total of records: 42,current of records:10".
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
                // Any exception, including one from the repository or from Count(), becomes an
                // error envelope that carries the formatted exception text.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }

            return response;
        }

        // GET: api/SchFreqRelativeInterval/5
        [System.Web.Http.HttpGet]
        public async Task<SingleModelResponse<sch_freq_relative_intervalViewModel>> getInsertSQLAsync(int id)
        {
            loginUserName = GetLoginUserName();

            // Instantiate repository
            myRepository = new SchFreqRelativeIntervalRepository(drarovioDbContext, loginUserName, repository_name, "getInsertSQLAsync");

            SingleModelResponse<sch_freq_relative_intervalViewModel> response = new SingleModelResponse<sch_freq_relative_intervalViewModel>();

            // The predicate is built before the try, so the handler covers only the permission
            // check and the repository call.
            var whereClause = PredicateBuilder.New<sch_freq_relative_intervalViewModel>(true);
            // The key is copied into a local that the lambda captures; id 5 yields the condition
            // freq_relative_interval == 5 and messages that include 5.
            int freq_relative_interval = id;
            whereClause = whereClause.And(p => p.freq_relative_interval == freq_relative_interval);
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

                // Set explicitly so that a lookup without a repository error always returns
                // DidError false and an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";

                // Whether the message reports success or no data depends on the repository's row
                // count, not on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", freq_relative_interval);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", freq_relative_interval);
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
