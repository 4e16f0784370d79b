/*
 * Serves CRUD endpoints and generated SQL text for file_http_down_all records over Web API,
 * returning each result in a response envelope with DidError, ErrorMessage and Message. Every
 * action follows the same pattern: it reads the login user, builds a new FileHttpDownAllRepository
 * over the context created in the constructor, checks an Auth permission, and narrows the query
 * with LinqKit predicates. When Auth.IsOwner() is true, the query is limited to rows whose creator
 * is the current user. The action then calls the repository and copies the repository's DidError,
 * ErrorMessage and Message into the response. Finally it logs the serialized response through
 * WriteNLog and closes the repository.
 */
using LinqKit;
using Newtonsoft.Json;
using LandeTo.Responses;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData;
using System.Threading.Tasks;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action below requires an authenticated caller before it runs. The finer checks
    /// (CanBatch, CanEditBatch, IsOwner) are made inside each action.
    /// </summary>
    [Authorize]
    public class FileHttpDownAllController : BaseApiController
    {
        /// <summary>
        /// repository 本體Class
        /// </summary>
        FileHttpDownAllRepository myRepository;
        /// <summary>
        /// DbContext
        /// </summary>
        CommSBPEntities sbpDbContext;

        /// <summary>
        /// 使用者名稱
        /// </summary>
        string loginUserName;

        /// <summary>
        /// 目前功能的repository名稱
        /// </summary>
        string repository_name = "FileHttpDownAll";

        /// <summary>
        /// 目前的邏輯(業務)名稱
        /// </summary>
        string Controller = "FileHttpDownAll";
        #region 初始化建構子
        /// <summary>
        /// 初始化建構子
        /// </summary>
        public FileHttpDownAllController()
        {
            // One context is created per controller instance and handed to every repository this
            // instance builds. The fields myRepository and loginUserName are likewise overwritten
            // at the start of each action.
            sbpDbContext = new CommSBPEntities();
        }
        #endregion
        #region 基本控制項 CURD
        #region 查詢多筆
        /// <summary>
        /// 取得lists
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<file_http_down_allViewModel>> GetListsAsync(string exec_group = "", string keyword = "",   int pageSize=0, int pageNumber=0, Boolean order_type = true)
        {
            // The action name is passed to the repository and to the response, and it appears in
            // every WriteNLog call for this request.
            string action = "GetListsAsync";
            // The owner lambdas below capture this field rather than a local, so they read
            // whatever value it holds when the query runs. It must be set before any filter is
            // evaluated.
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpDownAllRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_http_down_allViewModel> response = new ListModelResponse<file_http_down_allViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // The permission check sits inside the try. A denied caller gets DidError with an
                // Error log, and the method returns before any query.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //回寫Log                    
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Paging values are echoed back unchanged. The zero defaults go to QueryAsync as
                // they are, and their meaning is left to the repository.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                #region 動態Where                
                // Starting from true means that, if no condition is added, the filter matches
                // every row. With LinqKit's ExpressionStarter, the first And replaces the default
                // instead of being combined with it.
                var filter = PredicateBuilder.New<file_http_down_allViewModel>(true);

                // This keyword group also starts as a default true. Because the first Or replaces
                // that default, the result is a pure OR of the six conditions below rather than
                // "true OR ...", which would match everything.
                var key_search = PredicateBuilder.New<file_http_down_allViewModel>(true);
                // Owner-level users only see records they created.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }
                if (!string.IsNullOrEmpty(exec_group))
                {
                    // Contains gives a substring match. For example, exec_group "RPT" matches
                    // "RPT01" and "XRPT".
                    filter = filter.And(p => p.exec_group.Contains(exec_group));
                }


                if (!string.IsNullOrEmpty(keyword))
                {
                    // When keyword is not a number, TryParse leaves 0, so this clause compares
                    // exec_file_seq with 0. For keyword "42", rows with seq 42 match, and so do
                    // rows whose text fields contain "42". For "abc", only the text clauses and a
                    // seq of 0 can match.
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);
                    key_search = key_search.Or(p => p.exec_file_seq ==exec_file_seq);
                    key_search = key_search.Or(p => p.note.Contains(keyword));
                    key_search = key_search.Or(p => p.exec_group.Contains(keyword));
                    key_search = key_search.Or(p => p.function_name.Contains(keyword));
                    key_search = key_search.Or(p => p.filename.Contains(keyword));
                    // Unlike the other text fields, field_terminator must equal the keyword
                    // exactly, not just contain it.
                    key_search = key_search.Or(p => p.field_terminator == keyword);
                    // The OR group is ANDed onto the owner and exec_group conditions, so the
                    // keyword never widens results past those limits.
                    filter = filter.And(key_search);
                }

                #endregion
                // order_type is passed straight to the repository, which decides what true and
                // false mean for sorting.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                // The repository reports failures through its DidError flag instead of throwing.
                // That flag must be checked before the result is used.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's own count. PageRows counts only the items
                // returned in Model.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message choice rests on the repository's total, not on the size of the
                // returned page.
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
                // An exception becomes an error response and the repository is closed here.
                // Because DidError is now true, the success block below skips its own Close.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //成功
            if (!response.DidError)
            {
                // Successful calls are logged at Warn level with the whole serialized response,
                // including the returned rows.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region 查詢單筆
        /// <summary>
        /// 取得單筆
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_http_down_allViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpDownAllRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_http_down_allViewModel> response = new SingleModelResponse<file_http_down_allViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The id condition and, for owners, the creator condition are combined. A record that
            // belongs to someone else looks the same as a missing one.
            var filter = PredicateBuilder.New<file_http_down_allViewModel>(true);
            filter = filter.And(p=>p.exec_file_seq ==id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                // The filter is already built but is not used when permission is denied. Reads
                // require CanBatch.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //回寫Log                    
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The lookup goes through the repository's SingleOrDefaultAsync with the combined
                // filter. Model is whatever that call returns for the id.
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
                // Both fields are reset explicitly so the response reads as success even when
                // nothing was found.
                response.DidError = false;
                response.ErrorMessage = "";
                // The found and not-found message is chosen from the repository's row count after
                // the lookup, not from Model.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }


            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //成功
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        #endregion
        #region 修改
        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<file_http_down_allViewModel>> UpdateAsync(long id, file_http_down_allViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the repository exists or permission
            // is checked, so even denied calls leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpDownAllRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_http_down_allViewModel> response = new SingleModelResponse<file_http_down_allViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overrides any exec_file_seq in the body, so a request always targets
            // the record named in the URL.
            entity.exec_file_seq = id;
           
            try
            {
                // Write actions check CanEditBatch, unlike the read actions, which check CanBatch.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //回寫Log                    
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // For owners, a record with this id and their name as creator must exist before
                // the update is allowed. Otherwise the call fails with a not-found error.
                if (Auth.IsOwner())
                {
                    var ownerFilter = PredicateBuilder.New<file_http_down_allViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_file_seq == id);
                    ownerFilter = ownerFilter.And(p => p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "查無資料異常";
                        response.Message = string.Format("更新{0}失敗", id);
                        //回寫Log
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                // Update marks the submitted entity as a whole. SaveAsync then persists it, and
                // its text argument becomes the repository's message.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as submitted (with the route id applied),
                    // not a copy read back from the store.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //回寫Log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // The error message carries the id, so a failed update can be traced in the log to
                // the record it targeted.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                //回寫Log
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
        /// 部份修改
        /// </summary>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<file_http_down_allViewModel>> PatchAsync(long id, Delta<file_http_down_allViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta object is serialized for the log as received, before the record it applies
            // to has been loaded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpDownAllRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_http_down_allViewModel> response = new SingleModelResponse<file_http_down_allViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Patch uses the same id and owner filter as the read. Owners therefore cannot patch
            // rows they did not create; the filtered lookup returns nothing for them.
            var filter = PredicateBuilder.New<file_http_down_allViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }


            file_http_down_allViewModel file_http_down_allViewModel = null;
            try
            {

                // Patching requires edit permission, not just read permission.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //回寫Log                    
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The current stored record is loaded so that only the changed fields are applied
                // on top of it.
                file_http_down_allViewModel = await myRepository.SingleOrDefaultAsync(filter);
                if (file_http_down_allViewModel != null)
                {
                    // Delta.Patch copies onto the loaded record only the properties present in the
                    // request body. Fields the caller left out keep their stored values.
                    entity.Patch(file_http_down_allViewModel);
                    myRepository.Update(file_http_down_allViewModel);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is flagged on the repository so the shared result branch
                    // below reports it as an error.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After saving, the record is read again with the same filter, so the response
                    // shows what is now stored.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //回寫Log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // Unlike the catch in UpdateAsync, this message does not include the id.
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
        #endregion
        #region 新增
        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<file_http_down_allViewModel>> InsertAsync(file_http_down_allViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The body is logged before permission is checked, the same as in UpdateAsync.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpDownAllRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_http_down_allViewModel> response = new SingleModelResponse<file_http_down_allViewModel>();
            response.Controller = Controller;
            response.Action = action;
            
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //回寫Log                    
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing request body is reported as an error through the repository flag
                // instead of being passed to InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses exec_file_seq as it stands on the entity after
                    // InsertAsync has run.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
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
                    // The response returns the same entity object that was inserted.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //回寫Log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                //回寫Log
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
        #region 刪除
        /// <summary>
        /// 刪除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<file_http_down_allViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpDownAllRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_http_down_allViewModel> response = new SingleModelResponse<file_http_down_allViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The delete target is found with the id and owner filter. An owner cannot delete
            // another user's record; it is simply not found.
            var filter = PredicateBuilder.New<file_http_down_allViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //回寫Log                    
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The record must be loaded first because the repository's DeleteAsync takes the
                // entity, not the id.
                file_http_down_allViewModel file_http_down_allViewModel = await myRepository.SingleOrDefaultAsync(filter);
                if (file_http_down_allViewModel != null)
                {
                    // The deletion is only written when SaveAsync runs. Its text becomes the
                    // repository message.
                    await myRepository.DeleteAsync(file_http_down_allViewModel);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Deleting an id that does not exist is treated as success. The response has
                    // DidError false, Message set to the not-found text, and Model null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On a real delete, the removed record is returned so the caller can see what
                    // was deleted.
                    response.Model = file_http_down_allViewModel;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //回寫Log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                //回寫Log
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
        #endregion
        #region get insert sql
        /// <summary>
        /// 取得insert sql
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileHttpDownAll/get_insert_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpDownAllRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // This action and the next one have no try/catch. An exception from the repository
            // propagates to the Web API pipeline instead of being turned into a DidError response.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                //回寫Log                    
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Owners must own the record before its SQL is generated. The check uses a separate
            // lookup because Get_insert_sqlAsync takes only the sequence number.
            if (Auth.IsOwner())
            {
                var ownerFilter = PredicateBuilder.New<file_http_down_allViewModel>(true);
                ownerFilter = ownerFilter.And(p => p.exec_file_seq == exec_file_seq);
                ownerFilter = ownerFilter.And(p => p.creator == loginUserName);
                if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                {
                    response.DidError = true;
                    response.ErrorMessage = "查無資料";
                    response.Message = string.Format("執行失敗");
                    //回寫Log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            // The generated INSERT statement is returned as plain text in Model. How it is built
            // is decided by the repository.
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
                // On success, ErrorMessage is cleared, and Message comes from the repository.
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
        #region get update sql
        /// <summary>
        /// 取得update sql
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileHttpDownAll/get_update_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpDownAllRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // The read permission CanBatch is enough to fetch generated SQL, even though the SQL
            // describes a write.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                //回寫Log                    
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The ownership check is the same as for the insert SQL. A record owned by someone
            // else gives the not-found error.
            if (Auth.IsOwner())
            {
                var ownerFilter = PredicateBuilder.New<file_http_down_allViewModel>(true);
                ownerFilter = ownerFilter.And(p => p.exec_file_seq == exec_file_seq);
                ownerFilter = ownerFilter.And(p => p.creator == loginUserName);
                if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                {
                    response.DidError = true;
                    response.ErrorMessage = "查無資料";
                    response.Message = string.Format("執行失敗");
                    //回寫Log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            // The UPDATE statement for the given sequence number is returned as text in Model.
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

            // The success log includes the full generated SQL text, because the whole response is
            // serialized.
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
