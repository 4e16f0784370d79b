/*
 * Exposes Web API actions that list, read, insert, replace, patch and delete
 * audit_table_settingsViewModel rows keyed by schemaname and tablename, plus two routes that
 * return SQL text produced by the repository. Each action follows the same sequence: read the
 * login user name, build a new AuditTableRepository over the shared context, create a response
 * stamped with the controller and action names, check an Auth permission, then call the repository
 * and copy its DidError, ErrorMessage and Message into the response. When Auth.IsOwner() is true,
 * reads, patches, deletes and updates only reach rows whose creator equals the login user.
 * Successful calls are logged at Warn level and close the repository.
 */
using System;
using System.Web.Http;
using System.Threading.Tasks;
using System.Web.Http.OData;
using System.Linq.Expressions;
using LinqKit;
using System.Linq;

using Newtonsoft.Json;
using NLog;
using LandeTo.Responses;
using SBPUTIL;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 異動清單撰寫
    /// </summary>
    [Authorize]
    public class AuditTableController : BaseApiController
    {
        // 注入相依物件
        private AuditTableRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller builds,
        /// so all actions on one controller instance share this one context.
        /// </summary>
        private CommSBPEntities sbpDbContext;

        /// <summary>
        /// Passed to each AuditTableRepository as a constructor argument, separate from Controller,
        /// which only labels responses and log entries.
        /// </summary>
        private string repository_name = "AuditTable";  //紀錄最後異動目的檔名
        private string Controller = "AuditTable";  //紀錄查詢檔名

        /// <summary>
        /// Set at the start of each action and read by the owner-filter lambdas through this
        /// instance, so a filter uses whatever value the field holds when its query runs, not the
        /// value at the time the lambda was built.
        /// </summary>
        string loginUserName; //登入使用者名稱

        /// <summary>
        /// 建構子
        /// </summary>
        public AuditTableController()
        {
            // The context is the only state built here; the repository is built inside each action
            // because it takes that action's name as a constructor argument.
            sbpDbContext = new CommSBPEntities();

        }
        //使用linqkit必須安裝LinqKit.EntityFramework套件
        /// <summary>
        /// 取得清單
        /// </summary>
        /// <param name="keyword">keyword schema名稱.table名稱</param>
        /// <param name="pageSize">每頁筆數</param>
        /// <param name="pageNumber">第幾頁</param>
        /// <param name="order_type">排序方式</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<audit_table_settingsViewModel>> GetListsAsync(string keyword = "",
                                        int pageSize = 0, int pageNumber = 0, bool order_type=true)
        {

            #region 定義此次執行的action
            // This name goes into the repository, the response and every log entry written for
            // this call.
            string action = "GetListsAsync";
            #endregion

            #region 取得抛送的loginUserName
            loginUserName = this.GetLoginUserName();
            #endregion

            #region 基於泛型產生Repository物件
            // A fresh repository is built on every call so it carries this call's user and action
            // name; the myRepository field is overwritten, not reused.
            myRepository = new AuditTableRepository(
                    sbpDbContext,
                    loginUserName,
                    repository_name,
                    action
                );
            #endregion



            #region 定義回傳訊息物件
            // Controller and Action are filled in first so every response, including permission
            // failures, identifies where it came from.
            ListModelResponse<audit_table_settingsViewModel> response = new ListModelResponse<audit_table_settingsViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #endregion

            try
            {
                #region 檢查是否有執行的權限 
                // 如果屬於資料異動包，則判斷是否有權限，否則不判斷
                // 可以決定是否撰寫這一段
                if (!Auth.CanTable())
                {
                    // A permission failure is returned in the response body with DidError set; it
                    // is logged as Error and the repository is closed before returning.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //記錄為錯誤
                    this.WriteNLog(nlog_type.Error,
                                    this.Controller,
                                    action,
                                    JsonConvert.SerializeObject(response)
                                );
                    myRepository.Close();//釋放連線資源
                    return response;
                }
                #endregion
                #region 輸入的關鍵字處理
                // schemaname and tablename stay empty unless the keyword splits into exactly two
                // parts; the lambdas below capture these locals, so they must keep their values
                // until the query has run.
                string schemaname = "";
                string tablename = "";
                // Set when the keyword starts with '=', which switches table-name matching from a
                // substring test (Contains) to exact equality.
                bool tablename_not_like = false;
                //防止錯誤
                response.PageSize = pageSize;
                // Paging values are echoed back before the query runs, so even a failed search
                // returns them.
                response.PageNumber = pageNumber;

                //將keyword放入predicate
                ExpressionStarter<audit_table_settingsViewModel> p = PredicateBuilder.New<audit_table_settingsViewModel>(true);
               

                //準備entity欄位連線預測器使用
                ExpressionStarter<audit_table_settingsViewModel> or_push = PredicateBuilder.New<audit_table_settingsViewModel>(true);


                //Owner
                if (Auth.IsOwner())
                {
                    // For owners every list query is limited to rows they created; this clause is
                    // ANDed with whatever keyword filter is built below.
                    p = p.And(x => x.creator == loginUserName);
                }

                // like查詢
                if (!string.IsNullOrEmpty(keyword))
                {

                    // 欄位比對模式
                    // 如果包含等於符號，則進行直接比對
                    if (keyword.StartsWith("="))
                    {
                        // The leading '=' is stripped before splitting, e.g. '=dbo.users' becomes
                        // 'dbo.users' with exact table matching turned on.
                        tablename_not_like = true;
                        keyword = keyword.Substring(1);
                    }
                    // 檢查是否為abc.xyz的型態

                    string[] arrKeyword = keyword.Split('.');
                    // Only exactly two parts count as schema.table: 'dbo.users' gives schema 'dbo'
                    // and table 'users', while 'a.b.c' or 'users' leave both empty and fall
                    // through to the whole-keyword search below.
                    if (arrKeyword.Length == 2)
                    {
                        schemaname = arrKeyword[0];
                        tablename = arrKeyword[1];
                    }

                    // For 'abc.' the split gives schema 'abc' and an empty table part, so only the
                    // schema filter is added.
                    if (!string.IsNullOrEmpty(schemaname))
                    {
                        p = p.And(x => x.schemaname == schemaname);
                    }
               
                    if (!string.IsNullOrEmpty(tablename))
                    {
                        //not_like is false, means it's like search condition
                        if (!tablename_not_like)
                        {
                            // Default table matching is a substring test; with '=dbo.users' the
                            // exact-equality branch below is taken instead.
                            p = p.And(x => x.tablename.Contains(tablename));
                        }
                        else
                        {
                            p = p.And(x => x.tablename == tablename);
                        }
                    }
                    // No schema part was found, so the whole keyword is tried against both
                    // columns: 'users' gives schemaname == 'users' OR tablename contains 'users'.
                    // For '.xyz' the table filter above has already been added, so this OR group
                    // is ANDed with it.
                    if (string.IsNullOrEmpty(schemaname))
                    {
                        // or_push is a LinqKit starter whose default true is used only while no
                        // condition has been added, so this first Or replaces that default instead
                        // of OR-ing with true, which would match every row.
                        or_push = or_push.Or(x => x.schemaname == keyword);
                        //not_like is false, means it's like search condition
                        if (!tablename_not_like)
                        {
                            or_push = or_push.Or(x => x.tablename.Contains(keyword));
                        }
                        else
                        {
                            or_push = or_push.Or(x => x.tablename == keyword);
                        }

                        //外部and push
                        p = p.And(or_push);
                    }


                }
                #endregion


                //執行 長資料查詢與計算
                response.Model = await myRepository.QueryAsync<audit_table_settingsViewModel>(
                                                      pageSize, pageNumber, p, order_type);
                // 針對錯誤進行訊息導出
                if (myRepository.DidError)
                {
                    // Repository failures arrive through its DidError flag rather than as
                    // exceptions; the message fields are copied, the response is logged as Error
                    // and the repository is closed before returning.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error,
                                   this.Controller,
                                   action, JsonConvert.SerializeObject(response));
                    myRepository.Close();//釋放連線資源
                    return response;
                }
                // 計算總比數
                response.TotalRows = myRepository.GetTotalRows();
                // TotalRows comes from the repository's GetTotalRows(), while PageRows counts only
                // the rows actually returned in Model.
                response.PageRows = response.Model.Count();
                // The repository count, not the number of rows in this page, decides between the
                // totals message and the no-data message.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = $"Total of records: {response.TotalRows},current of records:{response.PageRows}";
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Exceptions become an error response carrying the text from
                // util.GetException(ex); the repository is closed here because the success block
                // below is skipped.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error,
                               this.Controller,
                               action,
                               JsonConvert.SerializeObject(response)
                               );
                myRepository.Close();//釋放連線資源
            }
            // Only a successful call reaches this block, which logs the whole serialized response
            // at Warn level and closes the repository; the error paths above close it themselves.
            if (response.DidError == false)
            {
                //記錄為警告
                this.WriteNLog(nlog_type.Warn,
                               this.Controller,
                               action,
                               JsonConvert.SerializeObject(response)
                               );
                myRepository.Close();//釋放連線資源
            }
            return response;
        }



        /// <summary>
        /// 根據 schemaname、tablename，取得整個Row 的內容
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<audit_table_settingsViewModel>> GetAsync(string schemaname, string tablename)
        {

            #region 定義此次執行的action
            string action = "GetAsync";
            #endregion

            #region 取得抛送的loginUserName
            loginUserName = this.GetLoginUserName();
            #endregion

            #region 基於泛型產生Repository物件
            myRepository = new AuditTableRepository(
                    sbpDbContext,
                    loginUserName,
                    repository_name,
                    action
                );
            #endregion



            #region 定義回傳訊息物件
            SingleModelResponse<audit_table_settingsViewModel> response 
                                = new SingleModelResponse<audit_table_settingsViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #endregion
            // Exact match on both key columns, plus the creator clause for owners; the predicate
            // is built before the permission check but only used after the check passes.
            ExpressionStarter<audit_table_settingsViewModel> p = PredicateBuilder.New<audit_table_settingsViewModel>(true);

            p = p.And(x => x.schemaname == schemaname);
            p = p.And(x => x.tablename == tablename);
            if (Auth.IsOwner())
            {
                p = p.And(x => x.creator == loginUserName);
            }

            try
            {
                #region 檢查是否有執行的權限 
                // 如果屬於資料異動包，則判斷是否有權限，否則不判斷
                // 可以決定是否撰寫這一段
                if (!Auth.CanTable())
                {
                    // Unlike the list action, a permission failure here returns without writing a
                    // log entry.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                #endregion

                response.Model = await myRepository.SingleOrDefaultAsync<audit_table_settingsViewModel>(p);

                // 針對錯誤進行訊息導出
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                // 沒錯的話
                response.DidError = false;
                response.ErrorMessage = "";
                // The message is chosen from the repository's GetTotalRows() after the single-row
                // lookup, not from whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"查詢成功");
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The failure message embeds the requested key, so schemaname 'dbo' and tablename
                // 'users' give a message naming dbo.users.
                response.Message = string.Format("查詢{0}.{1}失敗", schemaname, tablename);
            }
            // Only the success path logs at Warn level and closes the repository here.
            if (response.DidError == false)
            {
                //記錄為警告
                this.WriteNLog(nlog_type.Warn,
                               this.Controller,
                               action,
                               JsonConvert.SerializeObject(response)
                               );
                myRepository.Close();//釋放連線資源
            }
            return response;


        }



        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<audit_table_settingsViewModel>> UpdateAsync(string schemaname, string tablename, audit_table_settingsViewModel entity)
        {

            #region 定義此次執行的action
            string action = "UpdateAsync";
            #endregion

            #region 取得抛送的loginUserName
            loginUserName = this.GetLoginUserName();

            // The incoming entity is logged at Info before any permission check, so rejected
            // requests still leave a record of what was sent.
            this.WriteNLog(nlog_type.Info,
                                   this.Controller,
                                   action,
                                   JsonConvert.SerializeObject(entity)
                                   );
            #endregion

            #region 基於泛型產生Repository物件
            myRepository = new AuditTableRepository(
                    sbpDbContext,
                    loginUserName,
                    repository_name,
                    action
                );
            #endregion

            // The schemaname and tablename parameters overwrite whatever key the body carried, so
            // the update targets the row named by the parameters.
            entity.schemaname = schemaname;
            entity.tablename = tablename;


            #region 定義回傳訊息物件
            SingleModelResponse<audit_table_settingsViewModel> response = new SingleModelResponse<audit_table_settingsViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #endregion

            try
            {
                #region 檢查是否有執行的權限 
                // 如果屬於資料異動包，則判斷是否有權限，否則不判斷
                // 可以決定是否撰寫這一段
                if (!Auth.CanEditTable())
                {
                    // The write actions are guarded by CanEditTable, while the read and SQL
                    // actions use CanTable.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                #endregion
                // For owners the target row is first looked up together with the creator clause;
                // if no such row is found, the update is refused with the no-permission message,
                // so an owner cannot overwrite a row another user created.
                if (Auth.IsOwner())
                {
                    ExpressionStarter<audit_table_settingsViewModel> ownerFilter = PredicateBuilder.New<audit_table_settingsViewModel>(true);
                    ownerFilter = ownerFilter.And(x => x.schemaname == schemaname && x.tablename == tablename && x.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync<audit_table_settingsViewModel>(ownerFilter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        this.WriteNLog(nlog_type.Error,
                                        this.Controller,
                                        action,
                                        JsonConvert.SerializeObject(response)
                                    );
                        myRepository.Close();//釋放連線資源
                        return response;
                    }
                }

                // 執行修改
                myRepository.Update(entity);
                // The save description names the key, e.g. schema 'dbo' and table 'users' give
                // dbo.users; the outcome is read afterwards from the repository's DidError rather
                // than from any return value.
                await myRepository.SaveAsync($"更新{schemaname}.{tablename}");
 
                // On success Model echoes the entity as sent, with its key fields taken from the
                // parameters, not a re-read of the stored row.
                if (myRepository.DidError != true)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    // 才是真正的 catch DBContext extception
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the owner lookup, ends here with the requested
                // key in the message.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}.{1}失敗", schemaname, tablename);
            }
            if (response.DidError == false)
            {
                //記錄為警告
                this.WriteNLog(nlog_type.Warn,
                               this.Controller,
                               action,
                               JsonConvert.SerializeObject(response)
                               );
                myRepository.Close();//釋放連線資源
            }
            return response;

        }

        /// <summary>
        /// 局部欄位更新
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<audit_table_settingsViewModel>> PatchAsync(string schemaname, string tablename, 
                                                             Delta<audit_table_settingsViewModel> entity)
        {

            #region 定義此次執行的action
            string action = "PatchAsync";
            #endregion

            #region 取得抛送的loginUserName
            loginUserName = this.GetLoginUserName();

            this.WriteNLog(nlog_type.Info,
                                   this.Controller,
                                   action,
                                   JsonConvert.SerializeObject(entity)
                                   );
            #endregion

            #region 基於泛型產生Repository物件
            myRepository = new AuditTableRepository(
                    sbpDbContext,
                    loginUserName,
                    repository_name,
                    action
                );
            #endregion



            #region 定義回傳訊息物件
            SingleModelResponse<audit_table_settingsViewModel> response
                                    = new SingleModelResponse<audit_table_settingsViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #endregion

            //取出model實體
            ExpressionStarter<audit_table_settingsViewModel> p = PredicateBuilder.New<audit_table_settingsViewModel>(true);
            // The row to patch is found with the same key and owner filter as GetAsync, so an
            // owner can only patch rows they created.
            p = p.And(x => x.schemaname == schemaname);
            p = p.And(x => x.tablename == tablename);
            if (Auth.IsOwner())
            {
                p = p.And(x => x.creator == loginUserName);
            }
            try
            {
                #region 檢查是否有執行的權限 
                // 如果屬於資料異動包，則判斷是否有權限，否則不判斷
                // 可以決定是否撰寫這一段
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                #endregion

                // 取出原始資料
                audit_table_settingsViewModel viewModel = await myRepository.SingleOrDefaultAsync<audit_table_settingsViewModel>(p);
                if (viewModel != null)
                {
                    // 將輸入的的值更新進原始值
                    entity.Patch(viewModel);
                    // Delta.Patch copies onto the loaded row only the properties that were set in
                    // the request, leaving the rest as stored; the merged row is then sent as a
                    // full update.
                    myRepository.Update(viewModel);
                    await myRepository.SaveAsync($"更新{schemaname}.{tablename}");
                }
                else
                {
                    // A missing row, including one hidden by the owner filter, is marked as a
                    // repository error so the shared result check below treats it as a failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                // 針對錯誤進行訊息導出
                if (myRepository.DidError != true)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model returns the merged row, so the caller sees the stored values with the
                    // patched ones applied.
                    response.Model = viewModel;//用來退資料
                }
                else
                {
                    // 才是真正的 catch DBContext extception
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}.{1}失敗", schemaname, tablename);
            }
            if (response.DidError == false)
            {
                //記錄為警告
                this.WriteNLog(nlog_type.Warn,
                               this.Controller,
                               action,
                               JsonConvert.SerializeObject(response)
                               );
                myRepository.Close();//釋放連線資源
            }
            return response;

        }


        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<audit_table_settingsViewModel>> InsertAsync(audit_table_settingsViewModel 
                                                                                       entity)
        {

            #region 定義此次執行的action
            string action = "InsertAsync";
            #endregion

            #region 取得抛送的loginUserName
            loginUserName = this.GetLoginUserName();

            this.WriteNLog(nlog_type.Info,
                                   this.Controller,
                                   action,
                                   JsonConvert.SerializeObject(entity)
                                   );
            #endregion

            #region 基於泛型產生Repository物件
            myRepository = new AuditTableRepository(
                    sbpDbContext,
                    loginUserName,
                    repository_name,
                    action
                );
            #endregion
           
            #region 定義回傳訊息物件
            SingleModelResponse<audit_table_settingsViewModel> response = new SingleModelResponse<audit_table_settingsViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #endregion

            try
            {
                #region 檢查是否有執行的權限 
                // 如果屬於資料異動包，則判斷是否有權限，否則不判斷
                // 可以決定是否撰寫這一段
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                #endregion
                // A null body, e.g. an empty request, is recorded as a repository error instead of
                // throwing, so the common result check below handles it.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // Inserts have no owner check; the save description takes the key from the
                    // entity itself.
                    await myRepository.SaveAsync($"新增{entity.schemaname}.{entity.tablename}");
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                // 針對錯誤進行訊息導出
                if (myRepository.DidError != true)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    // 才是真正的 catch DBContext extception
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The failure text carries no key because the entity may be null at this point.
                response.Message = string.Format("新增失敗");
            }
            if (response.DidError == false)
            {
                //記錄為警告
                this.WriteNLog(nlog_type.Warn,
                               this.Controller,
                               action,
                               JsonConvert.SerializeObject(response)
                               );
                myRepository.Close();//釋放連線資源
            }
            return response;
        }

        /// <summary>
        /// 根據 schemaname、tablename 刪除
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<audit_table_settingsViewModel>> DeleteAsync(string schemaname, string tablename)
        {

            #region 定義此次執行的action
            string action = "DeleteAsync";
            #endregion

            #region 取得抛送的loginUserName
            loginUserName = this.GetLoginUserName();

            #endregion

            #region 基於泛型產生Repository物件
            myRepository = new AuditTableRepository(
                    sbpDbContext,
                    loginUserName,
                    repository_name,
                    action
                );
            #endregion


            #region 定義回傳訊息物件
            SingleModelResponse<audit_table_settingsViewModel> response = new SingleModelResponse<audit_table_settingsViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #endregion

            ExpressionStarter<audit_table_settingsViewModel> p = PredicateBuilder.New<audit_table_settingsViewModel>(true);

            // Same key and owner filter as GetAsync and PatchAsync, so rows the owner did not
            // create are not found and cannot be deleted.
            p = p.And(x => x.schemaname == schemaname);
            p = p.And(x => x.tablename == tablename);
            if (Auth.IsOwner())
            {
                p = p.And(x => x.creator == loginUserName);
            }

      

            try
            {
                #region 檢查是否有執行的權限 
                // 如果屬於資料異動包，則判斷是否有權限，否則不判斷
                // 可以決定是否撰寫這一段
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                #endregion

                // 執行刪除
                audit_table_settingsViewModel viewModel = await myRepository.SingleOrDefaultAsync<audit_table_settingsViewModel>(p);
                if(viewModel != null)
                {
                    // The row is removed through the repository and then saved with a description
                    // naming the key; failures from either step are read back from DidError.
                    await myRepository.DeleteAsync(viewModel);
                    await myRepository.SaveAsync($"刪除{schemaname}.{tablename}");
                }
                else
                {
                    // A missing row counts as success: DidError is set false and only Message
                    // changes, so the response reports no error and carries a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (myRepository.DidError != true)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // Message is passed through from the repository, so the success text comes
                    // from SaveAsync or from the no-row branch above.
                    response.Message = myRepository.Message;
                    response.Model = viewModel;

                }
                else
                {
                    // 才是真正的 catch DBContext extception
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除{0}.{1}失敗", schemaname, tablename);
            }
            if (response.DidError == false)
            {
                //記錄為警告
                this.WriteNLog(nlog_type.Warn,
                               this.Controller,
                               action,
                               JsonConvert.SerializeObject(response)
                               );
                myRepository.Close();//釋放連線資源
            }
            return response;




        }
        #region Custom controller api call
        /* 自訂的controller，需要定義路由，
         * 可以自行宣告傳遞的方式，一般來說搭配model最為簡便*/
        /// <summary>
        /// 取得insert語法
        /// </summary>
        /// <param name="schemaname">schema名稱</param>
        /// <param name="tablename">table名稱</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/AuditTable/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(
                                                        string schemaname,string tablename)
        {
            #region 定義此次執行的action
            string action = "getInsertSQLAsync";
            #endregion

            #region 取得抛送的loginUserName
            loginUserName = this.GetLoginUserName();
            #endregion

            #region 基於泛型產生Repository物件
            myRepository = new AuditTableRepository(
                    sbpDbContext,
                    loginUserName,
                    repository_name,
                    action
                );
            #endregion

            #region 定義回傳訊息物件
            SingleModelResponse<string> response  = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            #endregion
            #region 檢查是否有執行的權限 
            // 如果屬於資料異動包，則判斷是否有權限，否則不判斷
            // 可以決定是否撰寫這一段
            if (!Auth.CanTable())
            {
                // Reading the SQL text needs only CanTable; this check and the repository call
                // below run outside any try block.
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            #endregion


            // The repository builds the SQL text for the given schema and table, and it is
            // returned as the response Model.
            response.Model = await myRepository.Get_insert_sqlAsync(schemaname,tablename);
            // 針對錯誤進行訊息導出
            if (myRepository.DidError != true)
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            else
            {
                // 才是真正的 catch DBContext extception
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On error both Message and ErrorMessage carry the repository's ErrorMessage.
                response.Message = myRepository.ErrorMessage;
                
            }
            if(response.DidError == false)
            {
                //記錄為警告
                this.WriteNLog(nlog_type.Warn,
                               this.Controller,
                               action,
                               JsonConvert.SerializeObject(response)                    
                               ) ;
                myRepository.Close();//釋放連線資源
            }
            return response;
        }
        /// <summary>
        /// 取得update語法
        /// </summary>
        /// <param name="schemaname">schema名稱</param>
        /// <param name="tablename">table名稱</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/AuditTable/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(
                                                        string schemaname, string tablename)
        {
            #region 定義此次執行的action
            string action = "getUpdateSQLAsync";
            #endregion

            #region 取得抛送的loginUserName
            loginUserName = this.GetLoginUserName();
            #endregion

            #region 基於泛型產生Repository物件
            myRepository = new AuditTableRepository(
                    sbpDbContext,
                    loginUserName,
                    repository_name,
                    action
                );
            #endregion

            #region 定義回傳訊息物件
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            #endregion
            #region 檢查是否有執行的權限 
            // 如果屬於資料異動包，則判斷是否有權限，否則不判斷
            // 可以決定是否撰寫這一段
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            #endregion

            // Same flow as the insert-SQL action, asking the repository for the update statement
            // text instead.
            response.Model = await myRepository.Get_update_sqlAsync(schemaname, tablename);
            // 針對錯誤進行訊息導出
            if (myRepository.DidError != true)
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            else
            {
                // 才是真正的 catch DBContext extception
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;

            }
            // Only a successful call is logged at Warn level and closes the repository.
            if (response.DidError == false)
            {
                //記錄為警告
                this.WriteNLog(nlog_type.Warn,
                               this.Controller,
                               action,
                               JsonConvert.SerializeObject(response)
                               );
                myRepository.Close();//釋放連線資源
            }
            return response;
        }


        /*  其他字首
            [http://localhost:8888/api/AuditTable/get_insert_sql?schemaname=dbo&tablename=userid]
            [http://localhost:8888/api/AuditTable/get_update_sql?schemaname=dbo&tablename=userid]

            */

        #endregion

    }
}
