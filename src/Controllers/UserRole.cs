/*
 * Serves authorized Web API endpoints for user-to-role assignments, each identified by a userName
 * and roleName pair, through a UserRoleRepository the controller builds itself. Reads require
 * Auth.CanAuth and writes require Auth.CanEditAuth; a refusal returns an error response before the
 * repository is used. Each action builds LinqKit predicates, calls the repository, and copies its
 * DidError, ErrorMessage and Message into a ListModelResponse or SingleModelResponse, while
 * exceptions in the try block become error responses. A single insert refuses a pair that already
 * exists, while the AddList route sends a whole collection to the repository in one save.
 */
using Newtonsoft.Json.Linq;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using NLog;
using System.ComponentModel.DataAnnotations;
namespace LandeTo.Controllers
{
#region 角色
    [Authorize]
    public class UserRoleController : ApiController
    {
        /// <summary>
        /// Built with no arguments, so unlike UserController no context is created or passed in
        /// here; Web API's per-request controller gives each request its own repository.
        /// </summary>
        private UserRoleRepository myRepository;


        public UserRoleController()
        {

            myRepository = new UserRoleRepository();

        }

        /// <summary>
        /// userName and roleName filter by exact match and keyword by substring on either name, all
        /// ANDed: userName "amy" with keyword "adm" selects rows whose userName is "amy" and whose
        /// roleName or userName contains "adm".
        /// </summary>
        [HttpGet]
        public ListModelResponse<user_roleViewModel> GetLists(string userName = "", string roleName = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {


            var result = new ListModelResponse<user_roleViewModel>();
            try
            {


                if (!Auth.CanAuth())
                {
                    result.DidError = true;
                    result.ErrorMessage = "無權限執行";
                    result.Message = String.Format("執行失敗");
                    return result;


                }



                result.PageSize = pageSize;
                result.PageNumber = pageNumber;
                // Starting from true means that with no filters supplied every assignment is
                // selected.
                var predicate = LinqKit.PredicateBuilder.New<user_roleViewModel>(true);

                if (!string.IsNullOrEmpty(userName))
                {
                    predicate = predicate.And(p => p.userName == userName);
                }
                if (!string.IsNullOrEmpty(roleName))
                {
                    predicate = predicate.And(p => p.roleName == roleName);
                }


                if (!string.IsNullOrEmpty(keyword))
                {
                    predicate = predicate.And(p => p.roleName.Contains(keyword) || p.userName.Contains(keyword));
                }
                // order_type goes to Query unchanged, while pageSize and pageNumber are also
                // echoed into the response before the query.
                result.Model = myRepository.Query(pageSize, pageNumber, predicate, order_type);

                // Repository failures are read from DidError before Model is counted.
                if (myRepository.DidError)
                {
                    result.DidError = true;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    return result;

                }
                result.TotalRows = myRepository.GetTotalRows();
                result.PageRows = result.Model.Count();
                // The message follows GetTotalRows: with a total of 12 and an empty returned page
                // it reads "Total of records: 12,current of records:0".
                if (myRepository.GetTotalRows() > 0)
                {
                    result.Message = String.Format("Total of records: {0},current of records:{1}", result.TotalRows, result.PageRows);

                }
                else
                {
                    result.Message = String.Format("查詢無資料");
                }






            }
            catch (Exception ex)
            {
                result.DidError = true;
                result.ErrorMessage = SBPUTIL.util.GetException(ex);
                result.Message = String.Format("查詢失敗");

            }


            return result;


        }

        /// <summary>
        /// An assignment is identified by the pair, so both names must match exactly; the predicate
        /// is built before the permission check.
        /// </summary>
        [HttpGet]
        public SingleModelResponse<user_roleViewModel> Get(string userName, string roleName)
        {
            var result = new SingleModelResponse<user_roleViewModel>();
            var predicate = LinqKit.PredicateBuilder.New<user_roleViewModel>(true);

            predicate = predicate.And(p => p.userName == userName);
            predicate = predicate.And(p => p.roleName == roleName);

            try
            {
                if (!Auth.CanAuth())
                {
                    result.DidError = true;
                    result.ErrorMessage = "無權限執行";
                    result.Message = String.Format("執行失敗");
                    return result;


                }

                result.Model = myRepository.SingleOrDefault(predicate);

                if (myRepository.DidError)
                {
                    result.DidError = true;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    return result;

                }

                result.DidError = false;
                result.ErrorMessage = "";

                // Success and no-data messages depend on GetTotalRows, not on whether Model was
                // found.
                if (myRepository.GetTotalRows() > 0)
                {
                    result.Message = String.Format("查詢成功");

                }
                else
                {
                    result.Message = String.Format("查詢無資料");
                }



            }
            catch (Exception ex)
            {
                // The catch returns the repository's last Message rather than a fixed text, so the
                // text depends on what the repository set before the exception.
                result.DidError = true;
                result.ErrorMessage = SBPUTIL.util.GetException(ex);
                result.Message = myRepository.Message;

            }


            return result;


        }

        [HttpPost]
        public async Task<SingleModelResponse<user_roleViewModel>> Insert(user_roleViewModel entity)
        {
            var response = new SingleModelResponse<user_roleViewModel>();


            try
            {
                if (!Auth.CanEditAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    return response;


                }

                // The parameter is typed user_roleViewModel, so only a null body fails this test.
                if (entity is user_roleViewModel)
                {
                    var predicate = LinqKit.PredicateBuilder.New<user_roleViewModel>(true);

                     predicate = predicate.And(p => p.userName == entity.userName);
                    predicate = predicate.And(p => p.roleName == entity.roleName);
                    // Duplicate check by both names: an existing pair sets the repository's error
                    // fields and skips InsertAsync, so a second post of a pair already stored is
                    // refused.
                    if (myRepository.SingleOrDefault(predicate) !=null)
                    {
                        myRepository.DidError = true;
                        myRepository.ErrorMessage = String.Format("{0}-{1}資料已存在無法新增", entity.userName, entity.roleName);
                    }
                    else
                    {
                        await myRepository.InsertAsync(entity);

                        // The save text names both keys of the new assignment.
                        await myRepository.SaveAsync(String.Format("新增{0}-{1}", entity.userName, entity.roleName));
                    }
                    
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查資料來源格式不正確";

                }

                if (!myRepository.DidError)

                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;
                    return response;
                }

                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("新增失敗");


            }

            return response;

        }

