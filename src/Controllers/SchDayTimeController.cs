/*
 * Web API actions for schedule day/time records: two paged list queries, a single lookup, a full
 * update, a partial patch and an insert. Each action reads the login user, builds a fresh
 * SchDayTimeRepository over the shared context, checks an Auth permission and, for line owners,
 * limits matching to records whose creator is that user. LinqKit predicates carry the filters into
 * the repository, which reports failure through DidError, ErrorMessage and Message instead of
 * throwing. Those values are copied into a response envelope, which is serialized and logged
 * through WriteNLog (Error on failure, Warn on success), and the repository is closed before
 * returning.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach any action; the finer checks (CanSch for reads, CanEditSch
    /// for writes, IsLineOwner for row scope) are made inside each action.
    /// </summary>
    [Authorize]
    public class SchDayTimeController : SchController
    {
        /// <summary>
        /// Reassigned at the start of every action and closed before that action returns, so it
        /// holds only the repository of the request being served.
        /// </summary>
        private SchDayTimeRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller builds.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of every action, before the repository and any
        /// creator predicate are built; the predicates capture this field, so it must be set first.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each repository together with the action name; Controller below is copied into
        /// every response and log entry.
        /// </summary>
        private string repository_name = "SchDayTime";
        private string Controller = "SchDayTime";

        /// <summary>
        /// Only the context is built here; the repository needs the login user and the action name,
        /// so it is created per action.
        /// </summary>
        public SchDayTimeController() {
            drarovioDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// 取得一群schViewModel
        /// </summary>
        /// <param name="keyword">關鍵字</param>
        /// <param name="ssis_job_no">服務單位</param>
        /// <param name="pageSize">每頁筆數</param>
        /// <param name="pageNumber">頁碼</param>
        /// <param name="order_type">排序種類、true升冪、false降冪</param>
        /// <returns></returns>
        [HttpGet, Route("api/Sch")]
        public async Task<Responses.ListModelResponse<schViewModel>> GetSchListsAsync(string keyword = "", string ssis_job_no = "", int pageSize = 0, int pageNumber = 0, bool order_type = true) {
            // The action name goes to the repository, the response and every log line of this
            // call.
            string action = "GetSchListsAsync";
            loginUserName = GetLoginUserName();
            // Built before the try block so that the catch block can call Close on it.
            myRepository = new SchDayTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            // 定義回應物件
            Responses.ListModelResponse<schViewModel> response = new Responses.ListModelResponse<schViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try {
                // 拒絕未經授權使用
                if (!Auth.CanSch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging values are echoed back unchanged and also passed to QueryAsync below.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // 過濾條件
                var predicate = PredicateBuilder.New<schViewModel>(true);
                var predicate2 = PredicateBuilder.New<schViewModel>(true);

                // 具批次單位擁有權限者可檢視自己服務單位內容
                if (Auth.IsLineOwner()) {
                    // A line owner sees only the records they created. Other callers with CanSch
                    // see all rows.
                    predicate = predicate.And(p => p.creator == loginUserName);
                }

                // With keyword "abc" and a line owner, the final filter is creator == user AND
                // (sch_name contains "abc" OR sch_description contains "abc" OR creator contains
                // "abc"). With an empty keyword, predicate2 is never added.
                if (!string.IsNullOrEmpty(keyword)) {
                    predicate2 = predicate2.Or(p => p.sch_name.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.sch_description.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.creator.Contains(keyword));
                    predicate = predicate.And(predicate2);
                }
                // ssis_job_no and order_type go to the repository untouched; how they filter and
                // sort is decided there.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, ssis_job_no, order_type);
                // Repository failures arrive through DidError instead of exceptions, so they are
                // checked here and returned before any counts are read.
                if (myRepository.DidError) {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count and PageRows the size of the returned page.
                // For 45 total rows and a page of 20, the message reads "Total of records:
                // 45,current of records:20".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0) {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",response.TotalRows,response.PageRows);
                }
                else {
                    // An empty result is still a success: DidError stays false and only the
                    // message changes.
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex) {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Error paths have already logged and closed the repository, so this check keeps Close
            // to a single call and logs successes at Warn level.
            if (!response.DidError) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 取得一群sch_day_timeViewModel
        /// </summary>
        /// <param name="keyword">關鍵字</param>
        /// <param name="sch_name">排程名稱</param>
        /// <param name="pageSize">每頁筆數</param>
        /// <param name="pageNumber">頁碼</param>
        /// <param name="order_type">排序種類、true升冪、false降冪</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<Responses.ListModelResponse<sch_day_timeViewModel>> GetListsAsync(string keyword = "", string sch_name = "", int pageSize = 0, int pageNumber = 0, bool order_type = true) {
            // Same flow as GetSchListsAsync, over sch_day_timeViewModel rows and with an extra
            // sch_name filter.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SchDayTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            // 定義回應物件
            Responses.ListModelResponse<sch_day_timeViewModel> response = new Responses.ListModelResponse<sch_day_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try {
                // 拒絕未經授權使用
                if (!Auth.CanSch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Only rows whose freq_type is one of these five codes are returned by this list;
                // a row with any other code never appears here.
                int[] freq_type_list = { 4, 64, 128, 256, 512 };
                // 過濾條件
                var predicate = PredicateBuilder.New<sch_day_timeViewModel>(true);
                // This condition is always applied, so the list is restricted to those codes even
                // when no other filter is given.
                predicate = predicate.And(p => (freq_type_list).Contains(p.freq_type));
                // 具批次單位擁有權限者可檢視自己服務單位內容
                if (Auth.IsLineOwner()) {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }

                // sch_name is a substring match ANDed with the other filters, not an exact name
                // match.
                if (!string.IsNullOrEmpty(sch_name)) {
                    predicate = predicate.And(p => p.sch_name.Contains(sch_name));
                }

                // The keyword searches sch_name and creator only; unlike GetSchListsAsync,
                // sch_description is not searched.
                var predicate2 = PredicateBuilder.New<sch_day_timeViewModel>(true);
                if (!string.IsNullOrEmpty(keyword)) {
                    predicate2 = predicate2.Or(p => p.sch_name.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.creator.Contains(keyword));
                    predicate = predicate.And(predicate2);
                }

                // This QueryAsync overload takes no service-unit argument, so no ssis_job_no
                // filter exists for this list.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                if (myRepository.DidError) {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0) {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",response.TotalRows,response.PageRows);
                }
                else {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex) {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// 取得一筆sch_day_timeViewModel
        /// </summary>
        /// <param name="id">排程代號</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<Responses.SingleModelResponse<sch_day_timeViewModel>> GetAsync(string id) {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SchDayTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            // 定義回應物件
            Responses.SingleModelResponse<sch_day_timeViewModel> response = new Responses.SingleModelResponse<sch_day_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // 過濾條件
            var predicate = PredicateBuilder.New<sch_day_timeViewModel>(true);
            // id is copied into a local that the predicate lambda captures as the sch_no to match.
            string sch_no = id;
            predicate = predicate.And(p => p.sch_no == sch_no);
            // The owner filter is built before the try block and only narrows the lookup. A line
            // owner asking for another user's record gets a null Model and a no-data message, not
            // an error.
            if (Auth.IsLineOwner()) {
                predicate = predicate.And(p => p.creator == loginUserName);
            }

            try {
                // 拒絕未經授權使用
                if (!Auth.CanSch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync returns null when no row matches both conditions.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                if (myRepository.DidError) {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // An explicit reset of the success fields, since no error path reached this point.
                response.DidError = false;
                response.ErrorMessage = "";
                // The message is chosen from the repository's row count, not from whether Model is
                // null.
                if (myRepository.GetTotalRows() > 0) {
                    response.Message = string.Format("查詢{0}成功",sch_no);
                }
                else {
                    response.Message = string.Format("查詢{0}無資料",sch_no);
                }
            }
            catch (Exception ex) {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 更新一筆sch_day_timeViewModel
        /// </summary>
        /// <param name="id">排程代號</param>
        /// <param name="entity">更新資料</param>
        /// <returns></returns>
        [HttpPut]
        public async Task<Responses.SingleModelResponse<sch_day_timeViewModel>> UpdateAsync(string id, [FromBody]sch_day_timeViewModel entity) {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before any permission check, so rejected
            // requests still leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchDayTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            // 定義回應物件
            Responses.SingleModelResponse<sch_day_timeViewModel> response = new Responses.SingleModelResponse<sch_day_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            string sch_no = id;
            // The id in the route overrides any sch_no in the body, so the record updated is
            // always the one named in the URL.
            entity.sch_no = sch_no;
            try {
                // 拒絕未經授權使用
                if (!Auth.CanEditSch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A line owner may update only a record they created. It is looked up by sch_no
                // and creator, and a miss gets the same "no permission" reply as a failed
                // CanEditSch check.
                if (Auth.IsLineOwner()) {
                    var filter = PredicateBuilder.New<sch_day_timeViewModel>(true);
                    filter = filter.And(p => p.sch_no == sch_no && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(filter) == null) {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // The entity returned by Update becomes the response model; it is not read back
                // from the database after saving.
                entity = myRepository.Update(entity);
                // The save message names the record by the sch_name of the updated entity.
                await myRepository.SaveAsync(string.Format("更新{0}",entity.sch_name));
                // On success, ErrorMessage and Message are copied from the repository, so any text
                // it set after saving is returned to the caller.
                if (!myRepository.DidError) {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex) {
                // Unlike the read actions, the failure message includes the sch_no that was
                // requested.
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("更新{0}失敗",sch_no);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 局部更新一筆sch_day_timeViewModel
        /// </summary>
        /// <param name="id">排程代號</param>
        /// <param name="entity">異動欄位</param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<Responses.SingleModelResponse<sch_day_timeViewModel>> PatchAsync(string id, Delta<sch_day_timeViewModel> entity) {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta object holding the changed fields is logged at Info level before
            // processing.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchDayTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            // 定義回應物件
            Responses.SingleModelResponse<sch_day_timeViewModel> response = new Responses.SingleModelResponse<sch_day_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // 過濾條件
            var filter = PredicateBuilder.New<sch_day_timeViewModel>(true);
            string sch_no = id;
            // The same filter is used to load the row, to scope it to line owners and to read it
            // back after saving. A line owner patching someone else's record therefore lands in
            // the not-found branch.
            filter = filter.And(p => p.sch_no == sch_no);
            if (Auth.IsLineOwner()) {
                filter = filter.And(p => p.creator == loginUserName);
            }

            // Stays null when the filter finds nothing, which selects the error branch below.
            sch_day_timeViewModel entityChange = null;
            try {
                // 拒絕未經授權使用
                if (!Auth.CanEditSch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                entityChange = await myRepository.SingleOrDefaultAsync(filter);
                if (entityChange != null) {
                    // Delta.Patch copies only the properties present in the request onto the
                    // loaded row, leaving every other column as stored before Update and SaveAsync
                    // run.
                    entity.Patch(entityChange);
                    myRepository.Update(entityChange);
                    await myRepository.SaveAsync(string.Format("更新{0}",entityChange.sch_name));
                }
                else {
                    // Not-found is recorded on the repository's own error flag so the shared
                    // branch below reports it. Message keeps whatever the repository last held.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError) {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving so the response shows the stored values.
                    // If the patch itself changed sch_no or creator, this reread no longer matches
                    // and Model comes back null.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex) {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                // The catch block reports a generic update failure without the sch_no, unlike
                // UpdateAsync.
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 增加一筆sch_day_timeViewModel
        /// </summary>
        /// <param name="entity">新增資料</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<Responses.SingleModelResponse<sch_day_timeViewModel>> InsertAsync([FromBody]sch_day_timeViewModel entity) {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The request body is logged before the repository is built or any permission is
            // checked.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchDayTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            Responses.SingleModelResponse<sch_day_timeViewModel> response = new Responses.SingleModelResponse<sch_day_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try {
                // 拒絕未經授權使用
                if (!Auth.CanEditSch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A missing or unreadable body leaves entity null; this is reported through the
                // repository's error flag instead of an exception.
                if (entity != null) {
                    // The entity returned by Insert becomes the response model, and its sch_name
                    // labels the save message.
                    entity = myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}",entity.sch_name));
                }
                else {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                // DidError may have been set either by SaveAsync or by the null-body branch above;
                // both are reported the same way.
                if (!myRepository.DidError) {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex) {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                // An exception during insert returns a generic failure message; the exception text
                // goes to ErrorMessage.
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
