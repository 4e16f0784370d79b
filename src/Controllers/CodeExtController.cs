/*
 * A Web API controller that lists, reads, replaces, patches, inserts and deletes code_extViewModel
 * records keyed by code_key, and returns generated insert and update SQL text for a key. Each
 * action reads the login user name and builds a new CodeExtRepository over the controller's single
 * db context. It then checks an Auth permission (CanCode for reads and SQL text, CanEditCode for
 * writes) and calls the repository. The repository reports failure through its DidError,
 * ErrorMessage and Message properties, which the action copies into a response envelope. Failures
 * are logged at Error level and successful responses at Warn level, and the repository is closed
 * on whichever path ends the request.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Linq.Expressions;
using Newtonsoft.Json;
using System.Web.Http.OData;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using LinqKit;
namespace LandeTo.Controllers
{
    /// <summary>
    /// Unauthenticated requests are rejected before any action runs; the Auth checks inside each
    /// action add per-operation permissions on top of this.
    /// </summary>
    [System.Web.Http.Authorize]
    public class CodeExtController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it only ever holds the repository for the
        /// action currently running; all methods below assume it was assigned before use.
        /// </summary>
        private CodeExtRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller instance
        /// builds, so all actions on one instance share the same context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action and handed to the repository along
        /// with the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor; Controller below is the name written into
        /// responses and log entries.
        /// </summary>
        private string repository_name = "CodeExt";
        private string Controller = "CodeExt";

        // constructor
        public CodeExtController()
        {
            // init db context
            this.drarovioDbContext = new CommSBPEntities();
        }

        // get 
        [System.Web.Http.HttpGet]
        public async Task<ListModelResponse<code_extViewModel>> GetListsAsync(string code_key="",string keyword = "", int pageSize = 0, int pageNumber = 0)
        {
            // The action name goes into the repository, the response and every log entry, so it
            // has to match the method for the logs to be traceable.
            string action = "GetListsAsync";
            this.loginUserName = GetLoginUserName();
            this.myRepository = new CodeExtRepository(drarovioDbContext, this.loginUserName, this.repository_name, action);
            var response = new ListModelResponse<code_extViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {

                // Denied callers get an error response with no Model; the repository is closed
                // here because this return skips the shared closing block at the end.
                if (!Auth.CanCode())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // Page size and number are echoed back as given, including the zero defaults; how
                // zero is treated is left to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting from an always-true predicate means no filters match every row; each
                // non-empty argument narrows it with And. For example, code_key "A" and keyword
                // "x" give p.code_key == "A" && p.code_value.Contains("x").
                var predicate = PredicateBuilder.New<code_extViewModel>(true);
                if (!string.IsNullOrEmpty(code_key))
                {
                    predicate = predicate.And(p => p.code_key == code_key);
                }
                if (!string.IsNullOrEmpty(keyword))
                {
                    // A substring match on code_value, not an exact match.
                    predicate = predicate.And(p => p.code_value.Contains(keyword) );
                }

                response.Model = await this.myRepository.QueryAsync(pageSize, pageNumber, predicate);

                // The repository signals failure through DidError rather than by throwing, so this
                // check is needed even when QueryAsync returns normally.
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count of matching rows, and PageRows is the size
                // of the page actually returned. For example, 25 matches returned as a page of 10
                // produce "Total of records: 25,current of records:10".
                response.TotalRows = this.myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message is chosen from the repository's total, not from the page size, so an
                // empty page past the last match still reports the full total.
                if (this.myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"Total of records: {response.TotalRows},current of records:{response.PageRows}");
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }



            }
            catch (Exception ex)
            {
                // Any exception becomes an error response instead of propagating. GetException
                // supplies the text, and the repository is closed here because the success block
                // below is skipped.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format($"查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            // Success is logged at Warn level, and the repository is closed only when no error
            // path has already closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        // get single 
        [System.Web.Http.HttpGet]
        public async Task<SingleModelResponse<code_extViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";
            this.loginUserName = GetLoginUserName();
            this.myRepository = new CodeExtRepository(drarovioDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<code_extViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id is compared with code_key. The predicate is built before the try so it
            // exists on every path that uses it.
            var predicate = PredicateBuilder.New<code_extViewModel>(true);
            predicate = predicate.And(p => p.code_key == id);
            try
            {

                // Reading one record needs the same CanCode permission as listing.
                if (!Auth.CanCode())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // The found or not-found outcome is decided further down by GetTotalRows, not by
                // checking whether Model is null.
                response.Model = await this.myRepository.SingleOrDefaultAsync(predicate);

                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // Error fields are reset explicitly so a successful response never carries stale
                // error text.
                response.DidError = false;
                response.ErrorMessage = "";

                // A count of zero still counts as success (DidError stays false); only the message
                // changes to the no-data text.
                if (this.myRepository.GetTotalRows() > 0)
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
                // The message includes the requested id, so failed lookups can be told apart in
                // the log.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format($"查詢{id}失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            // This block closes the repository on the success path; every error path above has
            // already closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        // update 
        [System.Web.Http.HttpPut]
        public async Task<SingleModelResponse<code_extViewModel>> UpdateAsync(string id, code_extViewModel entity)
        {
            string action = "UpdateAsync";
            this.loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before the permission check, so denied attempts
            // are still recorded with their payload.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new CodeExtRepository(drarovioDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<code_extViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // All write actions (update, patch, insert, delete) require CanEditCode rather
                // than CanCode.
                if (!Auth.CanEditCode())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // The whole submitted entity replaces the stored one. The route id is used only in
                // the save message, so the row affected depends on the entity's own key as handled
                // by Update.
                myRepository.Update(entity);
                await this.myRepository.SaveAsync(string.Format($"更新{id}"));

                // SaveAsync reports through DidError, so success is read from the repository state
                // after the await, not from the call itself.
                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    // The response echoes the submitted entity as sent; it is not re-read from
                    // storage.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // The repository is closed here because the error response skips the closing
                    // block at the end of the method.
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format($"更新{id}失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        // patch
        [System.Web.Http.HttpPatch]
        public async Task<SingleModelResponse<code_extViewModel>> PatchAsync(string id, Delta<code_extViewModel> entity)
        {
            string action = "PatchAsync";
            this.loginUserName = GetLoginUserName();
            // The Delta is logged as received, before the stored row is loaded or the permission
            // is checked.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new CodeExtRepository(drarovioDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<code_extViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Patch loads the current row by code_key first, because a Delta only carries the
            // changed properties and needs a full object to apply them to.
            var filter = PredicateBuilder.New<code_extViewModel>(true);
            filter = filter.And(p => p.code_key == id);
            code_extViewModel getOriginData = null;
            try
            {
                if (!Auth.CanEditCode())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // This load happens inside the try after the permission check, so denied callers
                // never cause a read.
                getOriginData = await this.myRepository.SingleOrDefaultAsync(filter);

                if (getOriginData != null)
                {
                    // Delta.Patch copies only the properties present in the request body onto the
                    // loaded record; properties left out keep their stored values.
                    entity.Patch(getOriginData);
                    myRepository.Update(getOriginData);
                    await this.myRepository.SaveAsync(string.Format($"更新{id}"));
                }
                else
                {
                    // A missing row is turned into a repository error by hand, so the shared error
                    // branch below reports it like a failed save.
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料異常";
                }

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    // The record is read again after the save, so the response shows the stored
                    // values rather than the in-memory merge.
                    response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Closing here pairs with the skipped success block; the catch below closes on
                    // its own for exceptions.
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format($"更新{id}失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        // insert 
        [System.Web.Http.HttpPost]
        public async Task<SingleModelResponse<code_extViewModel>> InsertAsync(code_extViewModel entity)
        {
            string action = "InsertAsync";
            this.loginUserName = GetLoginUserName();
            // As in UpdateAsync, the body is logged before any check, including when it is null.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new CodeExtRepository(drarovioDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<code_extViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditCode())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // A null entity (no body, or a body that failed binding) is reported as an error
                // through the repository flags rather than by throwing.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save message uses the entity's own code_key, because insert has no route
                    // id.
                    await this.myRepository.SaveAsync(string.Format($"新增{entity.code_key}"));
                }
                else
                {
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    // The submitted entity is returned as sent after a successful save.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                // Unlike the other catch blocks, this message carries no key, because the entity
                // may be the thing that failed.
                response.Message = string.Format($"新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        // delete 
        [System.Web.Http.HttpDelete]
        public async Task<SingleModelResponse<code_extViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";
            this.loginUserName = GetLoginUserName();
            this.myRepository = new CodeExtRepository(drarovioDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<code_extViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Delete looks up the row by code_key first, because DeleteAsync takes the loaded
            // entity rather than a key.
            var predicate = PredicateBuilder.New<code_extViewModel>(true);
            predicate = predicate.And(p => p.code_key == id);
            try
            {
                if (!Auth.CanEditCode())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // Finding nothing here is not treated as a failure; see the else branch below.
                var origin = await this.myRepository.SingleOrDefaultAsync(predicate);

                if (origin != null)
                {
                    await myRepository.DeleteAsync(origin);
                    await this.myRepository.SaveAsync(string.Format($"刪除{id}"));
                }
                else
                {
                    // Deleting a missing row succeeds with DidError false and a no-data message,
                    // so clients get a success response and a null Model.
                    this.myRepository.DidError = false;
                    this.myRepository.Message = "查無資料";
                }

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    // On success ErrorMessage is copied from the repository instead of being
                    // cleared, unlike the other write actions.
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    // Model is the entity that was deleted, or null when nothing matched.
                    response.Model = origin;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                // The id is kept in the failure message, as in the other keyed actions.
                response.Message = string.Format($"刪除{id}失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
		
		
		//getInsertSQL
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/CodeExt/get_insert_sql/{code_key}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string code_key)
        {
           // This action and getUpdateSQLAsync have no try/catch, so an exception from the
           // repository leaves the method without an error log entry or a Close call.
           string action = "getInsertSQLAsync";
            this.loginUserName = GetLoginUserName();
            this.myRepository = new CodeExtRepository(drarovioDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Generating SQL text needs only the read permission CanCode.
            if (!Auth.CanCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }

            // Model holds the SQL text built by the repository for the given code_key, not a
            // record.
            response.Model = await this.myRepository.Get_insert_sqlAsync(code_key);

            if (this.myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = this.myRepository.ErrorMessage;
                // Here Message repeats ErrorMessage instead of taking the repository's Message, so
                // clients see the error text in both fields.
                response.Message = this.myRepository.ErrorMessage;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }

            // DidError was just set to false, so the logging and closing block below always runs
            // on this path.
            response.DidError = false;
            response.ErrorMessage = "";
            
            // The success message is whatever the repository left after building the SQL.
            response.Message = this.myRepository.Message;

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
		
		//getUpdateSQL
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/CodeExt/get_update_sql/{code_key}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string code_key)
        {
           // Mirrors getInsertSQLAsync step for step; only the repository call and the route
           // differ.
           string action = "getUpdateSQLAsync";
            this.loginUserName = GetLoginUserName();
            this.myRepository = new CodeExtRepository(drarovioDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Same CanCode check and early close as the insert-SQL action.
            if (!Auth.CanCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }

            // Model holds the update SQL text for code_key as built by the repository.
            response.Model = await this.myRepository.Get_update_sqlAsync(code_key);

            if (this.myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = this.myRepository.ErrorMessage;
                // As in the insert-SQL action, the error text fills both ErrorMessage and Message.
                response.Message = this.myRepository.ErrorMessage;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }

            // The response is marked successful unconditionally here, so the check below always
            // passes.
            response.DidError = false;
            response.ErrorMessage = "";
            
            response.Message = this.myRepository.Message;

            if (!response.DidError)
            {
                // The repository is closed after the Warn log entry that records the returned SQL
                // text.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }




    }
}
