/*
 * Serves Web API endpoints that list, read, update, patch, insert and delete
 * file_filter_itemViewModel records, each identified by the pair exec_file_seq and search_data,
 * and that return SQL text for one record. Every action builds a new FileFilterItemRepository over
 * the controller's single CommSBPEntities context and checks a batch permission through Auth. It
 * then runs one or two repository calls and copies the repository's DidError, ErrorMessage and
 * Message into a ListModelResponse or SingleModelResponse. Failed outcomes are logged at Error
 * level and successful ones at Warn level, each with the serialized response, and the repository
 * is closed before the response is returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System.Web.Http.OData;
using System.Linq.Expressions;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The attribute only requires an authenticated caller. Each action then runs its own Auth
    /// check: read actions use CanBatch, and actions that change data use CanEditBatch.
    /// </summary>
    [Authorize]
    public class FileFilterItemController : BaseApiController
    {

        /// <summary>
        /// Replaced at the start of every action, so it always wraps the current action's name for
        /// the repository's own use. Each action closes it on the paths it handles.
        /// </summary>
        private FileFilterItemRepository myRepository;
        /// <summary>
        /// Created once per controller instance, and passed to every repository this instance
        /// builds.
        /// </summary>
        private CommSBPEntities drarovioDbContext;

        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action before the repository is
        /// built, because the repository receives the user name in its constructor.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to the repository. The Controller field holds the same text but is used only for
        /// the response and the log entries.
        /// </summary>
        private string repository_name = "FileFilterItem";

        public FileFilterItemController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        private string Controller = "FileFilterItem";


        // GET: api/FileFilterItem/GetListsAsync

        [HttpGet]
        public async Task<ListModelResponse<file_filter_itemViewModel>> GetListsAsync(long exec_file_seq, string keyword = "",  int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The same action name goes to the repository constructor, the response and every log
            // entry for this call.
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileFilterItemRepository(drarovioDbContext, loginUserName, repository_name, action);

            //填回傳Model
            ListModelResponse<file_filter_itemViewModel> response = new ListModelResponse<file_filter_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // A denied caller gets a failed response with no Model. The repository is closed
                // here because this early return skips the closing code at the end of the method.
                if (!Auth.CanBatch())
                {
                    //註解:判斷權限
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Paging values are echoed back exactly as received, including the defaults of 0.
                // How 0 is treated is left to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                //filter
                var filter = PredicateBuilder.New<file_filter_itemViewModel>(true);

                filter = filter.And(p => p.exec_file_seq == exec_file_seq);

                // An empty or null keyword adds no text condition, so every row for exec_file_seq
                // is eligible.
                if (!String.IsNullOrEmpty(keyword))
                {
                    filter = filter.And(p => p.search_data.Contains(keyword));
                }

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                // The repository reports failures through its DidError flag rather than by
                // throwing, so this flag check is needed in addition to the catch block.
                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository's total count, while PageRows counts only
                // the rows in the returned page. For example, 42 matches with a page size of 10
                // gives TotalRows 42 and PageRows 10.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A total of zero or below gives the no-data message, which still counts as
                // success (DidError stays false).
                if (myRepository.GetTotalRows() <= 0)
                {
                    response.Message = string.Format("查詢無資料");
                }
                else
                {
                    response.Message = $"Total of records: {response.TotalRows},current of records:{response.PageRows}";
                }
            }
            catch (Exception ex)
            {
                //填入錯誤代碼
                response.DidError = true;
                // A thrown exception marks the response failed and closes the repository here.
                // Because DidError is now true, the closing block below is skipped, so Close runs
                // once on this path.
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only successful paths reach this point with DidError false. They are logged at Warn
            // level and close the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        // GET: api/FileFilterItem/GetAsync

        [HttpGet]
        public async Task<SingleModelResponse<file_filter_itemViewModel>> GetAsync(long exec_file_seq, string search_data)
        {
            string action = "GetAsync";


            loginUserName = GetLoginUserName();
            myRepository = new FileFilterItemRepository(drarovioDbContext, loginUserName, repository_name, action);

            //填回傳Model
            SingleModelResponse<file_filter_itemViewModel> response = new SingleModelResponse<file_filter_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;

            //filter
            var filter = PredicateBuilder.New<file_filter_itemViewModel>(true);
            // Both key parts must match exactly. Unlike the keyword search in GetListsAsync,
            // search_data is compared with ==.
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.search_data == search_data);

            try
            {
                if (!Auth.CanBatch())
                {
                    //註解:判斷權限
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync yields at most one record. When nothing matches, Model can
                // be null while DidError stays false.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError == true)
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

                // The message depends on the repository's total row count, not on whether Model is
                // null.
                if (myRepository.GetTotalRows() <= 0)
                {
                    response.Message = string.Format("查詢無資料");
                }
                else
                {
                    response.Message = string.Format("查詢成功");
                }
            }
            catch (Exception ex)
            {
                //填入錯誤代碼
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




        // PUT: api/FileFilterItem/UpdateAsync
        //put方法全部欄位更新 http patch結果一樣 差別:update()時如果有空值視為要update成空值,patch如果有空值則略過不update
        [HttpPut]
        public async Task<SingleModelResponse<file_filter_itemViewModel>> UpdateAsync(long exec_file_seq, string search_data, [FromBody]file_filter_itemViewModel entity)
        {
            string action = "UpdateAsync";


            loginUserName = GetLoginUserName();

            // The incoming body is logged at Info level before any permission check, so denied
            // requests are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject( entity ));
            myRepository = new FileFilterItemRepository(drarovioDbContext, loginUserName, repository_name, action);

            //填回傳Model
            SingleModelResponse<file_filter_itemViewModel> response = new SingleModelResponse<file_filter_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The key values from the request override any key values in the body. Update
            // therefore targets the record addressed by exec_file_seq and search_data, whatever
            // the body carried.
            entity.exec_file_seq = exec_file_seq;
            entity.search_data = search_data;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    //註解:判斷權限
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //註解:db動作
                myRepository.Update(entity);
                // The formatted text passed to SaveAsync names the key, for example 7-abc for
                // exec_file_seq 7 and search_data abc. How the repository uses this text is not
                // shown here.
                await myRepository.SaveAsync(String.Format("更新{0}-{1}", exec_file_seq, search_data ) );
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The returned Model is the request body with the key from the request
                    // applied, not a fresh read from the database.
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
            catch (Exception ex)
            {
                //填入錯誤代碼
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新{0}-{1}失敗", exec_file_seq, search_data);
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
        // PATCH: api/FileFilterItem/PatchAsync
        //patch方法單一欄位更新 http put結果一樣 差別:update()時如果有空值視為要update成空值,patch如果有空值則略過不update
        [HttpPatch]
        public async Task<SingleModelResponse<file_filter_itemViewModel>> PatchAsync(long exec_file_seq, string search_data, Delta<file_filter_itemViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            // Serializes the Delta wrapper as received, before any permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileFilterItemRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_filter_itemViewModel> response = new SingleModelResponse<file_filter_itemViewModel>();

            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<file_filter_itemViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.search_data == search_data);

            file_filter_itemViewModel temp_file_filter_itemViewModel = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    //註解:判斷權限
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The existing record is loaded first so that Delta.Patch can copy only the
                // properties the client sent onto it. Properties the client did not send keep
                // their stored values.
                temp_file_filter_itemViewModel = await myRepository.SingleOrDefaultAsync(filter);
                if (temp_file_filter_itemViewModel != null)
                {
                    entity.Patch(temp_file_filter_itemViewModel);
                    myRepository.Update(temp_file_filter_itemViewModel);
                    await myRepository.SaveAsync(String.Format("更新{0}-{1}", exec_file_seq, search_data));

                }
                else
                {
                    // A missing record is turned into a repository error, so the shared failure
                    // branch below reports it and closes the repository.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save, the record is read again with the same key filter,
                    // so the response shows the stored state rather than the patched object in
                    // memory.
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
            catch (Exception ex)
            {
                //填入錯誤代碼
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


        // POST api/FileFilterItem/InsertAsync

        [HttpPost]
        public async Task<SingleModelResponse<file_filter_itemViewModel>> InsertAsync([FromBody]file_filter_itemViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            // Logs the raw body, which may be null; the null case is handled after the permission
            // check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));


            myRepository = new FileFilterItemRepository(drarovioDbContext, loginUserName, repository_name, action);

            //填回傳Model
            SingleModelResponse<file_filter_itemViewModel> response = new SingleModelResponse<file_filter_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    //註解:判斷權限
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body (for example, a missing or unparsable request body) is recorded as a
                // repository error instead of being passed to InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save text contains only exec_file_seq, not search_data.
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_file_seq));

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
                    // The response echoes the inserted object. Any values the database or
                    // repository set during the insert appear only if they were written back onto
                    // this same object.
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
            catch (Exception ex)
            {
                //填入錯誤代碼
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

        // DELETE: api/FileFilterItem/DeleteAsync
        [HttpDelete]
        public async Task<SingleModelResponse<file_filter_itemViewModel>> DeleteAsync(long exec_file_seq, string search_data)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileFilterItemRepository(drarovioDbContext, loginUserName, repository_name, action);

            //填回傳Model
            SingleModelResponse<file_filter_itemViewModel> response = new SingleModelResponse<file_filter_itemViewModel>();
            response.Controller = Controller;
            response.Action = action;

            //filter
            var filter = PredicateBuilder.New<file_filter_itemViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.search_data == search_data);
            try
            {
                if (!Auth.CanEditBatch())
                {
                    //註解:判斷權限
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //註解:db動作
                file_filter_itemViewModel temp_file_filter_itemViewModel = await myRepository.SingleOrDefaultAsync(filter);
                if (temp_file_filter_itemViewModel != null)
                {
                    await myRepository.DeleteAsync(temp_file_filter_itemViewModel);
                    await myRepository.SaveAsync(String.Format("刪除{0}-{1}", exec_file_seq, search_data));
                }
                else
                {
                    // Deleting a record that does not exist counts as success. DidError is false,
                    // the not-found message is returned, and Model is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success, Model holds the deleted record as it was loaded, or null in the
                    // not-found case.
                    response.Model = temp_file_filter_itemViewModel;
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
            catch (Exception ex)
            {
                //填入錯誤代碼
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

        // GET: api/FileFilterItem/get_insert_sql

        [HttpGet]
        [Route("api/FileFilterItem/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq, string search_data)
        {
            string action = "getInsertSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileFilterItemRepository(drarovioDbContext, loginUserName, repository_name, action);

            //填回傳Model
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Unlike the other actions, the SQL-text actions have no try/catch. An exception from
            // the permission check or the repository call leaves the method without setting an
            // error response or calling Close.
            if (!Auth.CanBatch())
            {
                //註解:判斷權限
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository builds the SQL text from the two key values. Its DidError flag is
            // checked below to decide whether the call succeeded.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, search_data);
            if (myRepository.DidError == true)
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
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;

            }


            // This check is always true here, because the error branch above has already returned.
            // It keeps the same logging-and-close ending that the other actions use.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        // GET: api/FileFilterItem/get_update_sql

        [HttpGet]
        [Route("api/FileFilterItem/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq, string search_data)
        {
            // The logged action name is the route segment, not the method name, so log entries for
            // this endpoint appear under "get_update_sql".
            string action = "get_update_sql";

            loginUserName = GetLoginUserName();
            myRepository = new FileFilterItemRepository(drarovioDbContext, loginUserName, repository_name, action);

            //填回傳Model
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanBatch())
            {
                //註解:判斷權限
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Same flow as getInsertSQLAsync: permission check, repository call, then copying
            // DidError and Message into the response. Only the repository method that produces the
            // text differs.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, search_data);
            if (myRepository.DidError == true)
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

    }
}
