/*
 * Exposes read, create, update, patch and delete endpoints for file_management_extensionViewModel
 * rows keyed by exec_file_seq, plus two endpoints that return SQL text for a row. Every action
 * follows the same path: build a fresh FileManagementExtensionRepository on the shared context,
 * check a permission through Auth, call the repository, then copy its DidError, ErrorMessage and
 * Message flags into a response object. Failures are logged at Error level and successes at Warn
 * level, each with the serialized response. The repository is closed exactly once on each path
 * before the response is returned. Write actions also log their incoming payload at Info level
 * first.
 */
using System;
using System.Linq;
using System.Web.Http;
using SBPBatchSettingData.Models;
using LinqKit;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using System.Threading.Tasks;
using System.Net.Http;
using SBPBatchSettingData.Repository;
using System.Web.Http.OData;
using Newtonsoft.Json;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach any action; the Auth.CanBatch or Auth.CanEditBatch checks
    /// inside each action add a second, finer gate.
    /// </summary>
    [Authorize]
    public class FileManagementExtensionController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, with the current user and the action name, so
        /// it always reflects the request being handled.
        /// </summary>
        private FileManagementExtensionRepository myRepository;

        /// <summary>
        /// Created once per controller instance and handed to every repository the actions build,
        /// so they all share one context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        private string loginUserName;
        /// <summary>
        /// Passed to the repository as its name, while Controller is stamped on every response and
        /// log entry.
        /// </summary>
        private string repository_name = "FileManagementExtension";
        private string Controller = "FileManagementExtension";

        public FileManagementExtensionController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        // GET api/tb_file_ext_set
        [HttpGet]
        public async Task<ListModelResponse<file_management_extensionViewModel>> GetListsAsync(
            int pageSize = 0,
                int pageNumber = 0)
        {
            // The action name goes into the repository, the response and every log line, so log
            // entries can be matched to the endpoint.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // Built before the try block, so the Close call in the catch block always has an
            // instance to close.
            myRepository = new FileManagementExtensionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_management_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Reads need CanBatch. A denied caller gets a normal response with DidError set
                // rather than an HTTP error status.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // PredicateBuilder.New(true) starts from an always-true predicate, so with nothing
                // added every row matches; extra conditions would be chained with And.
                var filter = PredicateBuilder.New<file_management_extensionViewModel>(true);



                // 資料總和
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);
                // The repository reports failures through its DidError flag instead of throwing,
                // so this flag has to be checked after each repository call.
                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the count across all pages, while PageRows counts only the rows
                // returned; for example 25 matching rows with 10 returned gives "Total of records:
                // 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string
                        .Format("Total of records: {0},current of records:{1}", response.TotalRows,
                            response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");
            }
            catch (Exception e)
            {
                // Any exception is turned into a DidError response with the exception text from
                // util.GetException, so the caller always receives a response object.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches this block. Each error path has already logged and
            // closed, so Close is not called twice.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // GET api/tb_file_ext_set/5
        [HttpGet]
        public async Task<SingleModelResponse<file_management_extensionViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileManagementExtensionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_management_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<file_management_extensionViewModel>(true);
            // Narrows the always-true starting predicate to the one row whose exec_file_seq equals
            // the route id.
            filter = filter.And(p => p.exec_file_seq == id);
            try
            {
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync yields null when no row matches, which still counts as
                // success here.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";

                // Chooses the found or no-data message from the repository's total row count
                // rather than from whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢{0}成功", id);
                else
                    response.Message = string.Format("查詢{0}無資料", id);
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        // PUT api/tb_file_ext_set/5/
        [HttpPut]
        public async Task<SingleModelResponse<file_management_extensionViewModel>> UpdateAsync(long id,
            file_management_extensionViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // Logs the request body before any check, so even denied or failed writes leave a
            // record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action,
                JsonConvert.SerializeObject(entity));
            myRepository = new FileManagementExtensionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_management_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any exec_file_seq sent in the body, so the row updated is
            // always the one named in the URL.
            entity.exec_file_seq = id;
            try
            {
                // Writes need CanEditBatch, a separate permission from the CanBatch used by the
                // read actions.
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update only stages the change; SaveAsync commits it, and its text becomes the
                // repository Message used in the response on success.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Returns the entity as the caller sent it (with the route id applied), not a
                    // fresh read from the database.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // PATCH api/tb_file_ext_set/5/
        [HttpPatch]
        public async Task<SingleModelResponse<file_management_extensionViewModel>> PatchAsync(long id,
            Delta<file_management_extensionViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action,
                JsonConvert.SerializeObject(entity));
            myRepository = new FileManagementExtensionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_management_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<file_management_extensionViewModel>(true);
            // The same filter serves both the initial lookup and the re-read after saving.
            filter = filter.And(p => p.exec_file_seq == id);
            try
            {
                file_management_extensionViewModel dbentity = null;
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The stored row must be loaded first, because Delta only carries the properties
                // the caller changed.
                dbentity = await myRepository.SingleOrDefaultAsync(filter);
                // 先取得原本 Entity 內容
                if (dbentity is null == false)
                {
                    // Patch copies only the properties set in the request onto the stored entity;
                    // for example, a body holding just one field changes that field and keeps
                    // every other stored value.
                    entity.Patch(dbentity);
                    myRepository.Update(dbentity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // Sets the repository's own error flags so the shared result branch below
                    // reports the missing row like any other failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }


                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Reads the row again after saving, so the response shows the stored state
                    // rather than the patch input.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // POST api/tb_file_ext_set
        [HttpPost]
        public async Task<SingleModelResponse<file_management_extensionViewModel>> InsertAsync(
            file_management_extensionViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action,
                JsonConvert.SerializeObject(entity));
            myRepository = new FileManagementExtensionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_management_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A missing body is reported as an error through the repository flags instead of
                // reaching Insert.
                if (entity is null == false)
                {
                    myRepository.Insert(entity);

                    // The save message uses exec_file_seq as it stands on the entity at this
                    // point.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response model is the same entity object that was passed to Insert.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // DELETE api/tb_file_ext_set/5
        [HttpDelete]
        public async Task<SingleModelResponse<file_management_extensionViewModel>> DeleteAsync(
            long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileManagementExtensionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_management_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<file_management_extensionViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is looked up first, so a missing id can be told apart from a failed
                // delete.
                var entity = await myRepository.SingleOrDefaultAsync(filter);

                if (entity is null == false)
                {
                    // 需刪除
                    await myRepository.DeleteAsync(entity);
                    // DeleteAsync only marks the row; SaveAsync commits the removal and sets the
                    // success message.
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is not treated as an error: the call succeeds with a no-data
                    // message and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    // On success this copies the repository ErrorMessage instead of clearing it
                    // the way the other actions do.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("刪除{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        // GET api/tb_file_ext_set/get_insert_sql/2
        [HttpGet]
        [Route("api/tb_file_ext_set/get_insert_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            // This action and getUpdateSQLAsync have no try/catch, so an exception from the
            // repository propagates to the Web API pipeline instead of becoming a DidError
            // response.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileManagementExtensionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Generating the SQL text counts as a read, so it needs only CanBatch.
            if (Auth.CanBatch() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository builds the insert SQL text for the row with this exec_file_seq, and
            // Model carries that string back to the caller.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);

            if (myRepository.DidError == true)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        // GET api/tb_file_ext_set/get_update_sql?exec_file_seq=2
        [HttpGet]
        [Route("api/tb_file_ext_set/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            // Same flow as getInsertSQLAsync, but its route takes exec_file_seq from the query
            // string instead of the path.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileManagementExtensionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            if (Auth.CanBatch() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository builds the update SQL text for the given exec_file_seq, and any
            // failure is reported through DidError as in the other actions.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);

            if (myRepository.DidError == true)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action,
                    JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
