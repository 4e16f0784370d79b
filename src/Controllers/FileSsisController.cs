/*
 * Serves a paged and filtered list, a read by id, a full update, a partial update and an insert of
 * file_ssisViewModel records to signed-in callers. Each action builds a new FileSsisRepository on
 * the controller's CommSBPEntities context and checks an Auth permission first. It composes
 * LinqKit predicates that limit owner-role users to rows whose creator is their login name. It
 * then copies the repository's DidError, ErrorMessage and Message into a response envelope.
 * Handled failures log the serialized response at Error level and successes at Warn, and both
 * close the repository before returning.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using LinqKit;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using System.Web.Http.OData;

using System.Linq.Expressions;
using LandeTo.Responses;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    [Authorize]
    public class FileSsisController : FileController
    {
        /// <summary>
        /// Reassigned at the start of every action, so it always refers to the repository of the
        /// action now running; each action reads its DidError, ErrorMessage and Message after every
        /// repository call instead of catching exceptions from it.
        /// </summary>
        private FileSsisRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to every repository this controller
        /// builds, so all of them share one context.
        /// </summary>
        private SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action, then used both as the creator
        /// filter for owner-role users and as the user handed to the repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor along with the action name.
        /// </summary>
        private string repository_name = "FileSsis";
        /// <summary>
        /// Stamped onto every response and every log entry so logs can be traced back to this
        /// controller.
        /// </summary>
        private string Controller = "FileSsis";

        #region 建構式
        /// <summary>
        /// Only the context is made here; the repository is built inside each action because it
        /// needs the action name and the current login name.
        /// </summary>
        public FileSsisController()
        {
            this.sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }

        #endregion



        //    取得所有資料
        [HttpGet]
         public async Task<ListModelResponse<file_ssisViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // Used for the repository, the response and every log line of this call.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // 建立所需資料處理類別
            myRepository = new FileSsisRepository(this.sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<file_ssisViewModel> response = new ListModelResponse<file_ssisViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // The permission check sits inside the try, so an exception thrown by Auth lands
                // in the catch block instead of escaping the action; a denied call logs, closes
                // the repository and returns before any query.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //寫log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    //關閉資料連線
                    myRepository.Close();
                    return response;
                }
                // 組查詢條件
                // 顯示筆數
                response.PageSize = pageSize;
                // 目前頁次
                response.PageNumber = pageNumber;
                // New(true) starts a predicate that matches every row, so with no conditions the
                // whole table is queried, and each And below narrows it.
                var filter = PredicateBuilder.New<file_ssisViewModel>(true);
                // Kept separate so the four keyword clauses are ORed with each other and then
                // ANDed into the main filter as one group; without this they would widen the owner
                // and exec_group limits.
                var keywordFilter = PredicateBuilder.New<file_ssisViewModel>(true);
                if (Auth.IsOwner())
                {
                    // 使用者身份登入僅能只現自己的資料
                    filter = filter.And(p => p.creator == (loginUserName));
                }
                if (!string.IsNullOrEmpty(exec_group))
                {
                    filter = filter.And(p => p.exec_group == exec_group);
                }
                if (!string.IsNullOrEmpty(keyword))
                {
                    // TryParse leaves the value at 0 when the keyword is not a number, so "abc"
                    // adds the clause exec_file_seq == 0 next to the text matches, while "42"
                    // matches sequence 42 or any file_keyword, note or exec_group containing "42".
                    Int64 exec_file_seq = 0;
                    Int64.TryParse(keyword, out exec_file_seq);
                    keywordFilter = keywordFilter.Or(p => p.exec_file_seq == exec_file_seq);
                    keywordFilter = keywordFilter.Or(p => p.file_keyword.Contains(keyword));
                    keywordFilter = keywordFilter.Or(p => p.note.Contains(keyword));
                    keywordFilter = keywordFilter.Or(p => p.exec_group.Contains(keyword));
                    filter = filter.And(keywordFilter);
                }
                // 取回所有資料
                response.Model = await this.myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                // Repository failures arrive through DidError, so this check must come before the
                // row count is read; on failure the repository's messages are copied, logged and
                // the repository closed.
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    //寫log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    //關閉資料連線
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository's count while PageRows counts only the items
                // returned, e.g. 53 and 20 give "Total of records: 53,current of records:20"; a
                // count of 0 gives the no-data message instead.
                response.TotalRows = this.myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (this.myRepository.GetTotalRows() > 0)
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
                // GetException turns the exception into the error text; setting DidError here also
                // stops the final block from closing the repository a second time.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                //寫log
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                //關閉資料連線
                myRepository.Close();
            }
            // Runs only for successful calls, because every failure path above has already logged
            // at Error level and closed the repository.
            if (!response.DidError)
            {
                //寫log
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //關閉資料連線
                myRepository.Close();
            }
            return response;
        }

        // 取得id的檔案來源檔
        [HttpGet]
        public async Task<SingleModelResponse<file_ssisViewModel>> GetAsync(Int64 id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            // 建立所需資料處理類別
            myRepository = new FileSsisRepository(this.sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_ssisViewModel> response = new SingleModelResponse<file_ssisViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Built before the try; for owner-role users the extra creator clause makes another
            // user's row look absent rather than forbidden.
            var filter = PredicateBuilder.New<file_ssisViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                // 使用者身份登入僅能只現自己的資料
                filter = filter.And(p => p.creator == (loginUserName));
            }
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //寫log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    //關閉資料連線
                    myRepository.Close();
                    return response;
                }
                // 取回所有資料
                response.Model = (await myRepository.SingleOrDefaultAsync(filter));
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //寫log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    //關閉資料連線
                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on the repository's row count, not on Model, e.g. id 7 found
                // gives the success text with 7, otherwise the no-data text with 7.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢{0}失敗", id);
                //寫log
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                //關閉資料連線
                myRepository.Close();
            }
            if (!response.DidError)
            {
                //寫log
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //關閉資料連線
                myRepository.Close();
            }
            return response;
        }


        // 修改id的檔案來源檔
        [HttpPut]
        public async Task<SingleModelResponse<file_ssisViewModel>> UpdateAsync(Int64 id, [FromBody]file_ssisViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The request body is logged at Info before any permission check, so denied updates
            // are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            // 建立所需資料處理類別
            myRepository = new FileSsisRepository(this.sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_ssisViewModel> response = new SingleModelResponse<file_ssisViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any key sent in the body, so the row updated is always the
            // one named in the URL.
            entity.exec_file_seq = id;
            try
            {
                // Writing uses CanEditBatch, a separate permission from the CanBatch check on the
                // read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //寫log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    //關閉資料連線
                    myRepository.Close();
                    return response;
                }
                // Only owner-role users get this pre-check; other users go straight to the update
                // with no existence lookup.
                if (Auth.IsOwner())
                {
                    // 使用者身份登入僅能修改自己的資料
                    var filter = PredicateBuilder.New<file_ssisViewModel>(true);
                    filter = filter.And(p => p.exec_file_seq == id);
                    filter = filter.And(p => p.creator == (loginUserName));
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        // Marking the repository as failed reuses the error branch below, which
                        // skips UpdateAsync and SaveAsync and reports the not-found message.
                        this.myRepository.DidError = true;
                        this.myRepository.ErrorMessage = "查無資料異常";
                    }
                }
                if (!myRepository.DidError)
                {
                    // UpdateAsync is followed by SaveAsync carrying a message with the id; a
                    // failure in either shows up through DidError checked next.
                    await myRepository.UpdateAsync(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity rather than re-reading the stored
                    // row.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //寫log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    //關閉資料連線
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                //寫log
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                //關閉資料連線
                myRepository.Close();
            }
            if (!response.DidError)
            {
                //寫log
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //關閉資料連線
                myRepository.Close();
            }
            return response;
        }

        // 部份修改id的檔案來源檔
        [HttpPatch]
        public async Task<SingleModelResponse<file_ssisViewModel>> PatchAsync(Int64 id, [FromBody]Delta<file_ssisViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            // 建立所需資料處理類別
            myRepository = new FileSsisRepository(this.sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_ssisViewModel> response = new SingleModelResponse<file_ssisViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The same filter loads the row to patch and, after saving, reads it again for the
            // response, so both reads share the owner limit.
            var filter = PredicateBuilder.New<file_ssisViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                // 使用者身份登入僅能修改自己的資料
                filter = filter.And(p => p.creator == (loginUserName));
            }
            file_ssisViewModel response_entity = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //寫log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    //關閉資料連線
                    myRepository.Close();
                    return response;
                }
                // The stored row is loaded first because a Delta only holds the fields the caller
                // sent and cannot be saved by itself.
                response_entity = await myRepository.SingleOrDefaultAsync(filter);
                if (response_entity != null)
                {
                    // Patch copies only the properties present in the request body onto the loaded
                    // row, so omitted fields keep their stored values; the whole patched row is
                    // then updated and saved.
                    entity.Patch(response_entity);
                    await myRepository.UpdateAsync(response_entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // No row matched, either because the id does not exist or, for owner-role
                    // users, because another user created it; this sends the call to the error
                    // branch.
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Re-reading after the save returns the row as stored rather than the
                    // in-memory patched copy.
                    response.Model = (await myRepository.SingleOrDefaultAsync(filter));
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //寫log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    //關閉資料連線
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                //寫log
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                //關閉資料連線
                myRepository.Close();
            }
            if (!response.DidError)
            {
                //寫log
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //關閉資料連線
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Inserts have no owner check; any caller passing CanEditBatch may add a row.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_ssisViewModel>> InsertAsync([FromBody]file_ssisViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            // 建立所需資料處理類別
            myRepository = new FileSsisRepository(this.sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_ssisViewModel> response = new SingleModelResponse<file_ssisViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //寫log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    //關閉資料連線
                    myRepository.Close();
                    return response;
                }
                // A null body is turned into a repository error, so it follows the same logging
                // and closing path as a failed insert.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses exec_file_seq read from the entity after InsertAsync
                    // has run.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response echoes the entity object that was handed to InsertAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //寫log
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    //關閉資料連線
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("新增失敗");
                //寫log
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                //關閉資料連線
                myRepository.Close();
            }
            // As in the other actions, only a successful insert reaches this block, because every
            // failure path has already logged and closed.
            if (!response.DidError)
            {
                //寫log
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                //關閉資料連線
                myRepository.Close();
            }
            return response;
        }


    }
}
