/*
 * Serves Web API endpoints that list, read, update, patch, insert and delete file date filter
 * records keyed by exec_file_seq. Two further endpoints return generated insert and update SQL
 * text for one record. Each action captures the login user, builds a FileDateFilterRepository over
 * the controller's shared context, and checks a read or edit permission. It then narrows the query
 * to the user's own rows when required, calls the repository, and copies the repository's
 * DidError, ErrorMessage and Message into a response envelope. Failures are normally logged at
 * Error level and successes at Warn level as serialized response JSON, and the repository is
 * closed next to that logging.
 */
using LinqKit;
using Newtonsoft.Json;
using NLog;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

using System;
using System.Linq;
using System.Web.Http.OData;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using LandeTo.Responses;
using System.Web.Http.Results;
using LinqKit;
using SBPBatchSettingData;
using SBPBatchSettingData.ViewModel;
using Newtonsoft.Json;
using NLog;
using static SBPUTIL.util;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The class-level attribute turns away unauthenticated callers before any action runs; finer
    /// checks through Auth happen inside each action.
    /// </summary>
    [Authorize]
    public class FileDateFilterController : BaseApiController
    {
        #region Declaration
        /// <summary>
        /// Reassigned at the start of every action with that action's name, so it holds per-request
        /// state; Web API normally creates a new controller instance for each request.
        /// </summary>
        SBPBatchSettingData.Repository.FileDateFilterRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller builds,
        /// so all repository calls in one request share this context.
        /// </summary>
        SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;

        /// <summary>
        /// Set from GetLoginUserName at the top of each action and captured by the creator filters,
        /// so it must be assigned before any filter that uses it is built.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to the repository constructor together with the action name, alongside the
        /// controller's own Controller label.
        /// </summary>
        string repository_name = "FileDateFilter";
        string Controller = "FileDateFilter";

        /// <summary>
        /// Only the context is created here; the repository depends on the login user and action
        /// name, so it is built per action instead.
        /// </summary>
        public FileDateFilterController()
        {
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }
        #endregion
        #region Get
        #region GetListsAsync 查詢many
        /// <summary>
        /// With both paging arguments left at 0, the same values go to the repository and are
        /// echoed back in the response unchanged.
        /// </summary>
        [HttpGet]
        // GET: ....s/GetLists
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>> GetListsAsync(int pageSize = 0, int pageNumber = 0)
        {

            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The action name given here lets the repository tag its own work with the calling
            // endpoint.
            myRepository = new SBPBatchSettingData.Repository.FileDateFilterRepository(sbpDbContext, loginUserName, repository_name, action);//*** Modify
            ListModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {

                // The read permission is checked inside the try, so an exception thrown by Auth is
                // turned into an error response instead of escaping the action.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Starting the predicate at true means each And only narrows it; with no And
                // added, the query matches every row.
                ExpressionStarter<SBPBatchSettingData.ViewModel.file_date_filterViewModel> filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_date_filterViewModel>(true);//Firstly,One to more times ,or NewOf

                // Owner-scoped users see only rows they created. For a user "amy", the predicate
                // becomes true AND creator == "amy".
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);//*** modify
                }

                // The repository reports failure through its DidError flag, not through an
                // exception, so that flag must be checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count of all matching rows, while PageRows is only
                // the size of the returned page. With 25 matches and 10 on the page, the message
                // reads "Total of records: 25,current of records:10".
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
                // The exception text is flattened by the utility helper into ErrorMessage, and the
                // repository is closed here because the success branch below is skipped when
                // DidError is true.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // This final close runs only on success, because every failure branch above already
            // closed the repository before returning or falling through.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion
        #region GetAsync 查詢one
        /// <summary>
        /// Returns at most one record, matched by exec_file_seq and, for owner-scoped users, also
        /// by creator.
        /// </summary>
        [HttpGet]
        // GET: ...s/Get
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>> GetAsync(long id)
        {

            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileDateFilterRepository(sbpDbContext, loginUserName, repository_name, action);//*** Modify
            SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The filter is built before the try, so it is complete before the permission check
            // and the query run.
            ExpressionStarter<SBPBatchSettingData.ViewModel.file_date_filterViewModel> filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_date_filterViewModel>(true);//Firstly,One to more times ,or 
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                // With this extra condition, an owner asking for someone else's id gets the same
                // empty result as for an id that does not exist.
                filter = filter.And(p => p.creator == loginUserName);//*** modify
            }
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync leaves Model null when no row matches, and that case is not
                // treated as an error here.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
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
                // The wording is chosen by the repository's total row count after the lookup, not
                // by testing Model for null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"查詢{id}成功");
                }
                else
                {
                    response.Message = string.Format($"查詢{id}無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format($"查詢{id}失敗");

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
        #endregion
        #region UPDATE
        /// <summary>
        /// Replaces the stored record with the posted view model, after the permission and
        /// ownership checks pass.
        /// </summary>
        [HttpPut]
        // PUT: .../Update
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>> UpdateAsync(long id, SBPBatchSettingData.ViewModel.file_date_filterViewModel entity)//*** modify
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The raw request body is logged at Info level before any check, so rejected requests
            // are also recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileDateFilterRepository(sbpDbContext, loginUserName, repository_name, action);//*** Modify
            SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Overwrites any key sent in the body with the route id, so the record updated is
            // always the one named in the URL.
            entity.exec_file_seq = id;//Important
            try
            {
                // Writes need CanEditBatch, which is a separate check from the CanBatch used by
                // the read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update has no filter to narrow, so ownership is proven by looking up the row
                // with both the id and the creator first. A missing row and a row owned by someone
                // else both get the no-permission response.
                if (Auth.IsOwner())
                {
                    ExpressionStarter<SBPBatchSettingData.ViewModel.file_date_filterViewModel> filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_date_filterViewModel>(true);
                    filter = filter.And(p => p.exec_file_seq == id && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // Update only stages the change; nothing is written until SaveAsync runs. The text
                // passed to SaveAsync becomes part of the repository's Message.
                myRepository.Update(entity);
                await myRepository.SaveAsync($"更新{id}");
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model echoes the posted entity with its key forced to the route id, not a
                    // fresh read from the database.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format($"更新{id}失敗");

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
        #endregion
        #region patch
        /// <summary>
        /// Delta carries only the properties present in the request body, so fields the client
        /// leaves out keep their stored values.
        /// </summary>
        [HttpPatch]
        // PATCH: ...s/Patch
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>> PatchAsync(long id, System.Web.Http.OData.Delta<SBPBatchSettingData.ViewModel.file_date_filterViewModel> entity)//*** modify
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileDateFilterRepository(sbpDbContext, loginUserName, repository_name, action);//*** Modify
            SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same id-plus-creator filter serves both the load before patching and the reload
            // after saving.
            ExpressionStarter<SBPBatchSettingData.ViewModel.file_date_filterViewModel> filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_date_filterViewModel>(true);//Firstly,One to more times ,or 
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);//*** modify
            }

            // Declared outside the try so it keeps the loaded record for the patch step inside it.
            SBPBatchSettingData.ViewModel.file_date_filterViewModel dtSource = null;
            try
            {
                // This permission failure returns without logging or closing the repository,
                // unlike the matching branch in the other write actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                dtSource = await myRepository.SingleOrDefaultAsync(filter);
                if (dtSource != null)
                {
                    // Patch copies only the changed properties from the request onto the loaded
                    // record, and that merged record is then staged and saved.
                    entity.Patch(dtSource);//Delta<>
                    myRepository.Update(dtSource);
                    await myRepository.SaveAsync($"更新{id}");
                }
                else
                {
                    // A missing or foreign row is reported by setting the repository's own error
                    // fields, so the shared DidError check below handles it like a repository
                    // failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Reloaded through the same filter, so the response shows the stored state
                    // after the save and not just the merged object.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format($"更新{id}失敗");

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
        #endregion
        #region New
        /// <summary>
        /// Adds a new record from the posted view model; the response Model is that same object
        /// after saving.
        /// </summary>
        [HttpPost]
        // POST: .../Insert
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>> InsertAsync(SBPBatchSettingData.ViewModel.file_date_filterViewModel entity)
        {
            #region 準備
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileDateFilterRepository(sbpDbContext, loginUserName, repository_name, action);//*** Modify
            SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #endregion
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is reported through the repository's error fields, not by throwing,
                // so it reaches the same error branch as a failed save.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The message uses the exec_file_seq value the entity holds once SaveAsync has
                    // finished.
                    await myRepository.SaveAsync($"新增{entity.exec_file_seq}");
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("新增失敗");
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
        #endregion
        #region 刪除one
        /// <summary>
        /// Deletes one record found with the same id-and-owner filter as GetAsync.
        /// </summary>
        [HttpDelete]
        // DELETE: ...s/Delete
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>> DeleteAsync(long id)
        {

            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileDateFilterRepository(sbpDbContext, loginUserName, repository_name, action);//*** Modify
            SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_date_filterViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<SBPBatchSettingData.ViewModel.file_date_filterViewModel> filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_date_filterViewModel>(true);//Firstly,One to more times ,or 

            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);//*** modify
            }
            try
            {

                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The record is loaded first so that the delete call receives the entity itself
                // and the response can return what was removed.
                SBPBatchSettingData.ViewModel.file_date_filterViewModel entity = await myRepository.SingleOrDefaultAsync(filter);

                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync($"刪除{id}");
                }
                else
                {
                    // A missing row counts as success: DidError is cleared and only the message
                    // changes, so deleting an absent or foreign id returns no error with a null
                    // Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // ErrorMessage is passed through even on success, so it carries whatever text
                    // the repository holds.
                    response.ErrorMessage = myRepository.ErrorMessage;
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
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("刪除{0}失敗", id);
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
        #endregion


        /// <summary>
        /// Attribute-routed, so the path segment fills exec_file_seq directly. The Model is the
        /// string produced by the repository for that record.
        /// </summary>
        [HttpGet]
        // GET: .../Get
        [Route("api/FileDateFilter/get_insert_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileDateFilterRepository(sbpDbContext, loginUserName, repository_name, action);//*** Modify
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Only the read permission is checked, and no creator filter applies, because the
            // repository call takes just the id.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // This action has no try block, so an exception from the repository call propagates to
            // the Web API pipeline instead of being written into the response.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);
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
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Logs and closes only on success, because the error branch above already did both.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Mirrors getInsertSQLAsync step for step, but asks the repository for update SQL text
        /// instead.
        /// </summary>
        [HttpGet]
        // GET: .../Get
        [Route("api/FileDateFilter/get_update_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileDateFilterRepository(sbpDbContext, loginUserName, repository_name, action);//*** Modify
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // As in the insert variant, failure is reported through DidError, and Message is
            // copied through on success.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);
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
        #endregion
    }
}
