/*
 * Serves menu records over Web API: a keyword-filtered paged list, one record by menu_no, a full
 * update, a partial patch, an insert, a delete, and two endpoints that ask the repository for
 * generated insert or update SQL text for one menu_no. Each action reads the login user name,
 * builds a new MenuRepository over the controller's one CommSBPEntities context with that user,
 * the fixed name "Menu" and the action's own name, and then calls it. After each repository call
 * the action copies the repository's DidError, ErrorMessage and Message into a ListModelResponse
 * or SingleModelResponse, so those values must be read only after the call they describe. Most
 * actions catch exceptions and turn them into an error response carrying util.GetException text.
 */
using LinqKit;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action here requires an authenticated caller.
    /// </summary>
    [Authorize]
    public class MenuController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it only reflects the most recent action's
        /// repository and its error state.
        /// </summary>
        MenuRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to every repository this controller
        /// builds, so all of them work on the same context.
        /// </summary>
        CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action before the repository is
        /// constructed with it.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed unchanged into every MenuRepository together with the calling action's name.
        /// </summary>
        string repository_name = "Menu";

        public MenuController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns a page of menus; page_name and order_type are passed straight to the repository,
        /// while pageSize and pageNumber are also echoed back in the response.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<menuViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0, string page_name = "", bool order_type = true)
        {
            loginUserName = GetLoginUserName();
            myRepository = new MenuRepository(drarovioDbContext, loginUserName, repository_name, "GetListsAsync");
            ListModelResponse<menuViewModel> response = new ListModelResponse<menuViewModel>();
            try
            {
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // With LinqKit, a starter created with true matches every row until the first
                // condition is added, at which point that condition replaces the default.
                var filter = PredicateBuilder.New<menuViewModel>(true);
                // An empty or null keyword leaves the filter matching all rows; otherwise a row
                // matches when menu_no or menu_desc contains the keyword.
                if (!String.IsNullOrEmpty(keyword))
                {
                    filter = filter.Or(p => p.menu_no.Contains(keyword));
                    filter = filter.Or( p => p.menu_desc.Contains(keyword));
                }

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, page_name, order_type);
                // The error flags come from the QueryAsync call just made, so this check must
                // follow it.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    return response;
                }
                // TotalRows is the repository's full match count, while PageRows counts only the
                // rows returned; for example, if 45 rows match and 10 come back, the message reads
                // "Total of records: 45,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A zero total selects the no-data message instead of the counts.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from QueryAsync or from counting the model, ends
                // here with the exception text and a generic failure message.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
            }
            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<menuViewModel>> GetAsync(string id)
        {
            loginUserName = GetLoginUserName();
            myRepository = new MenuRepository(drarovioDbContext, loginUserName, repository_name, "GetAsync");
            SingleModelResponse<menuViewModel> response = new SingleModelResponse<menuViewModel>();

            // The key is copied into a local so the lambda compares menu_no with the route id.
            var filter = PredicateBuilder.New<menuViewModel>(true);
            string menu_no = id;
            filter = filter.And(p => p.menu_no == menu_no);
            try
            {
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
                // Success versus no-data is decided by the repository's row count after
                // SingleOrDefaultAsync, not by testing Model for null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", menu_no);
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", menu_no);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
            }
            return response;
        }

        [HttpPut]
        // call this another name besides Update due to OData function call shares same name as HttpPut
        public async Task<SingleModelResponse<menuViewModel>> UpdateAsync(String id, menuViewModel entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new MenuRepository(drarovioDbContext, loginUserName, repository_name, "UpdateAsync");
            string menu_no = id;

            // The route id overwrites whatever key the body carried, so the record updated is
            // always the one named in the URL.
            entity.menu_no = menu_no;

            SingleModelResponse<menuViewModel> response = new SingleModelResponse<menuViewModel>();

            try
            {
                // Update only stages the change; SaveAsync commits it, and its text labels the
                // operation with the key.
                myRepository.Update(entity);
                await myRepository.SaveAsync(String.Format("更新{0}", menu_no));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as it was sent, not re-read from storage.
                    response.Model = entity;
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新{0}失敗", menu_no);
            }

            return response;
        }

        /// <summary>
        /// Applies only the properties present in the Delta to the stored record, so omitted fields
        /// keep their current values.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<menuViewModel>> PatchAsync(String id, Delta<menuViewModel> entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new MenuRepository(drarovioDbContext, loginUserName, repository_name, "PatchAsync");
            SingleModelResponse<menuViewModel> response = new SingleModelResponse<menuViewModel>();

            var filter = PredicateBuilder.New<menuViewModel>(true);
            string menu_no = id;
            filter = filter.And(p => p.menu_no == menu_no);


            menuViewModel data = null;
            try
            {
                // The existing row must be loaded first because Patch copies the changed
                // properties onto this object.
                data = await myRepository.SingleOrDefaultAsync(filter);

                if (data != null)
                {
                    entity.Patch(data);

                    myRepository.Update(data);
                    await myRepository.SaveAsync(String.Format("更新{0}", menu_no));
                }
                else
                {
                    // A missing record is reported by setting the repository's own error fields,
                    // so the shared branch below produces the error response.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save the record is queried again, so the response shows
                    // the stored state after the patch.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新失敗");
            }
            return response;
        }

        [HttpPost]
        public async Task<SingleModelResponse<menuViewModel>> InsertAsync(menuViewModel entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new MenuRepository(drarovioDbContext, loginUserName, repository_name, "InsertAsync");
            SingleModelResponse<menuViewModel> response = new SingleModelResponse<menuViewModel>();
            try
            {
                // A null body skips the insert and is turned into an error through the
                // repository's error fields.
                if (entity != null)
                {
                    string menu_no = entity.menu_no;
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(String.Format("新增{0}", menu_no));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is the entity as posted.
                    response.Model = entity;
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("新增失敗");
            }

            return response;
        }

        [HttpDelete]
        public async Task<SingleModelResponse<menuViewModel>> DeleteAsync(String id)
        {
            loginUserName = GetLoginUserName();
            myRepository = new MenuRepository(drarovioDbContext, loginUserName, repository_name, "DeleteAsync");
            SingleModelResponse<menuViewModel> response = new SingleModelResponse<menuViewModel>();
            var filter = PredicateBuilder.New<menuViewModel>(true);
            string menu_no = id;
            filter = filter.And(p => p.menu_no == menu_no);
            
            try
            {
                menuViewModel data = await myRepository.SingleOrDefaultAsync(filter);
                // The record must exist before deletion; the delete is staged and then committed
                // by SaveAsync.
                if (data != null)
                {
                    await myRepository.DeleteAsync(data);
                    await myRepository.SaveAsync(String.Format("刪除{0}", menu_no));
                }
                else
                {
                    // A missing record is not an error: the response succeeds with a no-data
                    // message and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the deleted record is returned so the caller can see what was
                    // removed.
                    response.Model = data;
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("刪除失敗");
            }

            return response;
        }

        /// <summary>
        /// Reached at api/tb_menu/get_insert_sql/{menu_no}; the returned Model is the SQL text the
        /// repository builds for that menu.
        /// </summary>
        [HttpGet]
        [Route("api/tb_menu/get_insert_sql/{menu_no}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string menu_no)
        {
            loginUserName = GetLoginUserName();
            myRepository = new MenuRepository(drarovioDbContext, loginUserName, repository_name, "getInsertSQLAsync");
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            // There is no try/catch in this action, so an exception thrown by Get_insert_sqlAsync
            // leaves the action instead of becoming an error response.
            response.Model = await myRepository.Get_insert_sqlAsync(menu_no);
            // Only the repository flags decide the outcome here; Model is set even when DidError
            // is true.
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            return response;
        }


        /// <summary>
        /// Reached at api/tb_menu/get_update_sql/{menu_no}; it follows the same steps as
        /// getInsertSQLAsync but calls Get_update_sqlAsync.
        /// </summary>
        [HttpGet]
        [Route("api/tb_menu/get_update_sql/{menu_no}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string menu_no)
        {
            loginUserName = GetLoginUserName();
            myRepository = new MenuRepository(drarovioDbContext, loginUserName, repository_name, "getUpdateSQLAsync");
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            // As in getInsertSQLAsync, an exception here is not caught inside the action.
            response.Model = await myRepository.Get_update_sqlAsync(menu_no);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            return response;
        }
    }
}
