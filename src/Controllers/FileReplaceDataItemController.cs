/*
 * Exposes Web API endpoints to list, read, replace, partially update, insert and delete
 * file_replace_data_item rows keyed by exec_file_seq plus search_data, and to fetch strings the
 * repository builds for one such row. Every action follows the same sequence: build a
 * FileReplaceDataItemRepository over the controller's shared CommSBPEntities context, stamp the
 * response with controller and action names, check an Auth permission, call the repository, and
 * copy its DidError, ErrorMessage and Message into the response. Read actions check Auth.CanBatch
 * and write actions check Auth.CanEditBatch. Failures are logged through WriteNLog at Error level
 * and successes at Warn level, each with the serialized response. Early returns, repository
 * errors, caught exceptions and successes each close the repository once.
 */
using System;
using System.Linq;
using System.Web.Http;
using LinqKit;
using System.Threading.Tasks;
using LandeTo.Responses;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPUTIL;
using Newtonsoft.Json;


namespace LandeTo.Controllers
{
    using System.Net.Http;
    using System.Web.Http.OData;
    

    /// <summary>
    /// Only authenticated requests reach these actions; the Auth checks inside each action add the
    /// batch permissions on top of this.
    /// </summary>
    [Authorize]


    public class FileReplaceDataItemController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action with a repository bound to that action's name, so
        /// it is never reused across actions.
        /// </summary>
        private FileReplaceDataItemRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds, so all its actions share one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the repository
        /// it creates.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to every repository constructor together with the current action name.
        /// </summary>
        string repository_name = "FileReplaceDataItem";
        /// <summary>
        /// Copied into each response's Controller property and passed to every WriteNLog call.
        /// </summary>
        string Controller = "FileReplaceDataItem";

        public FileReplaceDataItemController()
            : base()
        {
            // Only the context is created here; repositories are built per action because they
            // need the action name and login user.
            drarovioDbContext = new CommSBPEntities();
        }

        // GET: /FileReplaceDataItem/

