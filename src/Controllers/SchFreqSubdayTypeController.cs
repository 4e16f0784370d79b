/*
 * A Web API controller that serves read-only lookups of sch_freq_subday_type records, either as a
 * list filtered by description or as a single record looked up by its numeric key. Each action
 * reads the caller's login name and builds a fresh repository on the controller's shared database
 * context. It then checks Auth.CanSch, builds a LinqKit predicate and hands it to the repository.
 * Finally it copies either the repository's DidError, ErrorMessage and Message or its row counts
 * into a response envelope. Any exception is caught and returned as an error response instead of
 * propagating.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using LinqKit;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authenticated callers are required before any action runs; the Auth.CanSch test inside each
    /// action is a second check.
    /// </summary>
    [Authorize]
    public class SchFreqSubdayTypeController : BaseApiController
    {
        /// <summary>
        /// Rebuilt in every action with the caller's name and the action name, so this field only
        /// ever refers to the current request's repository.
        /// </summary>
        private SchFreqSubdayTypeRepository myRepository;
        /// <summary>
        /// Created once per controller instance in the constructor and handed to every repository
        /// this controller builds.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        private string loginUserName;
        /// <summary>
        /// Passed to each repository together with the action name.
        /// </summary>
        private string repository_name = "SchFreqSubdayType";

        public SchFreqSubdayTypeController()
        {

            drarovioDbContext = new CommSBPEntities();
        }

        // GET: api/Lists
        [HttpGet]
        public async Task<ListModelResponse<sch_freq_subday_typeViewModel>> GetListsAsync(string freq_subday_type_desc = "", int pageSize = 0, int pageNumber = 0)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new SchFreqSubdayTypeRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<sch_freq_subday_typeViewModel>();

            try
            {
                // The permission test sits inside the try, so an exception thrown by Auth is also
                // turned into an error response.
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                // Echoed back exactly as received; the defaults of 0 go unchanged to QueryAsync,
                // which decides what they mean.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // LinqKit's starter with a true default means an empty description adds no clause,
                // so every row matches; the first And replaces the default rather than combining
                // with it.
                var filter = PredicateBuilder.New<sch_freq_subday_typeViewModel>(true);
                if (!string.IsNullOrEmpty(freq_subday_type_desc))
                {
                    // Substring match on the description.
                    filter = filter.And(p => p.freq_subday_type_desc.Contains(freq_subday_type_desc));
                }

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);
                // The repository signals failure through its DidError flag instead of throwing, so
                // the flag has to be read after the call.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                // TotalRows comes from the repository, while PageRows counts only the items in the
                // returned Model; the two differ when the query is paged.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message depends on the repository's total, not on the page, so a page past
                // the end still reports the overall total.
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
                response.DidError = true;
                // util.GetException turns the exception into the error text sent back to the
                // caller.
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }
            return response;
        }

        // GET: api/Class/{id}
        [HttpGet]
        public async Task<SingleModelResponse<sch_freq_subday_typeViewModel>> GetAsync(int id)
        {
            loginUserName = GetLoginUserName();
            myRepository = new SchFreqSubdayTypeRepository(drarovioDbContext, loginUserName, repository_name, "GetAsync");
            var response = new SingleModelResponse<sch_freq_subday_typeViewModel>();

            var filter = PredicateBuilder.New<sch_freq_subday_typeViewModel>(true);
            // Matches on the numeric freq_subday_type key.
            filter = filter.And(p => p.freq_subday_type == id);

            try
            {
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // The success message is chosen from the repository's row total, not from whether
                // Model is null.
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }
            return response;

        }

    }
}
