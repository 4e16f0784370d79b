/*
 * Exposes web API actions to list, fetch, fully replace, partially update and create file export
 * script records, each returning a response envelope with controller and action names, an error
 * flag, messages and the model. Every action resolves the login user, builds a new
 * FileExportScriptRepository over the controller's single CommSBPEntities context, and checks
 * Auth: CanBatch for reads, CanEditBatch for writes. When Auth.IsOwner() holds, reads and edits
 * are narrowed to rows whose creator is that user. Repository failures arrive through its
 * DidError, ErrorMessage and Message properties and are copied into the response. Each path logs
 * the serialized response to NLog, as Error on failure or Warn on success, and closes the
 * repository before returning.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using LandeTo.Responses;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using LinqKit;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 批次作業服務
    /// </summary>
    [Authorize]
    public class FileExportScriptController : FileController
    {
        /// <summary>
        /// Replaced at the start of every action, so the repository is bound to that action's name
        /// and user; the other methods only touch it after that assignment.
        /// </summary>
        private FileExportScriptRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to every repository built here, so all
        /// actions of one instance share this context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action; the owner filters capture this
        /// field, so it must be assigned before any filter is built.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor, while Controller is copied into every response and
        /// log entry.
        /// </summary>
        private string repository_name = "FileExportScript";
        private string Controller = "FileExportScript";
        public FileExportScriptController()
        {
            drarovioDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// GetListsAsync
        /// </summary>
        /// <param name="exec_group"></param>
        /// <param name="keyword"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <param name="order_type"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<file_export_scriptViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name goes into the repository, the response and every log line, so logs
            // can be matched to the request that produced them.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportScriptRepository(drarovioDbContext, loginUserName, repository_name, action);

            //宣告回應格式
            ListModelResponse<file_export_scriptViewModel> response = new ListModelResponse<file_export_scriptViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Permission is checked before any filter or query, and the early return still
                // logs and closes the repository, because the final success block is skipped once
                // DidError is set.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    // The format string has no placeholder, so the extra empty argument is ignored
                    // and the text is returned unchanged.
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //取得頁數與比數
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                //指定篩選條件
                ExpressionStarter<file_export_scriptViewModel> filter = PredicateBuilder.New<file_export_scriptViewModel>(true);
                ExpressionStarter<file_export_scriptViewModel> ofilter = PredicateBuilder.New<file_export_scriptViewModel>(true);

                // Owners see only rows they created, and other callers see all rows; this
                // condition is ANDed, so it also limits keyword matches.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                if (!string.IsNullOrEmpty(exec_group))
                {
                    filter = filter.And(p => p.exec_group == exec_group);
                }
                // A keyword matches if it equals the sequence number or appears in note,
                // exec_group, filename or tablefullname.
                if (!string.IsNullOrEmpty(keyword))
                {
                    long exec_file_seq = 0;

                    // When parsing fails, exec_file_seq stays 0; for example, keyword "abc"
                    // compares the sequence with 0 and still searches the four text columns for
                    // "abc".
                    long.TryParse(keyword, out exec_file_seq);
                    ofilter = ofilter.Or(p => p.exec_file_seq == exec_file_seq);
                    ofilter = ofilter.Or(p => p.note.Contains(keyword));
                    ofilter = ofilter.Or(p => p.exec_group.Contains(keyword));
                    ofilter = ofilter.Or(p => p.filename.Contains(keyword));
                    ofilter = ofilter.Or(p => p.tablefullname.Contains(keyword));
                    // The OR group is added as one term, so (owner AND group AND (any keyword
                    // match)) is evaluated, not a flat mix of ANDs and ORs.
                    filter = filter.And(ofilter);
                }
                //進行資料庫查詢作業
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                //檢查資料庫是否發生錯誤
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //取得資料庫資料總數量
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                //依資料總數量決訂回應訊息
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料", "");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //紀錄服務已完成執行設訊息
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //回應json格式結果
            return response;
        }


        /// <summary>
        /// GetAsync
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_export_scriptViewModel>> GetAsync(long id)
        {
            // Same setup as the list action: the user is resolved and a repository is created for
            // this action before any check runs.
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportScriptRepository(drarovioDbContext, loginUserName, repository_name, action);

            //宣告回應格式
            SingleModelResponse<file_export_scriptViewModel> response = new SingleModelResponse<file_export_scriptViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //指定篩選條件
            ExpressionStarter<file_export_scriptViewModel> filter = PredicateBuilder.New<file_export_scriptViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //進行資料庫查詢作業
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                //檢查資料庫是否發生錯誤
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
                //依資料總數量決訂回應訊息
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
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //紀錄服務已完成執行設訊息
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //回應json格式結果
            return response;
        }

        /// <summary>
        /// UpdateAsync
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<file_export_scriptViewModel>> UpdateAsync(long id, file_export_scriptViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();
            // The incoming entity is logged before any permission check, so rejected requests are
            // also recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportScriptRepository(drarovioDbContext, loginUserName, repository_name, action);

            //宣告回應格式
            SingleModelResponse<file_export_scriptViewModel> response = new SingleModelResponse<file_export_scriptViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any exec_file_seq in the body, so the row updated is always
            // the one named in the URL.
            entity.exec_file_seq = id;
            try
            {
                //進行授權透過授權設定,設定權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // found stays true for callers who are not owners, so they skip the lookup; owners
                // must first match an existing row with this id and their own name as creator.
                bool found = true;
                if (Auth.IsOwner())
                {
                    ExpressionStarter<file_export_scriptViewModel> ownerFilter = PredicateBuilder.New<file_export_scriptViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_file_seq == id);
                    ownerFilter = ownerFilter.And(p => p.creator == loginUserName);
                    found = await myRepository.SingleOrDefaultAsync(ownerFilter) != null;
                }
                // UpdateAsync stages the replacement with the entity as sent, and SaveAsync
                // commits it with a message naming the id; any failure shows up in the
                // repository's DidError.
                if (found)
                {
                    //進行資料更新作業
                    await myRepository.UpdateAsync(entity);
                    //確認更新後進行存檔作業
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is reported through the repository's error fields, so the
                    // shared error branch below handles it the same way as a database failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                //檢查資料庫取得判定是否發生錯誤
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as submitted, with its id set from the
                    // route, rather than reading the row back from the database.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //紀錄服務已完成執行設訊息
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //回應json格式結果
            return response;
        }

        /// <summary>
        /// PatchAsync
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<file_export_scriptViewModel>> PatchAsync(long id, Delta<file_export_scriptViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            // Only the fields present in the request are in the Delta; the rest of the row keeps
            // its stored values.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportScriptRepository(drarovioDbContext, loginUserName, repository_name, action);

            //宣告回應格式
            SingleModelResponse<file_export_scriptViewModel> response = new SingleModelResponse<file_export_scriptViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //指定篩選條件
            ExpressionStarter<file_export_scriptViewModel> filter = PredicateBuilder.New<file_export_scriptViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            // Declared outside try so it stays null when the permission check returns early or the
            // lookup throws.
            file_export_scriptViewModel target = null;
            try
            {
                //進行授權透過授權設定,設定權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //搜尋查詢欲更新目標
                target = await myRepository.SingleOrDefaultAsync(filter);
                //確認是否為有效的更新目標
                if (target != null)
                {
                    //進行資料更新內容指定
                    entity.Patch(target);
                    //進行資料更新作業
                    await myRepository.UpdateAsync(target);
                    //確認更新後進行存檔作業
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                //檢查資料庫取得判定是否發生錯誤
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After saving, the row is read again with the same filter, so the response
                    // shows the stored values rather than the Delta.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //紀錄服務已完成執行設訊息
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //回應json格式結果
            return response;
        }
        /// <summary>
        /// InsertAsync
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<file_export_scriptViewModel>> InsertAsync(file_export_scriptViewModel entity)
        {
            // Creates a new record from the posted body; no ownership filter is used because there
            // is no existing row to check.
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportScriptRepository(drarovioDbContext, loginUserName, repository_name, action);

            //宣告回應格式
            SingleModelResponse<file_export_scriptViewModel> response = new SingleModelResponse<file_export_scriptViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Insert needs the same edit permission as update and patch.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //進行資料庫新增作業
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses entity.exec_file_seq as it stands after InsertAsync;
                    // this method does not set that value itself.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                //檢查資料庫取得判定是否發生錯誤
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response returns the same entity object that was passed to InsertAsync,
                    // as it stands after the insert and save.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("新增失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //紀錄服務已完成執行設訊息
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            //回應json格式結果
            return response;
        }
    }
}