        [HttpGet]
        public async Task<ListModelResponse<file_replace_data_itemViewModel>> GetListsAsync(long exec_file_seq, string keyword = "", int pageSize = 0, int pageNumber = 0, Boolean order_type = true)
        {

            // Lists the items of one exec_file_seq, optionally narrowed by keyword; pageSize,
            // pageNumber and order_type are forwarded to QueryAsync unchanged.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileReplaceDataItemRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<file_replace_data_itemViewModel> response = new ListModelResponse<file_replace_data_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Without Auth.CanBatch the response carries the no-permission error, is logged,
                // and the repository is closed before anything is queried.
                if (!Auth.CanBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Echoed back as given, zero included, so the client sees the paging it asked for.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                    
                // predicateKeyword is only merged into predicate when a keyword exists, so an
                // empty or null keyword leaves just the exec_file_seq test.
                var predicate = PredicateBuilder.New<file_replace_data_itemViewModel>(true);
                var predicateKeyword = PredicateBuilder.New<file_replace_data_itemViewModel>(true);
                
                    
                predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);                    
                // The two keyword tests are ORed together and the group is ANDed with the
                // exec_file_seq test: keyword "abc" with exec_file_seq 7 keeps rows of 7 whose
                // search_data or replace_data contains "abc", such as a replace_data of "xabcx".
                if (!String.IsNullOrEmpty(keyword))
                {
                    predicateKeyword = predicateKeyword.Or(p => p.search_data.Contains(keyword));
                    predicateKeyword = predicateKeyword.Or(p => p.replace_data.Contains(keyword));
                    predicate = predicate.And(predicateKeyword);

                }

                // Failures the repository handles surface through its DidError flag, which is
                // checked immediately after.
                response.Model = await myRepository.QueryAsync(response.PageSize, response.PageNumber, predicate, order_type);

                if (myRepository.DidError) {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count while PageRows counts only the rows returned
                // in Model.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The choice rests on the total, so a total above zero yields the count message
                // even when PageRows is 0.
                if (myRepository.GetTotalRows() > 0) response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else response.Message = string.Format("查詢無資料");
                
                
            }
            catch (System.Exception ex)
            {
                // Any exception becomes an error response carrying the text from
                // util.GetException; the repository is closed here because the closing block below
                // skips error responses.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            // Only the success path arrives here with the repository still open, so closing here
            // gives every handled outcome exactly one Close.
            if (!response.DidError)
            {
                    WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
            }
            return response;
        }

        // GET: /FileReplaceDataItem/5

        [HttpGet]
        public async Task<SingleModelResponse<file_replace_data_itemViewModel>> GetAsync(long exec_file_seq, string search_data)
        {
            // Fetches one item by its full key through SingleOrDefaultAsync, so a missing row
            // gives a null Model rather than an error.
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileReplaceDataItemRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_replace_data_itemViewModel> response = new SingleModelResponse<file_replace_data_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;
                    
            // Both key parts must match exactly, unlike the substring keyword search in
            // GetListsAsync.
            var filter = PredicateBuilder.New<file_replace_data_itemViewModel>(true);
                                    
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);                    
            filter = filter.And(p => p.search_data == search_data);

            try
            {

                // Reading a single item needs the same Auth.CanBatch permission as listing.
                if (!Auth.CanBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError) {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Set explicitly once the repository has reported no error.
                response.DidError = false;
                response.ErrorMessage = "";

                // The message is picked from the repository's GetTotalRows, not from whether Model
                // is null.
                if (myRepository.GetTotalRows() > 0) {
                    response.Message = string.Format("查詢成功");
                }
                else {
                    response.Message = string.Format("查詢無資料");
                }
                
                
            }
            catch (System.Exception ex)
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

        
        // PUT: /FileReplaceDataItem/5

        [HttpPut]
        public async Task<SingleModelResponse<file_replace_data_itemViewModel>> UpdateAsync(long exec_file_seq, string search_data, file_replace_data_itemViewModel entity)
        {

            // Replaces a whole item: the request body is logged at Info level before the
            // permission check, then passed to Update and saved.
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileReplaceDataItemRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_replace_data_itemViewModel> response = new SingleModelResponse<file_replace_data_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The URL keys overwrite any keys in the body, so Update receives the row named in the
            // route; these assignments run before the try, so entity must be non-null on entry.
            entity.exec_file_seq = exec_file_seq;
            entity.search_data = search_data;
            try
            {
                // Write actions require Auth.CanEditBatch instead of Auth.CanBatch.
                if (!Auth.CanEditBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                myRepository.Update(entity);
                // SaveAsync receives a description built from the key, for example "更新7-abc" for
                // exec_file_seq 7 and search_data "abc".
                await myRepository.SaveAsync(string.Format("更新{0}-{1}", exec_file_seq, search_data));

                // On success Model is the entity as sent with the URL keys applied, not a row read
                // back from storage.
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
            catch (System.Exception ex)
            {
                // The failure message names the key, for example "更新7-abc失敗", so the log shows
                // which row failed.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}-{1}失敗", exec_file_seq, search_data);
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

        // PATCH: /FileReplaceDataItem/5

        [HttpPatch]
        public async Task<SingleModelResponse<file_replace_data_itemViewModel>> PatchAsync(long exec_file_seq, string search_data, Delta<file_replace_data_itemViewModel> entity)
        {

            // Applies a partial update: the stored row is loaded by key, the Delta copies onto it
            // only the properties the request set, and the patched object goes to Update and
            // SaveAsync.
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileReplaceDataItemRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_replace_data_itemViewModel> response = new SingleModelResponse<file_replace_data_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;
            
            // The same filter serves for the initial load and for reading the row again after
            // saving.
            var filter = PredicateBuilder.New<file_replace_data_itemViewModel>(true);
                                    
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);                    
            filter = filter.And(p => p.search_data == search_data);
            
            // Declared outside the try so it stays in scope across the load, patch and save steps.
            file_replace_data_itemViewModel obj = null;
            
            try
            {
                if (!Auth.CanEditBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Loading first means the Delta is applied onto the stored values, so properties
                // the request left out keep their current contents.
                obj = await myRepository.SingleOrDefaultAsync(filter);

                if (obj != null)
                {
                    // Delta.Patch writes only the changed properties of the request into obj;
                    // untouched properties remain as loaded.
                    entity.Patch(obj);
                    myRepository.Update(obj);
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}", exec_file_seq, search_data));
                }
                else
                {
                    // A missing row is turned into a repository error so the shared error branch
                    // below reports it with this message.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again with the same filter after saving, and that result
                    // becomes Model.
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
            catch (System.Exception ex)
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


        // POST: /FileReplaceDataItem/

        [HttpPost]
        public async Task<SingleModelResponse<file_replace_data_itemViewModel>> InsertAsync(file_replace_data_itemViewModel entity)
        {

            // Adds a new item from the request body, which is logged at Info level before the
            // permission check.
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileReplaceDataItemRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_replace_data_itemViewModel> response = new SingleModelResponse<file_replace_data_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is reported through the repository's error flags instead of reaching
                // InsertAsync, so it follows the same error branch as a failed save.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save description names only exec_file_seq, for example "新增7" for
                    // exec_file_seq 7.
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
                    // Model is the entity object that was passed to InsertAsync, not a row read
                    // back afterwards.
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
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // Unlike UpdateAsync, the failure message here does not include the key.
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


        // DELETE: /FileReplaceDataItem/5

        [HttpDelete]
        public async Task<SingleModelResponse<file_replace_data_itemViewModel>> DeleteAsync(long exec_file_seq, string search_data)
        {


            // Deletes one item located by its full key; the request is not logged at Info level,
            // unlike the other write actions.
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileReplaceDataItemRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_replace_data_itemViewModel> response = new SingleModelResponse<file_replace_data_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;
            
                    
            // Exact match on both key parts, as in GetAsync and PatchAsync.
            var filter = PredicateBuilder.New<file_replace_data_itemViewModel>(true);
                                    
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);                    
            filter = filter.And(p => p.search_data == search_data);

            try
            {
                if (!Auth.CanEditBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is loaded first because DeleteAsync is given the object itself rather
                // than the key values.
                file_replace_data_itemViewModel obj = await myRepository.SingleOrDefaultAsync(filter);

                if (obj != null) {
                    // SaveAsync receives a description such as "刪除7-abc" for exec_file_seq 7 and
                    // search_data "abc".
                    await myRepository.DeleteAsync(obj);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}", exec_file_seq, search_data));
                }
                else
                {
                    // Unlike PatchAsync, a missing row is not an error: DidError stays false, the
                    // message becomes the no-data text and Model stays null, so repeating a delete
                    // also returns success.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model carries the object that was deleted, or null when nothing matched.
                    response.Model = obj;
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
            catch (System.Exception ex)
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
        /// Returns in Model the string Get_insert_sqlAsync builds for the row keyed by
        /// exec_file_seq and search_data, under an explicit route; it needs only Auth.CanBatch.
        /// </summary>
        [HttpGet]
        [Route("api/FileReplaceDataItem/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq, string search_data)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileReplaceDataItemRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // This check runs without a surrounding try, like the rest of the method.
            if (!Auth.CanBatch()) {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Exceptions from this call are not caught in this method and propagate to the Web API
            // pipeline.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, search_data);
            
            if (myRepository.DidError) {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action,JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                // Message is taken from the repository even on success, unlike GetAsync which sets
                // its own text.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            
           

            // As in the other actions, only a successful response still has an open repository
            // here, so it is closed once.
            if (!response.DidError)
            {
                    WriteNLog(nlog_type.Warn, Controller, action,JsonConvert.SerializeObject(response));
                    myRepository.Close();
            }
            
            return response;
        }

        /// <summary>
        /// Same flow as getInsertSQLAsync, but Model holds the string from Get_update_sqlAsync for
        /// the same key.
        /// </summary>
        [HttpGet]
        [Route("api/FileReplaceDataItem/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq, string search_data)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileReplaceDataItemRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanBatch()) {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Exceptions from this call are not caught in this method either and propagate to the
            // Web API pipeline.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, search_data);
            
            if (myRepository.DidError) {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action,JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            
           

            // Success is logged at Warn level and the repository is closed; the error branch above
            // has already closed it.
            if (!response.DidError)
            {
                    WriteNLog(nlog_type.Warn, Controller, action,JsonConvert.SerializeObject(response));
                    myRepository.Close();
            }
            
            return response;
        }


    }
}
