/*
 * Exposes Web API actions that list, read, update, patch, insert and delete program page menu rows
 * keyed by page_name and menu_no, and two actions that return SQL text built by the repository for
 * one row. Every action follows one pattern: read the login name, build a
 * ProgramPageMenuRepository on the controller's shared db context, check Auth permission, call the
 * repository, then copy its DidError, ErrorMessage and Message into a response that carries
 * Controller and Action labels. Reads and the SQL actions check Auth.CanPermission, and writes
 * check Auth.CanEditPermission. Failures are logged at Error level and successes at Warn level,
 * each as the serialized response. A denied or failed path closes the repository itself, and the
 * final DidError check keeps such a path from closing it a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Threading.Tasks;
using LinqKit;
using System.Web.Http.OData;
using System.Web.Security;

using SBPBatchSettingData.Models;
using LandeTo.Responses;
using SBPUTIL;
using Newtonsoft.Json;
using SBPBatchSettingData;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 程式畫面選單服務API
    /// </summary>
    [System.Web.Http.Authorize]
    public class ProgramPageMenuController : BaseApiController
    {
        /// <summary>
        /// Replaced by a new repository at the start of every action, and every later step of that
        /// action, including Close, goes through this field.
        /// </summary>
        private ProgramPageMenuRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to each repository built in this instance's
        /// actions, so all of those repositories share one context.
        /// </summary>
        private SBPBatchSettingData.Models.CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action, before the repository is built,
        /// because the repository constructor takes it.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each repository constructor with the user and action names.
        /// </summary>
        private string repository_name = "ProgramPageMenu";
        /// <summary>
        /// Label for response.Controller and for every log entry; it is not the same text as
        /// repository_name.
        /// </summary>
        private string Controller = "ProgramPage";

        public ProgramPageMenuController()
        {
            // The context exists before any action runs, so the repository created in each action
            // receives a ready context.
            drarovioDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }
        /// <summary>
        /// 程式畫面選單List
        /// </summary>
        /// <remarks>程式畫面選單List</remarks>
        /// <returns>程式畫面選單List</returns> 
        [HttpGet]
        public async Task<ListModelResponse<program_page_menuViewModel>> GetListsAsync(string menu_no = "", string page_name = "", string keyword = "", int pageSize = 0, int pageNumber = 0,
            bool order_type = true)
        {
            // Action name used three ways: in the repository constructor, in response.Action and
            // in each log entry of this method.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramPageMenuRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<program_page_menuViewModel> response = new ListModelResponse<program_page_menuViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Listing needs only Auth.CanPermission; a denied call returns at once with
                // DidError true, and no query runs.
                if (!Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;

                }
                // Paging values are echoed back exactly as given; the defaults of 0 are passed
                // unchanged to QueryAsync, which decides what they mean.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Starting from true makes a request with no filters match every row; in LinqKit
                // that starting value is dropped once the first condition is added.
                var filter = PredicateBuilder.New<program_page_menuViewModel>(true);

                //有資料才處理
                if ((!String.IsNullOrEmpty(menu_no)))
                {
                    // menu_no and page_name are exact matches and are only added when non-empty,
                    // so an empty string means no restriction rather than "equals empty".
                    filter = filter.And(p => (p.menu_no == menu_no));
                }
                if ((!String.IsNullOrEmpty(page_name)))
                {
                    filter = filter.And(p => (p.page_name == page_name));
                }
                //keyword
                var filter2 = PredicateBuilder.New<program_page_menuViewModel>(true);
                if (!String.IsNullOrEmpty(keyword))
                {
                    filter2 = filter2.Or(p => (p.page_name == keyword));
                    filter2 = filter2.Or(p => (p.menu_no == keyword));
                    // Descriptions are matched by substring through the related page and menu view
                    // models, while page_name and menu_no above need an exact keyword match.
                    filter2 = filter2.Or(p => p.program_pageViewModel.page_desc.Contains(keyword));
                    filter2 = filter2.Or(p => p.menuViewModel.menu_desc.Contains(keyword));
                    // Example: menu_no "M1" and keyword "abc" give menu_no == "M1" AND (page_name
                    // == "abc" OR menu_no == "abc" OR page_desc contains "abc" OR menu_desc
                    // contains "abc"), where the menu_no == "abc" branch can never hold alongside
                    // "M1".
                    filter = filter.And(filter2);
                }
                // The repository reports failure through its DidError flag rather than by
                // throwing, so the flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count, while PageRows counts only the rows in
                // Model, so the two can differ when paging is applied.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // An empty result is not an error: DidError stays false and only the message
                // changes to the no-data text.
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
                response.DidError = true;
                // The exception becomes text through util.GetException, so the caller receives a
                // normal response with DidError true.
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only a successful run reaches this branch; each failure path has already closed the
            // repository.
            if (!response.DidError)
            {
                // Successes are logged at Warn level with the whole serialized response, Model
                // included.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 程式畫面選單Get
        /// </summary>
        /// <remarks>程式畫面選單Get</remarks>
        /// <returns>get entity</returns>
        /// <param name="page_name">程式畫面名稱</param>
        /// <param name="menu_no">menu項次</param>
        [HttpGet]
        public async Task<SingleModelResponse<program_page_menuViewModel>> GetAsync(string page_name, string menu_no)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramPageMenuRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<program_page_menuViewModel> response = new SingleModelResponse<program_page_menuViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The filter is built before the try from both key parts; unlike GetListsAsync, an
            // empty key part is compared as given and is not skipped.
            ExpressionStarter<program_page_menuViewModel> filter = PredicateBuilder.New<program_page_menuViewModel>(true);
            filter = filter.And(p => (p.page_name == page_name));
            filter = filter.And(p => (p.menu_no == menu_no));
            try
            {
                // Reading one row needs only Auth.CanPermission, the same check as listing.
                if (!Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;

                }
                // SingleOrDefaultAsync can leave Model null when nothing matches; the repository's
                // DidError is checked before the result is described.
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
                // The message follows GetTotalRows rather than whether Model is null; e.g.
                // page_name "P01" and menu_no "2" give "查詢P01-2成功" or "查詢P01-2無資料".
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}-{1}成功", page_name, menu_no);
                }
                else
                {
                    response.Message = string.Format("查詢{0}-{1}無資料", page_name, menu_no);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                // Any exception, including one from the query itself, ends here with the generic
                // query-failed message.
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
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
        /// 程式畫面選單Update(put動作為整批更新，不可異動Key值)
        /// </summary>
        /// <remarks>程式畫面選單Update(put動作為整批更新，不可異動Key值)</remarks>
        /// <returns>update entity</returns>
        /// <param name="page_name">程式畫面名稱</param>
        /// <param name="menu_no">menu項次</param>
        /// <param name="entity">to update entity</param>
        [HttpPut]
        public async Task<SingleModelResponse<program_page_menuViewModel>> UpdateAsync(string page_name, string menu_no,
            program_page_menuViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before permission is checked, so a denied
            // request still leaves this entry.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ProgramPageMenuRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<program_page_menuViewModel> response = new SingleModelResponse<program_page_menuViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //先回填key值
            entity.page_name = page_name;
            entity.menu_no = menu_no;
            // The key assignments above run before the try, so entity must be non-null; a body
            // carrying page_name "A" sent with page_name "B" is updated as "B".
            try
            {
                // Every write action checks Auth.CanEditPermission instead of Auth.CanPermission.
                if (!Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;

                }
                // Update is followed by SaveAsync, which receives the "更新{page_name}-{menu_no}"
                // text; the outcome is read from DidError afterwards, not from a return value.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}-{1}", page_name, menu_no));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // On success Model is the submitted entity with its keys replaced, not a fresh
                    // read, and ErrorMessage is whatever text the repository left.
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
                response.ErrorMessage = util.GetException(ex);
                // The catch message names the key pair, so the log shows which row failed.
                response.Message = string.Format("更新{0}-{1}失敗", page_name, menu_no);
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
        /// 程式畫面選單Patch(patch動作為個別欄位更新，不可異動Key值)
        /// </summary>
        /// <remarks>程式畫面選單Patch(patch動作為個別欄位更新，不可異動Key值)</remarks>
        /// <returns>update entity</returns>
        /// <param name="page_name">程式畫面名稱</param>
        /// <param name="menu_no">menu項次</param>
        /// <param name="entity">to patch entity</param>
        [HttpPatch]
        public async Task<SingleModelResponse<program_page_menuViewModel>> PatchAsync(string page_name, string menu_no, Delta<program_page_menuViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ProgramPageMenuRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<program_page_menuViewModel> response = new SingleModelResponse<program_page_menuViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Both key parts must match, so the lookup addresses a single row.
            ExpressionStarter<program_page_menuViewModel> filter = PredicateBuilder.New<program_page_menuViewModel>(true);
            filter = filter.And(p => (p.page_name == page_name));
            filter = filter.And(p => (p.menu_no == menu_no));
            // Declared outside the try and left null when permission is denied or no row matches.
            program_page_menuViewModel updateEntity = null;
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
                // The stored row is loaded first because a Delta carries only the properties
                // present in the request, not a whole entity.
                updateEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (updateEntity != null)
                {
                    // Delta.Patch copies only the properties set in the request onto the loaded
                    // row; a request that sets one field leaves every other field as it was read.
                    entity.Patch(updateEntity);
                    myRepository.Update(updateEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}", page_name, menu_no));
                }
                else
                {
                    // A missing row is turned into a repository error, so it takes the shared
                    // error branch below with ErrorMessage "查無資料異常".
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving, so Model shows the stored state rather
                    // than the patched object in memory.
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
                response.ErrorMessage = util.GetException(ex);
                // Unlike UpdateAsync, this catch message carries no key values.
                response.Message = string.Format("更新失敗");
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
        /// 新增資料(List)
        /// </summary>
        /// <remarks>新增資料(List)</remarks>
        /// <returns>post entity</returns>
        /// <param name="entity">to post entity</param>
        [HttpPost]
        [Route("api/ProgramPageMenu/AddList")]
        public async Task<SingleModelResponse<string>> InsertListAsync(IEnumerable<program_page_menuViewModel> entity)
        {
            string action = "InsertListAsync";
            loginUserName = GetLoginUserName();
            // The whole incoming list is serialized into one Info entry before permission is
            // checked.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ProgramPageMenuRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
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
                // A null list is flagged on the repository instead of throwing, so it takes the
                // common error branch; an empty list is non-null and still goes through Insert and
                // SaveAsync.
                if (entity != null)
                {
                    // The whole list goes to one Insert and one SaveAsync, whose message is the
                    // fixed text "新增" with no key values.
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增"));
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
                    // Success returns an empty string; the inserted rows are not echoed back.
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
                response.ErrorMessage = util.GetException(ex);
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

        /// <summary>
        /// 程式畫面選單Insert(新增資料)
        /// </summary>
        /// <remarks>程式畫面選單Insert(新增資料)</remarks>
        /// <returns>post entity</returns>
        /// <param name="entity">to post entity</param>
        [HttpPost]
        public async Task<SingleModelResponse<program_page_menuViewModel>> InsertAsync(program_page_menuViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ProgramPageMenuRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<program_page_menuViewModel> response = new SingleModelResponse<program_page_menuViewModel>();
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
                if (entity != null)
                {
                    // Keys are read from the body for the save message; e.g. page_name "P01" and
                    // menu_no "3" give "新增P01-3".
                    string page_name = entity.page_name;
                    string menu_no = entity.menu_no;
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}-{1}", page_name, menu_no));
                }
                else
                {
                    // A null body is flagged as a repository error so the branch below reports it
                    // with "查無資料來源資料".
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is the entity as submitted, not re-read after saving.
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
                response.ErrorMessage = util.GetException(ex);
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

        /// <summary>
        /// 程式畫面選單Delete(刪除資料)
        /// </summary>
        /// <remarks>程式畫面選單Delete(刪除資料)</remarks>
        /// <returns>delete entity</returns>
        /// <param name="page_name">程式畫面名稱</param>
        /// <param name="menu_no">menu項次</param>

        [HttpDelete]
        public async Task<SingleModelResponse<program_page_menuViewModel>> DeleteAsync(string page_name, string menu_no)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramPageMenuRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<program_page_menuViewModel> response = new SingleModelResponse<program_page_menuViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Both key parts must match, so the lookup addresses a single row.
            ExpressionStarter<program_page_menuViewModel> filter = PredicateBuilder.New<program_page_menuViewModel>(true);
            filter = filter.And(p => (p.page_name == page_name));
            filter = filter.And(p => (p.menu_no == menu_no));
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
                // The row is loaded first because DeleteAsync takes the entity, not the keys.
                var updateEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (updateEntity != null)
                {
                    await myRepository.DeleteAsync(updateEntity);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}", page_name, menu_no));
                }
                else
                {
                    // Deleting a row that does not exist is reported as success: DidError false,
                    // Message "查無資料", Model null, and the Warn entry is still written.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the removed row as it was loaded before deletion.
                    response.Model = updateEntity;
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
                response.ErrorMessage = util.GetException(ex);
                // The catch message carries no key values, so the logged response holds only the
                // exception text to locate the row.
                response.Message = string.Format("刪除失敗");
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
        /// Returns the string produced by the repository's Get_insert_sqlAsync for one page_name
        /// and menu_no pair, under read permission only.
        /// </summary>
        [HttpGet]
        [Route("api/ProgramPageMenu/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string page_name, string menu_no)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramPageMenuRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // This action has no try/catch, so an exception from the repository call leaves the
            // method instead of becoming an error response, and Close is not reached on that path.
            if (!Auth.CanPermission())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;

            }
            // Both key parts are passed without checks; empty or null values reach the repository
            // as given.
            response.Model = await myRepository.Get_insert_sqlAsync(page_name, menu_no);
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
                // On success only the repository's Message is copied; the SQL text is already in
                // Model.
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
        /// Same flow as getInsertSQLAsync, returning the text from Get_update_sqlAsync under read
        /// permission.
        /// </summary>
        [HttpGet]
        [Route("api/ProgramPageMenu/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string page_name, string menu_no)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramPageMenuRepository(drarovioDbContext, loginUserName, repository_name, action);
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
            // As in getInsertSQLAsync, there is no try/catch, so an exception here propagates to
            // the caller without closing the repository.
            response.Model = await myRepository.Get_update_sqlAsync(page_name, menu_no);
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
                // ErrorMessage is cleared and the repository's Message passed through, matching
                // getInsertSQLAsync.
                response.Message = myRepository.Message;
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
