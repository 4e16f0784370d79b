/*
 * Serves authorized Web API endpoints to list, read, create, update and delete user records
 * through a UserRepository built on a CommSBPEntities context that the controller creates. Reads
 * require Auth.CanAuth and writes require Auth.CanEditAuth, checked before any repository call.
 * Outcomes travel through the repository's DidError, ErrorMessage and Message properties, which
 * each action copies into a ListModelResponse or SingleModelResponse. Exceptions raised in an
 * action's try block are turned into error responses instead of escaping.
 */
using Newtonsoft.Json.Linq;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using NLog;
using System.ComponentModel.DataAnnotations;
namespace LandeTo.Controllers
{
    /// <summary>
    /// Carries a file name together with its content as a byte array, as two plain settable
    /// properties.
    /// </summary>
    public class FileRequestParameter
    {
        //參數宣告
        public string filename { get; set; }
        public byte[] binarydata { get; set; }
    }


    #region 用戶
    /// <summary>
    /// Authorize turns away unauthenticated requests before any action runs; the Auth checks inside
    /// each action then gate reading and editing separately.
    /// </summary>
    [Authorize]
    public class UserController : ApiController
    {
        private UserRepository myRepository;
        private CommSBPEntities sbpDbContext;


        /// <summary>
        /// Web API creates a controller for each request, so each request gets a fresh context and
        /// a repository bound to it, and error fields set during one request are not seen by
        /// another.
        /// </summary>
        public UserController()
        {
            sbpDbContext = new CommSBPEntities();

            myRepository = new UserRepository(sbpDbContext);

        }

        /// <summary>
        /// Only userName becomes a filter here, as a substring match; roleName and order_type are
        /// handed to Query unchanged, so their effect is decided by the repository.
        /// </summary>
        [HttpGet]
        public ListModelResponse<userViewModel> GetLists(string userName = "",string roleName="", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {


            var result = new ListModelResponse<userViewModel>();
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
                // New(true) starts from an always-true predicate, so an empty userName leaves
                // every user selected and each And only narrows it.
                var predicate = LinqKit.PredicateBuilder.New<userViewModel>(true);
                if (!string.IsNullOrEmpty(userName))
                {
                    predicate = predicate.And(p => p.userName.Contains(userName));
                }


                result.Model = myRepository.Query(pageSize, pageNumber, predicate, roleName, order_type);

                // Repository failures are read from DidError before Model is counted, and the
                // repository's own texts are returned.
                if (myRepository.DidError)
                {
                    result.DidError = true;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    return result;

                }
                result.TotalRows = myRepository.GetTotalRows();
                result.PageRows = result.Model.Count();
                // The message follows GetTotalRows, not PageRows: if TotalRows is 45 and the
                // returned page is empty, it reads "Total of records: 45,current of records:0".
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
        /// Matches userName exactly against id and takes the repository's SingleOrDefault result as
        /// Model.
        /// </summary>
        [HttpGet]
        public SingleModelResponse<userViewModel> Get(string id)
        {
            var result = new SingleModelResponse<userViewModel>();
            var predicate = LinqKit.PredicateBuilder.New<userViewModel>(true);

            predicate = predicate.And(p => p.userName == id);
          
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

                // The success or no-data message is chosen by GetTotalRows, not by whether Model
                // was found.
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
                result.DidError = true;
                result.ErrorMessage = SBPUTIL.util.GetException(ex);
                result.Message = String.Format("查詢{0}失敗",id);

            }


            return result;


        }

        [HttpPost]
        public async Task<SingleModelResponse<userViewModel>> Insert(userViewModel entity)
        {
            var response = new SingleModelResponse<userViewModel>();


            try
            {
                if (!Auth.CanEditAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    return response;


                }

                // The parameter is already typed userViewModel, so this test is false only for a
                // null body, which goes to the else branch as a format error.
                if (entity is userViewModel)
                {



                    await myRepository.InsertAsync(entity);

                    // SaveAsync is awaited only after InsertAsync completes and receives a text
                    // naming the new user.
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.userName));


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
                    // On success the submitted entity itself is echoed back as Model.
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

        [HttpPut]
        public async Task<SingleModelResponse<userViewModel>> Update(string id, userViewModel entity)
        {
            // Runs before the try block: the URL id overwrites any userName in the body, so the
            // entity given to UpdateAsync always carries the id from the route.
            entity.userName = id;
            var response = new SingleModelResponse<userViewModel>();

            try
            {
                if (!Auth.CanEditAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    return response;


                }


                await myRepository.UpdateAsync(entity);

                await myRepository.SaveAsync(String.Format("更新{0}", id));

                if (!myRepository.DidError)

                {
                    response.DidError = false;
                    // On success ErrorMessage is copied from the repository rather than cleared as
                    // Insert and Delete do.
                    response.ErrorMessage = myRepository.ErrorMessage; 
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
                response.Message = String.Format("更新{0}失敗", id);


            }

            return response;

        }



        [HttpDelete]
        public async Task<SingleModelResponse<userViewModel>> Delete(string id)
        {
            var response = new SingleModelResponse<userViewModel>();
            var predicate = LinqKit.PredicateBuilder.New<userViewModel>(true);

            predicate = predicate.And(p => p.userName == id);
          
            try
            {
                if (!Auth.CanEditAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    return response;


                }
                // The user is looked up first because DeleteAsync is given the entity object, not
                // the id.
                var entity = myRepository.SingleOrDefault(predicate);
                if (entity != null)

                {
                    await myRepository.DeleteAsync(entity);

                    await myRepository.SaveAsync(String.Format("刪除{0}", id));

                }
                else
                {
                    // A missing user is not an error: DidError is cleared, Message is set on the
                    // repository, and the response returns success with a null Model.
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
                response.Message = String.Format("刪除{0}失敗", id);


            }

            return response;

        }

    }
#endregion
}
