/*
 * Exposes the connection records as an authorized Web API resource. The actions list keys, query
 * with filters and paging, read one record, update it fully or partly, insert, delete, and fetch
 * generated insert or update SQL for one record. Each action stores the login name and a new
 * ConnRepository in the shared fields, and every repository is built over the one CommSBPEntities
 * context created in the constructor. The action fills a response envelope with the controller and
 * action names, checks a permission through Auth, and calls the repository. It then copies the
 * repository's DidError, ErrorMessage and Message into the envelope, logs the serialized envelope
 * with NLog, and closes the repository before returning.
 */
using SBPBatchSettingData.ViewModel;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using SBPBatchSettingData.Models;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using LinqKit;
using SBPUTIL;
using Newtonsoft.Json;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 啟動連線紀錄表 API 控制器
    /// </summary>
    [Authorize]
    public class ConnController : BaseApiController
    {
        /// <summary>
        /// 啟動連線紀錄表 儲存庫
        /// </summary>
        private ConnRepository myRepository;
        /// <summary>
        /// 資料連結主體
        /// </summary>
        private CommSBPEntities sbpDbContext;
        //登入人員代碼
        private string loginUserName;

        //儲存庫名稱
        private string repository_name = "Conn";

        //辨識哪一個控制器
        private string Controller = "Conn";
        /// <summary>
        /// 建構式
        /// </summary>
        public ConnController()
        {
            // The constructor creates the only database context this controller uses; each action
            // wraps it in a fresh ConnRepository instead of reusing a repository from an earlier
            // call.
            sbpDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// GET: api/conn/GetIDList 
        /// 查詢 啟動連線紀錄表 鍵值清單
        /// </summary>
        /// <param name="pageSize">每頁資料筆數，預設：0</param>
        /// <param name="pageNumber">資料頁次，預設:0</param>
        /// <returns>ListModelResponse<string></returns>
        [HttpGet]
        [Route("api/conn/GetIDList")]
        public async Task<ListModelResponse<string>> GetIDListsAsync(int pageSize = 0, int pageNumber = 0)
        {
            string action = "GetListsAsync";
            // The login name is read before the repository is built because the repository
            // constructor takes it together with the repository name and the action name.
            loginUserName = GetLoginUserName();
            myRepository = new ConnRepository(sbpDbContext, loginUserName, repository_name, action);
            // Controller and Action are set on the envelope before anything can fail, so error
            // logs and error responses can still say which endpoint produced them.
            ListModelResponse<string> response = new ListModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // A LinqKit starter created with true matches every row while no condition has
                // been added, so this query is not filtered.
                ExpressionStarter<connViewModel> filter = PredicateBuilder.New<connViewModel>(true);


                // The ordering flag is fixed to true here, while GetListsAsync lets the caller
                // choose it.
                var modelIQ = await myRepository.QueryAsync(pageSize, pageNumber, filter, true);
                // Only the remote_conn_id of each returned row is kept, so the response carries a
                // plain list of keys and not full view models.
                response.Model = modelIQ.Select(p => p.remote_conn_id);
                // The repository reports failure through its DidError flag instead of throwing, so
                // the flag must be checked after the query. Its messages are copied into the
                // response before the early return.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository's count of matching rows, while PageRows
                // counts only the keys actually returned for this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The repository's row count is read again to pick the message. With 25 matching
                // rows and 10 on the page, the message is "Total of records: 25,current of
                // records:10".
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
                // Any exception is turned into an error response, with the text produced by
                // util.GetException, and is not rethrown. The caller always receives an envelope.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Successful calls are also logged, at Warn level with the whole serialized response,
            // and only then is the repository closed. Error paths have already closed it, so this
            // block runs only when DidError is false.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// GET: api/Conn 
        /// 查詢 啟動連線紀錄表 資料
        /// </summary>
        /// <param name="pageSize">每頁資料筆數，預設：0</param>
        /// <param name="pageNumber">資料頁次，預設:0</param>
        /// <returns>ListModelResponse<Conn></returns>
        [HttpGet]
        public async Task<ListModelResponse<connViewModel>> GetListsAsync(
       string conn_type_key = "",
       string keyword = "",
       int pageSize = 0,
       int pageNumber = 0,
       bool order_type = true
       )
        {
            // The action name logged for this endpoint is GetListsAsync.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ConnRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<connViewModel> response = new ListModelResponse<connViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // The permission check runs inside the try block, after the repository is built. A
                // refused caller therefore gets an error envelope and a logged entry, and the
                // repository is closed before the return.
                if (!Auth.CanConn())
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
                // The filter starts as match-all, so an empty conn_type_key and an empty keyword
                // return every row for the requested page.
                ExpressionStarter<connViewModel> filter = PredicateBuilder.New<connViewModel>(true);
                if (!String.IsNullOrEmpty(conn_type_key))
                {
                    // An exact match on the connection type key is added only when the caller
                    // supplies one; an empty string means "any type".
                    filter = filter.And(p => p.conn_type_key == conn_type_key);
                }
                // A second starter collects the keyword conditions. The first Or on an unstarted
                // LinqKit starter replaces its default true, so the alternatives below are ORed
                // only with each other and never with true.
                var filter2 = PredicateBuilder.New<connViewModel>(true);
                if (!String.IsNullOrEmpty(keyword))
                {
                    // The keyword is matched as a substring against five text columns. With
                    // keyword "x", a row passes if any one of remote_conn_id, db_provider,
                    // conn_string, conn_type_key or conn_type contains "x".
                    filter2 = filter2.Or(p => p.remote_conn_id.Contains(keyword));
                    filter2 = filter2.Or(p => p.db_provider.Contains(keyword));
                    filter2 = filter2.Or(p => p.conn_string.Contains(keyword));
                    filter2 = filter2.Or(p => p.conn_type_key.Contains(keyword));
                    filter2 = filter2.Or(p => p.conn_type.Contains(keyword));
                    // The keyword group is ANDed onto the main filter as one unit. With
                    // conn_type_key "A" and keyword "x", the predicate becomes conn_type_key ==
                    // "A" AND (remote_conn_id contains "x" OR ... OR conn_type contains "x").
                    filter = filter.And(filter2);
                }
                // The paging values and the caller's order flag go straight to the repository, and
                // the composed predicate is applied there.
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
                response.TotalRows = myRepository.GetTotalRows();
                // Count() runs over the returned page, so PageRows is at most the page the
                // repository produced and can be lower than TotalRows.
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
                response.DidError = true;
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
        /// GET: api/Conn/GetAsync/5 
        /// 依指定id查詢 啟動連線紀錄表 資料
        /// </summary>
        /// <param name="id">指定 id</param>
        /// <returns>SingleModelResponse<Conn></returns>
        [HttpGet]
        public async Task<SingleModelResponse<connViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ConnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<connViewModel> response = new SingleModelResponse<connViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The key filter is built before the try block, so it is ready for both the permission
            // path and the lookup.
            var filter = PredicateBuilder.New<connViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);
            try
            {
                if (!Auth.CanConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync yields the one record whose remote_conn_id equals id. When
                // nothing matches, the response Model is left as the default.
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
                // On success DidError and ErrorMessage are reset explicitly, so the envelope does
                // not carry values left by its constructor.
                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on the repository's row count after the lookup, not on
                // whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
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
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// PUT: api/Conn
        /// 更新指定 啟動連線紀錄表 資料
        /// </summary>
        /// <param name="id">資料鍵值</param>
        /// <param name="entity">連線資料結構</param>
        /// <returns>SingleModelResponse< ConnViewModel ></returns>
        [HttpPut]
        public async Task<SingleModelResponse<connViewModel>> UpdateAsync(string id, connViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged at Info level before any check, so every update
            // attempt, even a refused one, leaves a record of its payload.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<connViewModel> response = new SingleModelResponse<connViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The id from the request route overwrites remote_conn_id in the body, so the record
            // that is updated is always the one named by id, whatever key the body carries.
            entity.remote_conn_id = id;
            try
            {
                // Write actions use CanEditConn, a separate permission from the read check CanConn
                // used by the query endpoints.
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only registers the change. Nothing is written until SaveAsync runs, and
                // the text passed to it names the operation and the key.
                myRepository.Update(entity);
                await myRepository.SaveAsync(String.Format("更新{0}", id));
                // After saving, the repository's flag decides the outcome. On success the response
                // returns the entity as the caller sent it, with the id overwritten, and not a
                // fresh read from the database.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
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
                response.Message = string.Format("更新{0}失敗", id);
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
        /// PATCH: api/Conn 
        /// 更新指定 啟動連線紀錄表 部分資料
        /// </summary>
        /// <param name="id">啟動連線紀錄表 鍵值</param>
        /// <param name="entity">Delta<Conn></param>
        /// <returns>SingleModelResponse<Conn></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<connViewModel>> PatchAsync(string id, Delta<connViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is serialized and logged before the permission check, the same as the full
            // update.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<connViewModel> response = new SingleModelResponse<connViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The key filter is used twice in this action: once to load the current record and
            // again to reload it after the save.
            var filter = PredicateBuilder.New<connViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);
            connViewModel entity_old = null;

            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The stored record is loaded first because a partial update needs existing values
                // for every property the caller did not send.
                entity_old = await myRepository.SingleOrDefaultAsync(filter);
                if (entity_old != null)
                {
                    // Delta.Patch copies onto the loaded record only the properties that were
                    // present in the request body, so fields that were left out keep their stored
                    // values.
                    entity.Patch(entity_old);
                    // The patched record itself, not the Delta, is handed to Update and then saved
                    // under the same "更新" plus id label as a full update.
                    myRepository.Update(entity_old);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is recorded on the repository as an error, so the shared
                    // flag check below routes it to the error response and logging.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save the record is read again through the same filter, so
                    // the response shows the stored state after the patch.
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
        /// POST: api/Conn
        /// 建立啟動連線紀錄表 資料
        /// </summary>
        /// <param name="entity">啟動連線紀錄表 資料</param>
        /// <returns>SingleModelResponse<Conn></returns>
        [HttpPost]
        public async Task<SingleModelResponse<connViewModel>> InsertAsync(connViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The new entity is logged before the permission check, so refused inserts are also
            // recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<connViewModel> response = new SingleModelResponse<connViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body is not passed to the repository. It is turned into a repository
                // error with a message, and the error branch below reports it.
                if (entity != null)
                {
                    // Insert registers the new record, and SaveAsync commits it with a label built
                    // from the entity's remote_conn_id.
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.remote_conn_id));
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
                    // The response echoes the entity the caller posted once the save succeeds; it
                    // is not read back from the database.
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
        /// DELETE: api/Conn/5
        /// 依指定鍵值刪除指定啟動連線紀錄表 資料
        /// </summary>
        /// <param name="id">啟動連線紀錄表 指定鍵值</param>
        /// <returns>SingleModelResponse<Conn></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<connViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ConnRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<connViewModel> response = new SingleModelResponse<connViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<connViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);
            try
            {
                if (!Auth.CanEditConn())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The record is loaded first, because the repository's DeleteAsync takes the
                // entity and not the key.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    // DeleteAsync only marks the entity; the following SaveAsync, labelled with
                    // the key, is what commits the removal.
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(String.Format("刪除{0}", id));
                }
                else
                {
                    // Deleting a key that does not exist is not treated as an error. DidError is
                    // set to false and the message says no data was found, so the caller gets a
                    // success envelope with a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the deleted entity, or null when nothing matched, is returned so
                    // the caller can see what was removed.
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
        /// GET: api/Conn/get_insert_sql 
        /// 依指定remote_conn_id取得 insert 語法
        /// </summary>
        /// <param name="remote_conn_id">指定 remote_conn_id</param>
        /// <returns>SingleModelResponse<string></returns>
        [HttpGet]
        [Route("api/Conn/get_insert_sql")]
        public SingleModelResponse<string> getInsertSQL(string remote_conn_id)
        {
            string action = "getInsertSQL";
            loginUserName = GetLoginUserName();
            // This action is synchronous and has no try/catch. Unlike the actions above, it relies
            // only on the repository's DidError flag to report failure.
            myRepository = new ConnRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Producing SQL text needs only the read permission CanConn, not the edit permission.
            if (!Auth.CanConn())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository builds the insert statement for the given remote_conn_id, and the
            // text is returned as the response Model.
            response.Model = myRepository.get_insert_sql(remote_conn_id);
            // On failure the repository's messages are passed through, and the repository is
            // closed in this branch. The success branch leaves closing to the final block.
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

            // The final block logs success at Warn level and closes the repository, matching the
            // pattern of the async actions.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// GET: api/Conn/get_update_sql 
        /// 依指定remote_conn_id取得 update 語法
        /// </summary>
        /// <param name="remote_conn_id">指定 remote_conn_id</param>
        /// <returns>SingleModelResponse<string></returns>
        [HttpGet]
        [Route("api/Conn/get_update_sql")]
        public SingleModelResponse<string> getUpdateSQL(string remote_conn_id)
        {
            string action = "getUpdateSQL";
            loginUserName = GetLoginUserName();
            // Apart from the action name and the repository method it calls, this endpoint follows
            // the same steps as getInsertSQL.
            myRepository = new ConnRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // The SQL for an update also needs only CanConn, the read-level permission.
            if (!Auth.CanConn())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository builds the update statement for the given remote_conn_id; the
            // controller returns the text without inspecting it.
            response.Model = myRepository.get_update_sql(remote_conn_id);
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

            // The repository is closed here only on success; the error branch above has already
            // closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
