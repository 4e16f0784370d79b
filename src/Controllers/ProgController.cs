/*
 * Offers read-only endpoints over database object views: a list of object types, a filtered and
 * paged list of objects, and the SQL text of one named object. A single repository is built in the
 * constructor from a new context and used by all three actions. There is no logging or Close call.
 * Failures are caught and reported as DidError, with the text from util.GetException and a fixed
 * failure message. GetTypeLists runs without a permission check, while the other two actions first
 * require Auth.CanTable.
 */
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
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
    /// IBS-Prog Api controller
    /// </summary>
    [Authorize]
    public class ProgController : ApiController
    {
        /// <summary>
        /// Created once per controller instance in the constructor and shared by every action on
        /// that instance.
        /// </summary>
        ProgRepository myRepository;
        /// <summary>
        /// Constructor
        /// </summary>
        public ProgController()
        {
            CommSBPEntities entities = new CommSBPEntities();
            myRepository = new ProgRepository(entities);
        }

        [HttpGet]
        [Route("api/Prog/type")]
        public async Task<ListModelResponse<vw_object_type_list_ext>> GetTypeLists(int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            var response = new ListModelResponse<vw_object_type_list_ext>();
            try
            {
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // An always-true predicate with nothing added, so every type row is returned. Only
                // paging and order_type shape the result.
                var PredBuilder = LinqKit.PredicateBuilder.New<vw_object_type_list_ext>(true);
                
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, PredBuilder, order_type);
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message chosen depends on the repository's total count. An empty result
                // still has DidError false.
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }
            return response;
        }

        [HttpGet]
        public async Task<ListModelResponse<vw_object_list_ext>> GetLists(string pschemaname = "", string pname = "", string type = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            var response = new ListModelResponse<vw_object_list_ext>();
            try
            {
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                var PredBuilder = LinqKit.PredicateBuilder.New<vw_object_list_ext>(true);

                // Filters are ANDed, and only non-empty arguments take part. For example, pname
                // "c" with keyword "k" matches rows whose name or object_desc contains "c" and
                // whose create_sql contains "k".
                if (!string.IsNullOrEmpty(pschemaname))
                {
                    PredBuilder = PredBuilder.And(p => (p.schemaname == pschemaname));
                }
                if (!string.IsNullOrEmpty(pname))
                {
                    PredBuilder = PredBuilder.And(p => (p.name.Contains(pname) || p.object_desc.Contains(pname)));
                }
                if (!string.IsNullOrEmpty(type))
                {
                    PredBuilder = PredBuilder.And(p => (p.type == type));
                }
                if (!string.IsNullOrEmpty(keyword))
                {
                    // keyword searches inside the stored create_sql text, not the object name.
                    PredBuilder = PredBuilder.And(p => (p.create_sql.Contains(keyword)));
                }

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, PredBuilder, order_type);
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
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }
            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<string>> Get(string schemaname, string name)
        {
            var response = new SingleModelResponse<string>();
            try
            {
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                // The result is the object's SQL text as a string.
                response.Model = await myRepository.Get_sql_statementAsync(schemaname, name);

                response.DidError = false;
                response.ErrorMessage = "";
                // When the row count is zero, the failure message is set but DidError stays false,
                // so callers have to read Message to tell that nothing was found.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}.{1}成功",schemaname,name);
                }
                else
                {
                    response.Message = string.Format("查詢{0}.{1}失敗", schemaname, name);
                }


            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢{0}.{1}失敗", schemaname, name);
            }
            return response;
        }
    }

}