        /// <summary>
        /// Reached through api/UserRole/AddList; the whole collection goes to one InsertAsync and
        /// one SaveAsync, with no per-item duplicate check in this controller.
        /// </summary>
        [HttpPost]
        [Route("api/UserRole/AddList")]
        public async Task<SingleModelResponse<string>> Insert(IEnumerable<user_roleViewModel> entity)
        {
            var response = new SingleModelResponse<string>();


            try
            {
                if (!Auth.CanEditAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    return response;


                }

                // Only a null body is rejected here; an empty collection is passed to the
                // repository as it is.
                if (entity != null)
                {



                    await myRepository.InsertAsync(entity);

                    await myRepository.SaveAsync(String.Format("新增"));


                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查資料來源格式不正確";

                }

                if (!myRepository.DidError)

                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // On success Model is an empty string, so the inserted items are not echoed
                    // back.
                    response.Model = "";
                    return response;
                }

                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("新增失敗");


            }

            return response;

        }


        [HttpDelete]
        public async Task<SingleModelResponse<user_roleViewModel>> Delete(string userName,string roleName)
        {
            var response = new SingleModelResponse<user_roleViewModel>();
            var predicate = LinqKit.PredicateBuilder.New<user_roleViewModel>(true);

            predicate = predicate.And(p => p.userName == userName);
            predicate = predicate.And(p => p.roleName == roleName);
          
            try
            {
                if (!Auth.CanEditAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    return response;


                }
                // The assignment is fetched by both names first because DeleteAsync is given the
                // entity object.
                var entity = myRepository.SingleOrDefault(predicate);
                if (entity != null)

                {
                    await myRepository.DeleteAsync(entity);

                    await myRepository.SaveAsync(String.Format("刪除{0}-{1}", userName,roleName));

                }
                else
                {
                    // A missing pair counts as success with a null Model, so repeating a delete
                    // returns DidError false rather than an error.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)

                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;
                    return response;
                }

                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                // The failure text joins the two names with a dot, while the save text above uses
                // a dash.
                response.Message = String.Format("刪除{0}.{1}失敗",userName,roleName);


            }

            return response;

        }

    }
#endregion
}
