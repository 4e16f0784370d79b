/*
 * Exposes Web API endpoints that list, read, replace, partially edit, insert and delete
 * file_unzip_extensionViewModel records keyed by exec_file_seq, plus two endpoints that return
 * insert or update SQL text for one record. Each action records the caller's name, builds a fresh
 * FileUnZipExtensionRepository over the controller's single CommSBPEntities context, checks a
 * batch permission, calls the repository, and copies its DidError, ErrorMessage and Message values
 * into a response tagged with controller and action names. Failures come back inside the response
 * body rather than as HTTP errors. Each failure branch logs the serialized response at Error level
 * and closes the repository. Read endpoints require Auth.CanBatch and write endpoints require
 * Auth.CanEditBatch.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Controllers;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 	檔案維護 controller
    /// </summary>
    [Authorize]

    public class FileUnZipExtensionController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so it only refers to the repository of the
        /// action now running on this controller instance.
        /// </summary>
        private FileUnZipExtensionRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository the actions build,
        /// so they all work against this one context object.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Overwritten from GetLoginUserName at the start of each action and passed to that
        /// action's repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed as the name argument to every FileUnZipExtensionRepository built here.
        /// </summary>
        private string repository_name = "FileUnZipExtension";
        /// <summary>
        /// Copied into each response's Controller property and used as the category argument of
        /// every WriteNLog call.
        /// </summary>
        private string Controller = "FileUnZipExtension";

        public FileUnZipExtensionController()
        {
            // The context is built here rather than per action, so each action receives the same
            // context object.
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 	查詢多筆
        /// </summary>
        /// <param name="pageSize">每頁幾筆</param>
        /// <param name="pageNumber">第幾頁</param>
        [HttpGet]
        public async Task<ListModelResponse<file_unzip_extensionViewModel>> GetListsAsync(int pageSize = 0, int pageNumber = 0)
        {
            // Passed to the repository constructor, stored in the response and used in every log
            // line, so each log entry names the action that wrote it.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The repository is built before the permission check so the denial branch also has a
            // repository to Close.
            myRepository = new FileUnZipExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_unzip_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Without batch permission the query never runs; the caller gets DidError set and
                // an error text meaning "no permission to execute".
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller , action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Paging inputs are echoed back and passed unchanged to QueryAsync, including the
                // default of 0 for both.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // PredicateBuilder.New(true) starts from an always-true predicate, so with no And
                // clauses added the filter matches every row; conditions can be added later with
                // filter.And.
                ExpressionStarter<file_unzip_extensionViewModel> filter = PredicateBuilder.New<file_unzip_extensionViewModel>(true);


                // The repository signals failure through DidError instead of throwing, so DidError
                // must be checked before Model is trusted.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);
                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's full count and PageRows the size of the returned
                // page; with 25 matching rows and a page of 10, the message reads "Total of
                // records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A zero total gives a no-data message but DidError stays false, so an empty table
                // is not reported as a failure.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",
                                            response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response with the exception text from
                // util.GetException and a "query failed" message, so the caller still receives a
                // response object.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 	查詢單筆
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_unzip_extensionViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_unzip_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter matches on the key exec_file_seq equal to the route id; it is built
            // before the try block.
            var filter = PredicateBuilder.New<file_unzip_extensionViewModel>(true);
            filter = filter.And(p => (p.exec_file_seq == id));
            try
            {
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Model holds whatever the repository returns for this filter; the no-data case is
                // chosen further down by the row count.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // The message depends on GetTotalRows, not on Model; for id 42 it reads
                    // "查詢42成功" when rows exist and "查詢42無資料" otherwise, with DidError false in
                    // both cases.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("查詢{0}成功", id);
                    }
                    else
                    {
                        response.Message = string.Format("查詢{0}無資料", id);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch message includes the id, for example "查詢42失敗", so the log line
                // identifies the record.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only success reaches this block; it logs the full response at Warn and closes the
            // repository. Error branches already closed it, so each path closes once.
            if (response.DidError == false)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 	更新單筆，一定要給主key
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_unzip_extensionViewModel>> UpdateAsync(long id, file_unzip_extensionViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before the permission check, so denied requests
            // are recorded too.
            this.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileUnZipExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_unzip_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any exec_file_seq in the body, so the key in the URL decides
            // which record is replaced.
            entity.exec_file_seq = id;
            try
            {
                // Writing needs CanEditBatch, a separate permission from the CanBatch used by the
                // read endpoints.
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update only hands the entity to the repository; SaveAsync writes it, labelled
                // with text such as "更新42", and sets DidError and Message.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response returns the entity as submitted, not re-read from storage,
                    // unlike PatchAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Same closing step as GetAsync: Warn log and Close on success only.
            if (response.DidError == false)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 	編輯單筆(只編輯有傳入的fields) ,id , json array field list
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_unzip_extensionViewModel>> PatchAsync(long id, Delta<file_unzip_extensionViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta request body is serialized and logged at Info before the permission check.
            this.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileUnZipExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_unzip_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<file_unzip_extensionViewModel>(true);
            // The same filter is used twice: once to load the record before patching and once to
            // re-read it after saving.
            filter = filter.And(p => (p.exec_file_seq == id));
            file_unzip_extensionViewModel item = null;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The current record is loaded first because a Delta can only be applied to an
                // existing object.
                item = await myRepository.SingleOrDefaultAsync(filter);
                if (item != null)
                {
                    // Delta.Patch copies only the properties present in the request onto the
                    // loaded item and leaves the rest as loaded; the whole item then goes to
                    // Update and SaveAsync.
                    entity.Patch(item);
                    myRepository.Update(item);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is flagged on the repository itself, so the shared check
                    // below reports it as an error with the text "查無資料異常".
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save the record is queried again, so the response shows
                    // the stored state rather than the patched in-memory item.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the load, the patch, the save or the re-read all end here with
                // an "update failed" message carrying the id.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 	新增，條件式，由呼叫端決定要給哪些欄位
        /// </summary>

        [HttpPost]
        public async Task<SingleModelResponse<file_unzip_extensionViewModel>> InsertAsync(file_unzip_extensionViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The body is logged at Info before the permission check, as in the other write
            // actions.
            this.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileUnZipExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_unzip_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body skips Insert and is flagged on the repository with "查無資料來源資料", which
                // turns into an error response below.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save label uses the entity's exec_file_seq as it stands after Insert
                    // returns.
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
                    // Model is the same entity object that was passed to Insert.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The catch message carries no id, unlike the other actions.
                response.Message = string.Format("新增失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 	刪除
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_unzip_extensionViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_unzip_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<file_unzip_extensionViewModel>(true);
            filter = filter.And(p => (p.exec_file_seq == id));
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The record is loaded first and that loaded object is what DeleteAsync receives.
                var item = await myRepository.SingleOrDefaultAsync(filter);
                if (item != null)
                {
                    await myRepository.DeleteAsync(item);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Deleting an id that does not exist counts as success: DidError false,
                    // Message "查無資料" and Model null, so repeated deletes of the same id do not
                    // fail.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    // ErrorMessage is copied from the repository here instead of being set to an
                    // empty string as in the other success branches.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the deleted record, as loaded before deletion, is returned to the
                    // caller.
                    response.Model = item;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The catch message includes the id, for example "刪除42失敗".
                response.Message = string.Format("刪除{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 	getInsertSQL
        /// </summary>
        [HttpGet]
        [System.Web.Http.Route("api/tb_file_ext_set/get_insert_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            // This action has its own route under api/tb_file_ext_set and takes the record key as
            // exec_file_seq.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Only read permission is checked. This method has no try/catch, so an exception from
            // here down escapes the action instead of becoming an error response.
            if (Auth.CanBatch() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Model is the SQL text string the repository builds for the record; the controller
            // only returns it and runs nothing.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);
            // Repository errors are reported the same way as in the CRUD actions, with Error log
            // and Close.
            if (myRepository.DidError == true)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Same closing step as the other actions: Warn log and Close on success only.
            if (response.DidError == false)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 	getUpdateSQL
        /// </summary>
        [HttpGet]
        [System.Web.Http.Route("api/tb_file_ext_set/get_update_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            // Same pattern as getInsertSQLAsync, for update SQL text on its own route.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Read permission CanBatch is enough here, even though the text returned is update
            // SQL.
            if (Auth.CanBatch() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Model is the SQL text returned by Get_update_sqlAsync for the given key; nothing is
            // executed here, and with no try/catch any exception leaves the action.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);
            if (myRepository.DidError == true)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Success closes the repository after the Warn log, matching every other action in
            // this controller.
            if (response.DidError == false)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

    }
}
