/*
 * Exposes create, read, update, patch and delete operations on permission records over Web API,
 * plus two GET endpoints that ask the repository to generate insert or update SQL for one
 * permission. Every action follows the same path: read the login name, build a fresh
 * PermissionRepository on the controller's shared database context, check a per-operation right
 * from Auth, call the repository, copy its DidError, ErrorMessage and Message into a response
 * envelope, log the serialized envelope and close the repository. Reads and SQL generation need
 * Auth.CanPermission, while writes need Auth.CanEditPermission. Exceptions caught in an action
 * come back inside the envelope with DidError set; the two SQL actions have no catch block.
 */
using System.Threading.Tasks;
using System.Web.Http;
using System.Net.Http;
using Newtonsoft.Json;
using System.Linq;
using System.Net.Http.Formatting;
using System.Linq.Expressions;
using System.Web.Http.OData;
using System.Web.Http.ModelBinding;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using LandeTo.Responses;
using LinqKit;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authorize admits only authenticated callers; the Auth checks inside each action then decide
    /// whether that user may read or edit permissions.
    /// </summary>
    [Authorize]
    public class PermissionController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action with a repository bound to that action's name and
        /// the caller, and closed before the action hands back its response.
        /// </summary>
        PermissionRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository the actions create,
        /// so all repository calls in one instance work on the same context.
        /// </summary>
        CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action and passed to the repository
        /// together with the action name.
        /// </summary>
        string loginUserName;
        public PermissionController()
        {
            drarovioDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// Passed to each repository as its name, while Controller below is the value stamped on
        /// responses and log entries; both hold the same text.
        /// </summary>
        string repository_name = "Permission";
        string Controller = "Permission";

        /// <summary>
        /// Returns one page of permissions filtered by keyword, with RoleName, program_no, paging
        /// and order_type passed straight to the repository's QueryAsync, which decides how they
        /// are applied. The envelope also carries the repository's total row count and the number
        /// of rows on this page.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<permissionViewModel>> GetListsAsync(string keyword = "", 
            string RoleName="",
            string program_no="",
            int pageSize = 0, int pageNumber = 0,bool order_type=true)
        {
            // The action name goes to the repository and into every log entry, so log lines can be
            // matched to the endpoint that wrote them.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new PermissionRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<permissionViewModel> response = new ListModelResponse<permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Listing needs only the read right; a refusal returns the no-permission envelope
                // with no model, after logging it and closing the repository.
                if (!Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Echoed back as received before the query runs, so even a failed query reports
                // the paging the caller asked for.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // With LinqKit, a starter created with true matches every row until the first And
                // or Or, and that first Or replaces the default instead of being OR-ed with true.
                // So an empty keyword returns all rows, and a keyword such as ADM matches rows
                // whose number, description or function description contains it.
                ExpressionStarter<permissionViewModel> predicate = PredicateBuilder.New<permissionViewModel>(true);
                if (!string.IsNullOrEmpty(keyword))
                {
                    predicate = predicate.Or(p => p.permission_no.Contains(keyword));
                    predicate = predicate.Or(p => p.permission_desc.Contains(keyword));
                    predicate = predicate.Or(p => p.permission_func_desc.Contains(keyword));
                }

                // A thrown error here lands in the catch and is reported as a query failure; a
                // failure the repository handles itself is reported through its DidError flag,
                // checked next.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate,
                    RoleName,program_no,order_type);


                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count of all matches, while PageRows
                // counts only the returned rows; if the repository reports 25 and returns 10, the
                // message reads Total of records: 25,current of records:10.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A zero total switches to the no-data message, but DidError stays false, so an
                // empty result is still a success.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                // GetException from SBPUTIL turns the exception into the error text, while Message
                // gets the generic query-failed text.
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Every error path above has already returned, so this block runs for each successful
            // call, logging the full envelope at Warn level and then closing the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Looks up one permission by permission_no through the repository's SingleOrDefaultAsync,
        /// and the Message says whether the lookup found data.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<permissionViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new PermissionRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<permissionViewModel> response = new SingleModelResponse<permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The predicate is built before the try, so only its execution is covered by the
            // catch; the local Id is what the lambda captures.
            ExpressionStarter<permissionViewModel> predicate = PredicateBuilder.New<permissionViewModel>(true);
            string Id = id;
            predicate = predicate.And(p => p.permission_no==Id);

            try
            {
                if (!Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                // A repository-reported failure returns before any success message is chosen,
                // keeping the repository's own ErrorMessage and Message.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";
                // Success or no-data is chosen from the repository's row count, not from whether
                // Model is null; for id P001 the message is the found or the no-data text with
                // P001 inserted.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功",Id);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", Id);
                }
            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Replaces a permission with the full entity from the body, after forcing its key to the
        /// id in the route.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<permissionViewModel>> UpdateAsync(string id, permissionViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged at Info before any rights check, so rejected requests
            // are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new PermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<permissionViewModel> response = new SingleModelResponse<permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            string Id = id;
            // The route id overrides any permission_no sent in the body, so the key in the URL
            // decides which record is written.
            entity.permission_no = Id;


            try
            {
                // Writes need the edit right, which is checked separately from the read right used
                // by the GET actions.
                if (!Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                myRepository.Update(entity);
                // SaveAsync receives a description built from the id; the Message and ErrorMessage
                // it leaves on the repository are copied into the response below.
                await myRepository.SaveAsync(string.Format("更新{0}", Id));

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the entity as submitted, not a re-read of the stored row.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (System.Exception ex)
            {
                // The failure message names the id, and the exception text goes in ErrorMessage.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", Id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Applies only the properties present in the Delta to the stored permission, saves it and
        /// returns the row as read back after the save.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<permissionViewModel>> PatchAsync(string id, Delta<permissionViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new PermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<permissionViewModel> response = new SingleModelResponse<permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<permissionViewModel> predicate = PredicateBuilder.New<permissionViewModel>(true);
            string Id = id;
            predicate = predicate.And(p => p.permission_no == Id);
            permissionViewModel thisEntity = null; 

            try
            {
                if (!Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The existing row is loaded first so that fields absent from the request keep
                // their stored values.
                thisEntity = await myRepository.SingleOrDefaultAsync(predicate);
                if (thisEntity != null)
                {
                    // Delta.Patch copies just the changed properties onto thisEntity, and Update
                    // then hands that loaded object to the repository for saving.
                    entity.Patch(thisEntity);
                    myRepository.Update(thisEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}", Id));
                }
                else
                {
                    // A missing row is turned into a repository error so the shared check below
                    // takes the failure branch without any save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = string.Format("查無資料異常");
                }

                // Both a failed save and the missing-row case reach the error branch here.
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Queries again with the same predicate so the response shows what the
                    // repository now returns, not the in-memory patched object.
                    response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response; ;
        }



        /// <summary>
        /// Adds a new permission from the request body and returns that body as the model on
        /// success.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<permissionViewModel>> InsertAsync(permissionViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new PermissionRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<permissionViewModel> response = new SingleModelResponse<permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                if (!Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null entity sets the repository's error flag instead of calling Insert, so it
                // flows into the same error branch as a failed save.
                if (entity != null)
                {
                    // The key is read before Insert so the save description names the record being
                    // added.
                    string Id = entity.permission_no;
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", Id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = string.Format("查無資料來源資料");
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }



        /// <summary>
        /// Removes the permission whose permission_no equals id and returns the removed record as
        /// the model.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<permissionViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new PermissionRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<permissionViewModel> response = new SingleModelResponse<permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<permissionViewModel> predicate = PredicateBuilder.New<permissionViewModel>(true);
            string Id = id;
            predicate = predicate.And(p => p.permission_no == Id);

            try
            {
                if (!Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Loading the row first gives DeleteAsync the entity to remove and lets the
                // response return what was deleted.
                permissionViewModel thisEntity = await myRepository.SingleOrDefaultAsync(predicate);
                if (thisEntity != null)
                {
                    await myRepository.DeleteAsync(thisEntity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", Id));
                }
                else
                {
                    // Deleting an id that does not exist is treated as success: DidError stays
                    // false, Message carries the no-data text and Model is null.
                    myRepository.DidError = false;
                    myRepository.Message = string.Format("查無資料");
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = thisEntity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Runs for each successful delete, including the not-found case, since only error
            // paths returned early.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 產出insert權限的sql
        /// </summary>
        /// <param name="permission_no"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/tb_permission/get_insert_sql/{permission_no}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string permission_no)
        {
            // The repository's Get_insert_sqlAsync builds the SQL text for the given
            // permission_no, which is returned as the string model; with no try/catch here, an
            // exception from the repository propagates out of the action instead of becoming an
            // envelope.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new PermissionRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Generating the script needs only the read right, not the edit right.
            if (!Auth.CanPermission())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            response.Model = await myRepository.Get_insert_sqlAsync(permission_no);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {           
                // On success the repository's Message is passed through, and Model already holds
                // the generated SQL.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    
        /// <summary>
        /// 產出update權限的sql
        /// </summary>
        /// <param name="permission_no"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/tb_permission/get_update_sql/{permission_no}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string permission_no)
        {
            // Same flow as the insert-SQL action but calls Get_update_sqlAsync; with no try/catch,
            // exceptions propagate to the framework.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new PermissionRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanPermission())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            response.Model = await myRepository.Get_update_sqlAsync(permission_no);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Reached only on success, since the error branch has returned; logs the envelope with
            // the SQL text at Warn level and closes the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


    }
}
