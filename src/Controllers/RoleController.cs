/*
 * Serves Web API endpoints that list, fetch, add and remove roles, where each role is a plain
 * string, by forwarding to one RoleRepository that the constructor creates. Every action builds
 * its response object and first checks Auth: CanAuth for reads, CanEditAuth for writes. If that
 * check fails, it returns an error response at once. After each repository call, the repository's
 * DidError, ErrorMessage and Message are copied into the response, so those flags must be read
 * right after the call they describe. Any exception is caught and returned as an error response
 * carrying the text from util.GetException.
 */
using LinqKit;
using SBPBatchSettingData.Repository;
using System;
using System.Linq;
using System.Threading.Tasks;
using SBPUTIL;
using System.Web.Http;
using LandeTo.Responses;

namespace LandeTo.Controllers
{
    [Authorize]
    public class RoleController : ApiController
    {
        /// <summary>
        /// One repository serves every action of this controller instance, and its DidError and
        /// Message from the last call decide what each action reports.
        /// </summary>
        private RoleRepository myRepository = null;
        public RoleController()
        {
            myRepository = new RoleRepository();
        }
        //GET:/api/Role
        [HttpGet]
        public async Task<ListModelResponse<string>> GetLists(string keyword="",string permission_no = "", string userName = "", int pageSize = 0, int pageNumber = 0 , bool order_type = true)
        {
            ListModelResponse<string> response = new ListModelResponse<string>();

            try
            {
                if (!Auth.CanAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                // Paging values are echoed back as given, and zero for both is passed on to
                // QueryAsync unchanged, so the repository decides what a zero page size means.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starts an empty LinqKit predicate; with no keyword no condition is added and the
                // predicate reaches the repository as built here.
                var predicate = PredicateBuilder.New<string>();
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Substring match on the role string, for example keyword "AD" keeps both
                    // "ADMIN" and "READ".
                    predicate = predicate.And(p =>  p.Contains(keyword));
                }



                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, permission_no,userName , order_type);
                                          
                
                // Checked before TotalRows and Model.Count() are read, so a failed query returns
                // the repository's error instead of counting its result.
                if(myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // TotalRows is the count the repository reports for the whole query, while
                // PageRows is the size of the returned page, so the message may read "Total of
                // records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A zero total gives a no-data message instead of the counts, and DidError stays
                // false, so an empty result is reported as success.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
            }

            return response;

        }
        //GET:/api/Role?id=S001
        [HttpGet]
        public SingleModelResponse<string> Get(string id)
        {
            SingleModelResponse<string> response = new SingleModelResponse<string>();

            // Exact-equality predicate, so only a role whose string equals id matches.
            var predicate = PredicateBuilder.New<string>();
            predicate = predicate.And(p => p == id);

            try
            {
                if (!Auth.CanAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                response.Model = myRepository.SingleOrDefault(predicate);
 
                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }               
                response.DidError = false;
                response.ErrorMessage = "";
                // The success or no-data message is chosen from GetTotalRows, not from whether
                // Model came back null.
                if(myRepository.GetTotalRows() > 0 )
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }

                
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢{0}失敗", id);
            }

            return response;

        }
        //POST: /api/Role?id=S001
        [HttpPost]        
        public async Task<SingleModelResponse<string>> Insert(string id)
        {
            SingleModelResponse<string> response = new SingleModelResponse<string>();

            try
            {
                if (!Auth.CanEditAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                // A null or empty id is recorded as a failure on the repository itself, so the
                // shared check below reports it the same way as a repository error.
                if(!string.IsNullOrEmpty(id))
                {
                    await myRepository.InsertAsnys(id);
                    // The insert is only persisted by SaveAsync, which is given the operation
                    // text, and the response message is then taken from the repository.
                    await myRepository.SaveAsync(string.Format("新增{0}", id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查資料來源格式不正確";
                }                
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = id;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("新增失敗");
            }

            return response;

        }
        //DELETE: /api/Role?id=S001
        [HttpDelete]
        public async Task<SingleModelResponse<string>> Delete(string id)
        {
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            var predicate = PredicateBuilder.New<string>();
            predicate = predicate.And(p => p == id);


            try
            {
                if (!Auth.CanEditAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                // Looks the role up first, so DeleteAsync is called only with an existing role
                // string and a missing one takes the else branch.
                string entity = myRepository.SingleOrDefault(predicate);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing role is not an error: DidError is set false and the response
                    // carries the not-found message with a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Returns the deleted role string, or null when nothing matched, so the caller
                    // sees what was removed.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("刪除{0}失敗", id);
            }

            return response;

        }
    }
}
