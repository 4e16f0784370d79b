/*
 * Exposes Web API endpoints over file loop records, each tied to an exec_file_seq, for listing,
 * reading, updating, patching, inserting and deleting them, plus three lookups that return
 * generated insert or update SQL text and a maximum exec sequence. Every action builds a
 * FileLoopRepository over the one CommSBPEntities context that the constructor creates, and stores
 * it in the myRepository field. Each action checks Auth.CanBatch for reads or Auth.CanEditBatch
 * for writes, calls the repository, and copies the repository's DidError, ErrorMessage and Message
 * flags into a response envelope. The CRUD actions and the two SQL lookups log that envelope as
 * JSON through WriteNLog and close the repository before returning.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData;
using SBPUTIL;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData;
using System.Threading.Tasks;
using LinqKit;
using Newtonsoft.Json;
using LandeTo.Responses;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API rejects unauthenticated callers before any action runs; finer rights are checked
    /// inside each action through Auth, with CanBatch gating reads and CanEditBatch gating writes.
    /// </summary>
    [Authorize]
    public class FileLoopController : BaseApiController
    {
        /// <summary>
        /// Replaced by each action with a new repository bound to that action's name. Actions must
        /// assign it before any branch that calls Close, which is why the permission checks come
        /// after its creation.
        /// </summary>
        private FileLoopRepository myRepository;
        /// <summary>
        /// Created once per controller instance in the constructor and handed to every repository
        /// this instance builds, so they all share one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository
        /// together with the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor, while Controller is stamped on responses and log
        /// entries; both hold the same text.
        /// </summary>
        string repository_name = "FileLoop";
        string Controller = "FileLoop";
        public FileLoopController()
        {
            // Only the context is built here; the repository needs the login user and the action
            // name, which are known only inside an action.
            this.drarovioDbContext = new CommSBPEntities();
        }
        // GET api/<controller>
        [HttpGet]
        public async Task<ListModelResponse<file_loopViewModel>> GetListsAsync(long exec_file_seq , string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            //---畫面顯示參數設定
            string action = "GetListsAsync";
            // The user name is resolved per request, so a repository built in one action never
            // carries another action's name.
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileLoopRepository(drarovioDbContext , loginUserName, repository_name , action);
            // The response envelope records Controller and Action, so a serialized log entry shows
            // which endpoint produced it.
            var response = new ListModelResponse<file_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //---是否有權限
                if (!Auth.CanBatch())
                {
                    // The permission failure goes through the same envelope as data errors:
                    // DidError is set, a permission-denied ErrorMessage and a generic failure
                    // Message are written, it is logged at Error level and the repository is
                    // closed before the early return.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging values are echoed back unchanged; how QueryAsync treats the default 0
                // values is decided inside the repository.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                //---畫面搜尋條件組合
                ExpressionStarter<file_loopViewModel> predicate = PredicateBuilder.New<file_loopViewModel>(true);
                // Kept separate so the three keyword tests are OR-ed among themselves and the
                // whole group is then AND-ed to the exec_file_seq filter, instead of each test
                // being OR-ed against the sequence filter.
                ExpressionStarter<file_loopViewModel> keyword_predicate = PredicateBuilder.New<file_loopViewModel>(true);
                // The exec_file_seq filter always applies, so a list is always scoped to one exec
                // file. For example, exec_file_seq 5 with an empty keyword returns every loop row
                // of file 5.
                predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);
                // An empty keyword adds no text condition, and keyword_predicate is then never
                // used.
                if (!string.IsNullOrEmpty(keyword))
                {
                    // With LinqKit, the first Or on an unstarted starter replaces its default true
                    // instead of OR-ing with it. Without that, the keyword group would match every
                    // row.
                    keyword_predicate = keyword_predicate.Or(p => p.lc01.Contains(keyword));
                    keyword_predicate = keyword_predicate.Or(p => p.lc02.Contains(keyword));
                    keyword_predicate = keyword_predicate.Or(p => p.lc03.Contains(keyword));
                    // Example: exec_file_seq 5 and keyword "abc" yield rows of file 5 whose lc01,
                    // lc02 or lc03 contains "abc". Contains on these columns is translated by the
                    // query provider.
                    predicate = predicate.And(keyword_predicate);
                }
                //---呼叫資料存取程式
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate);
                //---如果有執行錯誤出現訊息
                if (myRepository.DidError)
                {
                    // The repository reports failures through its DidError flag rather than by
                    // throwing, so the flag must be checked after every call. Its messages are
                    // copied as they are.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //---將正確撈出來的處理存檔       
                response.TotalRows = myRepository.GetTotalRows();
                // TotalRows comes from the repository's count across all pages, while PageRows
                // counts only the rows returned. For example, 42 matches with a page size of 10
                // give the message "Total of records: 42,current of records:10".
                response.PageRows = response.Model.Count();
                // A zero total selects the "no data" message; the call still counts as a success
                // and is logged at Warn level below.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");
            }
            //---如果有catch exception出現訊息
            catch (Exception e)
            {
                // An exception leaves DidError set, so the success block below is skipped. The
                // catch therefore does its own logging and closing.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //---其他錯誤寫入Log檔與釋放資料存取池
            if (!response.DidError)
            {
                // Logging and Close are placed so that each path closes the repository exactly
                // once: early returns close themselves, the catch closes, and only a clean run
                // reaches this block.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //---關閉資料連結
                myRepository.Close();
            }
            return response;
        }
        // GET api/<controller>/5
        [HttpGet]
        public async Task<SingleModelResponse<file_loopViewModel>> GetAsync(int id)
        {
            //---畫面顯示參數設定
            string action = "GetAsync";
            // Same structure as the list action, except that the filter is built before the try
            // and selects a single row by loop_seq.
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //---畫面搜尋條件組合
            ExpressionStarter<file_loopViewModel> predicate = PredicateBuilder.New<file_loopViewModel>(true);
            // The route id is matched against loop_seq, the row key this controller uses in every
            // single-row action.
            predicate = predicate.And(p => p.loop_seq == id);
            try
            {
                //---是否有權限
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //---呼叫資料存取程式
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                //---如果有執行錯誤出現訊息
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //---將正確撈出來的處理存檔            
                response.DidError = false;
                response.ErrorMessage = "";
                // The message comes from the repository's GetTotalRows after the single lookup,
                // giving a success text when it is positive and a "no data" text otherwise, while
                // DidError stays false.
                response.Message = myRepository.GetTotalRows() > 0 ? string.Format("查詢成功") : string.Format("查詢無資料");
            }
            //---如果有catch exception出現訊息
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //---其他錯誤寫入Log檔與釋放資料存取池
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //---關閉資料連結
                myRepository.Close();
            }
            return response;
        }
        // PUT api/<controller>/5
        [HttpPut]
        public async Task<SingleModelResponse<file_loopViewModel>> UpdateAsync(int id, file_loopViewModel entity)
        {
            //---畫面顯示參數設定
            string action = "UpdateAsync";
            // The incoming body is logged at Info level before any check, so denied or failed
            // updates still leave a record of their payload.
            this.loginUserName = this.GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new FileLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any loop_seq in the body, so the URL decides which row is
            // updated.
            entity.loop_seq = id;
            try
            {
                //---是否有權限
                if (!Auth.CanEditBatch())
                {
                    // Writes use CanEditBatch, a separate right from the CanBatch needed for
                    // reads.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Null lc01 to lc03 values are stored as empty strings, so later keyword searches
                // with Contains see text instead of null.
                entity.lc01 = entity.lc01 == null ? "" : entity.lc01;
                entity.lc02 = entity.lc02 == null ? "" : entity.lc02;
                entity.lc03 = entity.lc03 == null ? "" : entity.lc03;
                //---呼叫資料存取程式
                myRepository.Update(entity);
                // Update only stages the change; SaveAsync commits it and receives a description
                // string made from the id, for example "更新7" for id 7.
                await myRepository.SaveAsync(string.Format("更新{0}" , id));
                //---如果有執行錯誤出現訊息
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //---將正確撈出來的處理存檔
                response.DidError = false;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                // The response returns the entity as submitted, after the null-to-empty
                // normalization, without reading the row back.
                response.Model = entity;
            }
            //---如果有catch exception出現訊息
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新{0}失敗" , id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //---其他錯誤寫入Log檔與釋放資料存取池
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //---關閉資料連結
                myRepository.Close();
            }
            return response;
        }

        // PATCH api/<controller>/5
        [HttpPatch]
        public async Task<SingleModelResponse<file_loopViewModel>> PatchAsync(int id, Delta<file_loopViewModel> entity)
        {
            //---畫面顯示參數設定
            string action = "PatchAsync";
            // A patch changes only the fields the client sent, by loading the stored row and
            // applying the Delta to it.
            this.loginUserName = this.GetLoginUserName();

            // The Delta wrapper itself is serialized for the log, so the entry reflects how
            // Json.NET renders that object rather than a plain view model.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new FileLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //---畫面搜尋條件組合
            ExpressionStarter<file_loopViewModel> filter = PredicateBuilder.New<file_loopViewModel>(true);
            // The filter is reused twice: once to load the row before patching and once to reload
            // it after saving.
            filter = filter.And(p => p.loop_seq == id);
            file_loopViewModel vm = null;
            try
            {
                //---是否有權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //---呼叫資料存取程式
                vm = await myRepository.SingleOrDefaultAsync(filter);
                if (vm != null)
                {
                    // Patch copies only the properties set in the request onto vm, leaving the
                    // others at their stored values.
                    entity.Patch(vm);
                    myRepository.Update(vm);
                    await myRepository.SaveAsync(string.Format("更新{0}" , id));
                }
                else
                {
                    // A missing row is reported by setting the repository's own error fields, so
                    // it flows through the shared error branch below like any repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                
                //---如果有執行錯誤出現訊息
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving, so the response shows the stored state,
                    // not the in-memory copy.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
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
            //---如果有catch exception出現訊息
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                // This message omits the id, unlike the update action's catch message.
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //---其他錯誤寫入Log檔與釋放資料存取池
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //---關閉資料連結
                myRepository.Close();
            }
            return response;
        }
        

        // POST api/<controller>
        [HttpPost]
        public async Task<SingleModelResponse<file_loopViewModel>> InsertAsync( file_loopViewModel entity)
        {
            //---畫面顯示參數設定
            string action = "InsertAsync";
            this.loginUserName = this.GetLoginUserName();

            // As in the other writes, the request body is logged before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new FileLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //---是否有權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is turned into a repository error, so the caller receives DidError
                // true and the "no source data" message.
                if (entity != null)
                {
                    // The same null-to-empty rule as in the update action, so inserted and updated
                    // rows store lc fields the same way.
                    entity.lc01 = entity.lc01 == null ? "" : entity.lc01;
                    entity.lc02 = entity.lc02 == null ? "" : entity.lc02;
                    entity.lc03 = entity.lc03 == null ? "" : entity.lc03;
                    //---呼叫資料存取程式
                    await myRepository.InsertAsync(entity);
                    // The save description uses exec_file_seq, not a row id, for example "新增5" for
                    // an insert under file 5.
                    await myRepository.SaveAsync(string.Format("新增{0}" , entity.exec_file_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                
                //---如果有執行錯誤出現訊息
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The submitted entity is returned as it stands after the insert and save
                    // calls.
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
            //---如果有catch exception出現訊息
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //---其他錯誤寫入Log檔與釋放資料存取池
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //---關閉資料連結
                myRepository.Close();
            }
            return response;
        }
        
        // DELETE api/<controller>/5
        [HttpDelete]
        public async Task<SingleModelResponse<file_loopViewModel>> DeleteAsync(int id)
        {
            //---畫面顯示參數設定
            string action = "DeleteAsync";
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //---畫面搜尋條件組合
            ExpressionStarter<file_loopViewModel> filter = PredicateBuilder.New<file_loopViewModel>(true);
            // The row is loaded first so the repository deletes a tracked view model and so the
            // deleted data can be returned.
            filter = filter.And(p => p.loop_seq == id);
            try
            {
                //---是否有權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                file_loopViewModel deldata = await myRepository.SingleOrDefaultAsync(filter);
                //---呼叫資料存取程式
                if (deldata != null)
                {
                    // DeleteAsync stages the removal, and SaveAsync with a description such as
                    // "刪除7" commits it.
                    await myRepository.DeleteAsync(deldata);
                    await myRepository.SaveAsync(string.Format("刪除{0}" , id));
                }
                else
                {
                    // Deleting a missing row counts as success: DidError stays false, the message
                    // says no data was found, and Model is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                //---如果有執行錯誤出現訊息
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response carries the row as it was before deletion, so a
                    // caller can show what was removed.
                    response.Model = deldata;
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
            //---如果有catch exception出現訊息
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //---其他錯誤寫入Log檔與釋放資料存取池
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                //---關閉資料連結
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// A custom route keyed by loop_seq; it returns generated insert SQL text instead of a row.
        /// This action and the next one have no try block, so exceptions from the repository pass
        /// to the Web API pipeline.
        /// </summary>
        [HttpGet]
        [Route("api/FileLoop/get_insert_sql/{loop_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(int loop_seq)
        {
            //---畫面顯示參數設定
            string action = "getInsertSQLAsync";
            this.loginUserName = this.GetLoginUserName();
            // The repository is built before the permission check, so the denial branch can close
            // it.
            this.myRepository = new FileLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            //---是否有權限
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            //---撈回set_insert_sql的資料
            response.Model = await myRepository.Get_insert_sqlAsync(loop_seq);
            //---如果有執行錯誤出現訊息
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            //---將正確撈出來的處理存檔   
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;
            // DidError was cleared just above, so this block always runs, logging the result at
            // Warn level and closing the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //---關閉資料連結
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Mirrors the insert SQL lookup but asks the repository for update SQL text for the given
        /// loop_seq.
        /// </summary>
        [HttpGet]
        [Route("api/FileLoop/get_update_sql/{loop_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(int loop_seq)
        {
            //---畫面顯示參數設定
            string action = "getUpdateSQLAsync";
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileLoopRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            //---是否有權限
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            //---撈回update_sql的資料
            response.Model = await myRepository.Get_update_sqlAsync(loop_seq);
            //---如果有執行錯誤出現訊息
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            //---將正確撈出來的處理存檔    
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;
            // Reached only on success, with DidError just cleared, so logging and Close always
            // happen here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //---關閉資料連結
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Returns the repository's maximum exec sequence for one exec file, as a long in Model.
        /// </summary>
        [HttpGet]
        [Route("api/FileLoop/get_max_exec_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_seq(long exec_file_seq)
        {
            this.loginUserName = this.GetLoginUserName();
            // The action name is passed as a literal because this method has no action variable,
            // and the response gets no Controller or Action values.
            this.myRepository = new FileLoopRepository(drarovioDbContext, loginUserName, repository_name, "get_max_exec_seq");
            var response = new SingleModelResponse<long>();
            //---是否有權限
            if (!Auth.CanBatch())
            {
                // A denial here is neither logged nor followed by a Close call, unlike the other
                // actions.
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            // The exec_file_seq comes from the query string, since the route template has no
            // placeholder for it.
            response.Model = await myRepository.Get_max_exec_seq(exec_file_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On error both ErrorMessage and Message receive the repository's ErrorMessage. On
                // success the repository's Message is used and ErrorMessage is cleared.
                response.Message = myRepository.ErrorMessage;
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
