/*
 * Exposes HTTP endpoints that list, read, replace, partially update, insert, bulk insert and
 * delete role-permission records keyed by RoleName plus permission_no, plus two endpoints that
 * return SQL text for one record. Each action first builds a fresh RolePermissionRepository over
 * the context created in the constructor, then checks Auth, then hands LinqKit predicates or
 * entities to the repository. The repository reports problems through its DidError, ErrorMessage
 * and Message properties rather than by throwing, so each action copies them into the response
 * after each call. Failures are logged at Error level and successes at Warn level, and Close is
 * called once on each path that reaches the end or an early return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using LinqKit;
using Newtonsoft.Json;
using System.Web.Http.OData;
using LandeTo.Responses;
using System.Security.Claims;
using SBPUTIL;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API rejects unauthenticated callers before any action runs; the Auth checks inside each
    /// action are a second, per-operation gate.
    /// </summary>
    [Authorize]
    public class RolePermissionController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it only ever refers to the repository of the
        /// request currently running on this controller instance.
        /// </summary>
        private RolePermissionRepository myRepository;
        /// <summary>
        /// Built once per controller instance and handed to every repository created here, so all
        /// actions on the same instance share one context object.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed into the
        /// repository along with the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor as its name; Controller below is stamped on every
        /// response and on every log call.
        /// </summary>
        private string repository_name = "RolePermission";
        private string Controller = "RolePermission";

        public RolePermissionController()
        {
            // The repositories built by the actions depend on this context, so it must exist
            // before any action runs.
            drarovioDbContext = new CommSBPEntities();
        }        

        /// <summary>
        /// Empty filter strings mean "no filter". pageSize, pageNumber and order_type are passed to
        /// QueryAsync unchanged, so what 0 or false means is up to the repository.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<role_permissionViewModel>> GetListsAsync(string RoleName = "", string permission_no = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // nameof ties the logged action and the repository's action name to the method name,
            // so renaming the method changes both.
            string action = nameof(GetListsAsync);
            loginUserName = GetLoginUserName();
            // Created before the try so that the failure paths and the catch block can all call
            // Close on it.
            myRepository = new RolePermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            ListModelResponse<role_permissionViewModel> response = new ListModelResponse<role_permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                // Read access needs both checks to pass; if either fails, the response is filled
                // with a fixed error text and no query runs.
                if (!Auth.CanAuth() || !Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    // The format string has no placeholder, so string.Format ignores the extra
                    // argument and returns the literal text.
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Closed here because the early return skips the shared success block at the
                    // end of the method.
                    myRepository.Close();
                    return response;
                }

                // Paging values are echoed back exactly as the caller sent them, before any query
                // runs.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting from true means each And only narrows the filter; with no filters
                // given, every row matches.
                var predicate = PredicateBuilder.New<role_permissionViewModel>(true);

                if (!string.IsNullOrEmpty(RoleName))
                {
                    // Exact match on the role. A null or empty RoleName adds no condition.
                    predicate = predicate.And(p => p.RoleName == RoleName);
                }
 
                if (!string.IsNullOrEmpty(permission_no))
                {
                    predicate = predicate.And(p => p.permission_no == permission_no);
                }
 
 
                // Keyword terms go into their own predicate so that they can be OR-ed together and
                // then AND-ed as one group. In LinqKit the first Or replaces the starter's default
                // true, so the group does not match everything once a keyword is set.
                var p2 = PredicateBuilder.New<role_permissionViewModel>(true);
                if (!string.IsNullOrEmpty(keyword))
                {
                    // With keyword "AD", a row matches when RoleName contains "AD", permission_no
                    // starts with "AD", or the related permission_desc contains "AD".
                    p2 = p2.Or(p => p.RoleName.Contains(keyword));
                    p2 = p2.Or(p => p.permission_no.StartsWith(keyword));
                    p2 = p2.Or(p => p.permissionViewModel.permission_desc.Contains(keyword));
                }
                // Result: (RoleName filter AND permission_no filter) AND (keyword group). With no
                // keyword, p2 is still its default true and leaves the filter unchanged.
                predicate = predicate.And(p2);

                // QueryAsync signals problems through DidError instead of an exception, so the
                // flag is checked right after the await.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Close before the early return, for the same reason as in the permission
                    // branch.
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count, while PageRows counts the items actually
                // returned. A null Model would make Count throw and end in the catch block.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();


                if (myRepository.GetTotalRows() > 0)
                {
                    // With 45 total rows and 20 on this page, the message reads "Total of records:
                    // 45,current of records:20".
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    // This literal has no placeholder either, so it is returned unchanged when the
                    // repository reports zero rows.
                    response.Message = string.Format("查詢無資料", "");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                // GetException is an SBPUTIL extension; its text becomes the response's
                // ErrorMessage.
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // The catch does not return, so execution reaches the success block below.
                // DidError is true at that point, so Close is not repeated.
                myRepository.Close();
            }

            if (!response.DidError)
            {
                // Successful responses are serialized in full and logged at Warn level before the
                // repository is closed.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }



            return response;
        }



        /// <summary>
        /// Looks up a single record by its two-part key. A missing match is not an error; it yields
        /// a message that says no data was found.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<role_permissionViewModel>> GetAsync(string RoleName, string permission_no)
        {
            string action = nameof(GetAsync);
            loginUserName = GetLoginUserName();
            myRepository = new RolePermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<role_permissionViewModel> response = new SingleModelResponse<role_permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The predicate is built outside the try block because building it cannot touch the
            // repository. Both parts of the key must match.
            var predicate = PredicateBuilder.New<role_permissionViewModel>(true);

 
 
            predicate = predicate.And(p => p.RoleName == RoleName);
            predicate = predicate.And(p => p.permission_no == permission_no);
            try
            {

                if (!Auth.CanAuth() || !Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The Model may be null when no record matches; the repository's flags decide
                // whether the result counts as an error.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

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
                    // Error fields are reset explicitly so that the response does not depend on
                    // their default values.
                    response.DidError = false;
                    response.ErrorMessage = "";
                }

                // The message depends on GetTotalRows and not on whether Model is null. For
                // RoleName "Admin" and permission_no "P01", the message embeds "Admin.P01".
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}.{1}成功", RoleName, permission_no);
                }
                else
                {
                    response.Message = string.Format("查詢{0}.{1}無資料", RoleName, permission_no);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }



            return response;
        }

        /// <summary>
        /// Replaces the whole record named by the key with the body. The body's own key values are
        /// overwritten, so the body cannot point the update at a different record.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<role_permissionViewModel>> UpdateAsync(string RoleName, string permission_no, role_permissionViewModel entity)
        {
            string action = nameof(UpdateAsync);
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the permission check, so callers
            // who are refused are logged too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new RolePermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<role_permissionViewModel> response = new SingleModelResponse<role_permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // These assignments sit outside the try block, so entity must not be null when this
            // action is called.
            entity.RoleName = RoleName;
            entity.permission_no = permission_no;

            try
            {

                // Write actions use the edit checks rather than the read checks used by the GET
                // actions.
                if (!Auth.CanEditAuth() || !Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only stages the change. SaveAsync persists it, receives a description
                // built from the key, and reports its outcome through DidError.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}.{1}", RoleName, permission_no));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the entity as sent, with its key overwritten; it is not
                    // read back from storage.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // This branch does not return early. DidError is now true, so the final
                    // success block skips a second Close.
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("更新{0}.{1}失敗", RoleName, permission_no);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        /// <summary>
        /// Applies a Delta to the stored record, so only the properties present in the request body
        /// change.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<role_permissionViewModel>> PatchAsync(string RoleName, string permission_no, Delta<role_permissionViewModel> entity)
        {
            string action = nameof(PatchAsync);
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new RolePermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<role_permissionViewModel> response = new SingleModelResponse<role_permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The filter on the composite key is reused twice: once to load the record before
            // patching and once to read it back afterwards.
            var filter = PredicateBuilder.New<role_permissionViewModel>(true);

 
 
            filter = filter.And(p => p.RoleName == RoleName);
            filter = filter.And(p => p.permission_no == permission_no);

            // Declared outside the try block so that it stays in scope for the whole method.
            role_permissionViewModel model = null;

            try
            {

                if (!Auth.CanEditAuth() || !Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The current stored record must be loaded first, because Patch needs a target
                // object to copy the changed values onto.
                model = await myRepository.SingleOrDefaultAsync(filter);

                if (model != null)
                {
                    // Patch writes only the properties the caller set onto the loaded model;
                    // Update and SaveAsync then persist that model.
                    entity.Patch(model);
                    myRepository.Update(model);
                    await myRepository.SaveAsync(string.Format("更新{0}.{1}", RoleName, permission_no));
                }
                else
                {
                    // A missing record is flagged on the repository itself, so the shared result
                    // branch below reports it like any other repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After the save, the record is queried again so that the response shows the
                    // stored values rather than the in-memory model.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                // This failure message, unlike UpdateAsync's, does not include the key.
                response.Message = string.Format("更新失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Adds one record taken from the body; the body carries its own key.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<role_permissionViewModel>> InsertAsync(role_permissionViewModel entity)
        {
            string action = nameof(InsertAsync);
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new RolePermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<role_permissionViewModel> response = new SingleModelResponse<role_permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                if (!Auth.CanEditAuth() || !Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (entity != null)
                {
                    // The key values are captured before Insert so that they can be put into the
                    // save description, for example "Admin.P01".
                    string RoleName = entity.RoleName;                    
                    string permission_no = entity.permission_no;
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}.{1}", RoleName, permission_no));
 
                }
                else
                {
                    // A null body is turned into a repository error, so it takes the normal
                    // failure path instead of throwing.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity rather than a record read back from
                    // storage.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("新增失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Bulk insert on its own route. The whole collection is handed to one Insert call and then
        /// saved once.
        /// </summary>
        [HttpPost]
        [Route("api/RolePermission/AddList")]
        public async Task<SingleModelResponse<string>> InsertListAsync(IEnumerable<role_permissionViewModel> entity)
        {
            string action = nameof(InsertListAsync);
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new RolePermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                if (!Auth.CanEditAuth() || !Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (entity != null)
                {
                    // A single SaveAsync follows the Insert of the whole collection, so the save
                    // outcome is reported once for all items together.
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增"));

                }
                else
                {
                    myRepository.DidError = true;
                    // A null collection is reported through the repository flags, the same way
                    // InsertAsync handles a null body.
                    myRepository.ErrorMessage = "查資料來源格式不正確";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // On success the Model is an empty string; the inserted records are not
                    // returned.
                    response.Model = "";
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("新增失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Deletes the record named by the key. A key with no matching record still yields a
        /// non-error response.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<role_permissionViewModel>> DeleteAsync(string RoleName, string permission_no)
        {

            string action = nameof(DeleteAsync);
            loginUserName = GetLoginUserName();
            myRepository = new RolePermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<role_permissionViewModel> response = new SingleModelResponse<role_permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<role_permissionViewModel>(true);

            // Both key parts must match; the same filter locates the record to remove.
            filter = filter.And(p => p.RoleName == RoleName);
            filter = filter.And(p => p.permission_no == permission_no);

            try
            {

                if (!Auth.CanEditAuth() || !Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The record is loaded first because DeleteAsync takes the entity, not the key.
                var model = await myRepository.SingleOrDefaultAsync(filter);

                if (model != null)
                {
                    await myRepository.DeleteAsync(model);
                    // The delete is only persisted by SaveAsync, which also records a description
                    // built from the key.
                    await myRepository.SaveAsync(string.Format("刪除{0}.{1}", RoleName, permission_no));
                }
                else
                {
                    // A missing record is not an error here: DidError stays false, the message
                    // says no data was found, and the response Model is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response returns the record that was deleted, as it was
                    // loaded before removal.
                    response.Model = model;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("刪除失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        /// <summary>
        /// Returns a string produced by the repository's Get_insert_sqlAsync for the given key,
        /// under its own route and behind the read checks.
        /// </summary>
        [HttpGet]
        [Route("api/tb_rolename_permission/get_insert_sql")]

        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string RoleName, string permission_no)
        {
            string action = nameof(getInsertSQLAsync);
            loginUserName = GetLoginUserName();
            myRepository = new RolePermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            // This action has no surrounding try block, so the permission branch is the only early
            // exit and it closes the repository itself.
            if (!Auth.CanAuth() || !Auth.CanPermission())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository result becomes the response Model directly; whether it ran correctly
            // is read from DidError right after.
            response.Model = await myRepository.Get_insert_sqlAsync(RoleName, permission_no);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // The error branch closes the repository here, so the success block below skips
                // Close when DidError is true.
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (!response.DidError)
            {
                // On success the response, including the returned string, is logged at Warn level
                // before the repository is closed.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        /// <summary>
        /// Same flow as getInsertSQLAsync, but the string comes from Get_update_sqlAsync; it also
        /// uses the read checks, not the edit checks.
        /// </summary>
        [HttpGet]
        [Route("api/tb_rolename_permission/get_update_sql")]

        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string RoleName, string permission_no)
        {
            string action = nameof(getUpdateSQLAsync);
            loginUserName = GetLoginUserName();
            myRepository = new RolePermissionRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            // Both read checks must pass; otherwise the fixed error text is returned and no SQL
            // text is produced.
            if (!Auth.CanAuth() || !Auth.CanPermission())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The string returned for the key becomes the response Model; repository problems
            // arrive through DidError, not exceptions.
            response.Model = await myRepository.Get_update_sqlAsync(RoleName, permission_no);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                // The error fields are reset explicitly on success, and the message is taken from
                // the repository.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (!response.DidError)
            {
                // On success the serialized response is logged at Warn level, and then the
                // repository is closed once.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
