/*
 * Exposes HTTP endpoints to list, read, create, bulk-create, replace, patch and delete
 * program-permission records, each keyed by the pair program_no and permission_no, plus two
 * endpoints that return SQL text the repository builds for one such record. Every action follows
 * the same sequence: read the login name, build a new ProgramPermissionRepository over the context
 * created in the constructor, stamp the response with the controller and action names, check Auth,
 * call the repository, then copy the repository's DidError, ErrorMessage and Message onto the
 * response. Failures are logged at Error level and successes at Warn level, each with the whole
 * response serialized to JSON. Read actions check Auth.CanPermission, while writing actions check
 * Auth.CanEditPermission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Linq.Expressions;
using LinqKit;

using NLog;
using System.Security.Principal;

using LandeTo.Responses;

using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 功能描述:ProgramPermissionController
    /// </summary> 
    [Authorize]
    public class ProgramPermissionController : BaseApiController
    {
        #region 屬性設定

        /// <summary>
        /// Repository for the current action. Each action replaces it with a new instance and
        /// closes it before returning, so its DidError, ErrorMessage and Message describe only that
        /// action's work.
        /// </summary>
        private ProgramPermissionRepository myRepository;
        /// <summary>
        /// Database context created once per controller instance and handed to every repository
        /// this controller builds.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set at the start of each action from GetLoginUserName and passed to the repository
        /// together with the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Name passed to the repository constructor alongside the action name.
        /// </summary>
        private string repository_name = "ProgramPermission";
        /// <summary>
        /// Written into every response's Controller property and passed as the controller name in
        /// each log entry.
        /// </summary>
        private string Controller = "ProgramPermission";

        #endregion


        /// <summary>
        /// ProgramPermissionController
        /// </summary>
        public ProgramPermissionController()
        {
            // Only the context is created here. The repository is built inside each action because
            // it also needs the login name and the action name, which are known only per call.
            drarovioDbContext = new CommSBPEntities();
        }

        #region API Action Function
        #region 程式碼說明
        // '方法說明:取得GetLists資料內容
        // '傳入值:program_no,permission_no,keyword,PageSize,PageNumber,order_type
        // '傳回值:Response
        // '呼叫方式:public async Task<ListModelResponse<program_permissionViewModel>> GetListsAsync()

        // '--資料缺失安全
        // '需求符合度
        // '防踫撞
        // '防呆
        // '效率
        // '可讀性:v
        // '註解      
        // '彈性
        // '共用
        // '安全性:v
        #endregion

        #region HttpGet

        /// <summary>
        /// 方法說明:取得列表資料內容
        /// 傳入值:program_no,permission_no,keyword,PageSize,PageNumber,order_type
        /// 傳回值: Response
        /// 呼叫方式: public async Task<ListModelResponse<program_permissionViewModel>> GetListsAsync()
        /// </summary>
        /// <param name="program_no"></param>
        /// <param name="permission_no"></param>
        /// <param name="keyword"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <param name="order_type"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<program_permissionViewModel>> GetListsAsync(string program_no = "", string permission_no = "", string keyword = "",
                                int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // Action name used for the repository, the response and every log line of this call.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();

            // A new repository per call carries the user and action, and starts without any error
            // state left over from an earlier call.
            myRepository = new ProgramPermissionRepository(drarovioDbContext, loginUserName,
                                               repository_name, action);

            // Controller and Action are set before any check, so even a denied or failed call
            // reports where it came from.
            ListModelResponse<program_permissionViewModel> response = new ListModelResponse<program_permissionViewModel>();

            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Listing is a read, so it needs only the general permission. On denial the
                // response is logged, the repository is closed and nothing is queried.
                if (!Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    // The denied response is serialized to JSON and logged at Error level before
                    // the repository is closed. The early return skips the query and the final
                    // logging block.
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //分頁設定參數
                response.PageSize = pageSize;
                // Both paging values are echoed back unchanged and passed as given to QueryAsync.
                // With the defaults they are both zero, and the repository decides what zero
                // means.
                response.PageNumber = pageNumber;

                //查詢條件
                var filter = PredicateBuilder.New<program_permissionViewModel>(true);

                // Two predicate starters are used. The filter collects the exact-match conditions
                // joined by AND, and inner collects the keyword conditions joined by OR. A starter
                // created with true that never receives a condition matches every row, so a call
                // with no arguments lists all records.
                var inner = PredicateBuilder.New<program_permissionViewModel>(true);

                #region 條件
                //主key

                if (!string.IsNullOrEmpty(program_no))
                {
                    // An empty or null program_no adds no condition instead of matching an empty
                    // key, so this parameter works as an optional filter; permission_no below
                    // works the same way.
                    filter = filter.And(p => p.program_no == program_no);
                }

                //主key

                if (!string.IsNullOrEmpty(permission_no))
                {
                    filter = filter.And(p => p.permission_no == permission_no);
                }

                //findtext 代表關鍵字，需要全欄位
                if (!string.IsNullOrEmpty(keyword))
                {
                    // The keyword is matched as a substring against the program number,
                    // description and name, the permission number, and the two description fields
                    // of the related permission. A row qualifies if any one of them contains it.
                    inner = inner.Or(p => p.program_no.Contains(keyword));
                    inner = inner.Or(p => p.program_desc.Contains(keyword));
                    inner = inner.Or(p => p.program_name.Contains(keyword));
                    inner = inner.Or(p => p.permission_no.Contains(keyword));
                    inner = inner.Or(p => p.permissionViewModel.permission_desc.Contains(keyword));
                    inner = inner.Or(p => p.permissionViewModel.permission_func_desc.Contains(keyword));

                    // The OR group joins the exact-match conditions as a single AND term. For
                    // example, program_no "A01" with keyword "rpt" keeps only rows whose
                    // program_no equals "A01" and where at least one of the six fields contains
                    // "rpt". Without a keyword, inner is never joined, so it cannot narrow the
                    // result.
                    filter = filter.And(inner);
                }

                #endregion

                // The repository applies the filter, the paging values and the order_type flag. It
                // reports failure through its own DidError flag, which is why that flag is checked
                // next.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                // On repository failure, its messages are copied to the response and the action
                // returns early, leaving TotalRows and PageRows unset.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count for the whole filtered set, while
                // PageRows counts only the rows in the returned page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message is chosen by the total count. With 25 matching rows and a page of
                // 10, it reads "Total of records: 25,current of records:10". With no rows it
                // reports no data, which still counts as a success.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");
            }
            catch (Exception ex)
            {
                response.DidError = true;
                // An exception anywhere in the try block, including inside the repository call,
                // becomes an error response instead of propagating. The repository is closed here,
                // and because DidError is now true, the block below does not close it again.
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches this point with DidError false, so a successful call
            // is logged and closed here once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

        #endregion

        #region HttpGet
        #region 程式碼說明
        // 'ProgramPermission的取得Get
        // '傳入值:program_no,permission_no
        // '傳回值:Response
        // '呼叫方式:public async Task<SingleModelResponse<program_permissionViewModel>> GetAsync(string program_no, string permission_no)

        // '--資料缺失安全
        // '需求符合度
        // '防踫撞
        // '防呆
        // '效率
        // ' 可讀性:v
        // '註解      
        // ' 彈性
        // ' 共用
        // ' 安全性:v
        #endregion
        /// <summary>
        /// ProgramPermission的取得Get
        /// 傳入值:program_no,permission_no
        /// 傳回值: Response
        /// 呼叫方式:public async Task<SingleModelResponse<program_permissionViewModel>> GetAsync(string program_no, string permission_no)
        /// </summary>
        /// <param name="program_no"></param>
        /// <param name="permission_no"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<program_permissionViewModel>> GetAsync(string program_no, string permission_no)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ProgramPermissionRepository(drarovioDbContext, loginUserName,
                                               repository_name, action);

            SingleModelResponse<program_permissionViewModel> response = new SingleModelResponse<program_permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;



            //查詢條件
            var filter = PredicateBuilder.New<program_permissionViewModel>(true);

            // Both keys are applied without any emptiness check, unlike the optional filters of
            // the list action, so this endpoint looks up one exact key pair.
            filter = filter.And(p => p.program_no == program_no);
            filter = filter.And(p => p.permission_no == permission_no);

            try
            {
                // Fetching one record is a read and uses the same permission check as listing.
                if (!Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Model is null when no row matches the pair. That case is not treated as an
                // error.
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

                // The error fields are cleared explicitly before the outcome message is built.
                response.DidError = false;
                response.ErrorMessage = "";

                // The found or not-found message depends on the repository's row count after the
                // lookup. For program_no "A01" and permission_no "P1", it reads "查詢A01-P1成功" when
                // found and "查詢A01-P1無資料" otherwise.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢{0}-{1}成功", program_no, permission_no);
                else
                    response.Message = string.Format("查詢{0}-{1}無資料", program_no, permission_no);

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // DidError is false here only when there was no early return and no exception, so this
            // is the single success log and close.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region HttpPut

        #region 程式碼說明
        // 'ProgramPermission的更新,輸入side entity 仍需給table key
        // '傳入值: entity
        // '傳回值:結果
        // '呼叫方式: public async Task<SingleModelResponse<program_permissionViewModel>>UpdateAsync(program_permissionViewModel entity)

        // '--資料缺失安全
        // '需求符合度
        // '防踫撞
        // '防呆
        // '效率
        // '可讀性:v
        // '註解      
        // ' 彈性
        // ' 共用
        // '安全性:v
        #endregion
        /// <summary>
        /// ProgramPermission的更新,輸入side entity 仍需給table key
        /// 傳入值:entity
        /// 傳回值: Response
        /// 呼叫方式:public async Task<SingleModelResponse<program_permissionViewModel>>UpdateAsync(program_permissionViewModel entity)
        /// </summary>
        /// <param name="program_no"></param>
        /// <param name="permission_no"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<program_permissionViewModel>> UpdateAsync(string program_no, string permission_no, program_permissionViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();


            // The incoming body is logged at Info level before the permission check, so rejected
            // update attempts are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ProgramPermissionRepository(drarovioDbContext, loginUserName,
                                               repository_name, action);

            SingleModelResponse<program_permissionViewModel> response = new SingleModelResponse<program_permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The keys from the request parameters overwrite any keys carried in the body, so the
            // record written is the one named by the request parameters, not by the body.
            entity.program_no = program_no;
            entity.permission_no = permission_no;

            try
            {
                // Replace, patch, insert and delete all require the edit permission rather than
                // the read permission.
                if (!Auth.CanEditPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // Update hands the whole entity to the repository, and SaveAsync then writes it.
                // SaveAsync receives a label built from both keys, such as "更新A01-P1".
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}-{1}", program_no, permission_no));

                // Success is judged by the repository's flag after saving, not just by the absence
                // of an exception, because the repository reports failures through DidError.
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity object as sent, with the request keys
                    // applied, without reading the stored row again.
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
                // This failure message names the key pair, unlike the fixed failure messages of
                // the other actions.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}-{1}失敗", program_no, permission_no);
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

        #region HttpPatch
        #region 程式碼說明
        // 'ProgramPermission的部份更新
        // '傳入值: entity
        // '傳回值:結果
        // '呼叫方式: public async Task<SingleModelResponse<program_permissionViewModel>>PatchAsync(string program_no, string permission_no, Delta<program_permissionViewModel> entity)

        // '--資料缺失安全
        // '需求符合度
        // '防踫撞
        // '防呆
        // '效率
        // '可讀性:v
        // '註解      
        // ' 彈性
        // ' 共用
        // ' 安全性:v
        #endregion
        /// <summary>
        /// ProgramPermission的部份更新
        /// 傳入值:entity
        /// 傳回值: Response
        /// 呼叫方式: public async Task<SingleModelResponse<program_permissionViewModel>>PatchAsync(string program_no, string permission_no, Delta<program_permissionViewModel> entity)
        /// </summary>
        /// <param name="program_no"></param>
        /// <param name="permission_no"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<program_permissionViewModel>> PatchAsync(string program_no, string permission_no, Delta<program_permissionViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();


            // The incoming Delta is logged at Info level before the permission check, so rejected
            // patch attempts are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ProgramPermissionRepository(drarovioDbContext, loginUserName,
                                               repository_name, action);

            SingleModelResponse<program_permissionViewModel> response = new SingleModelResponse<program_permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //查詢條件
            var filter = PredicateBuilder.New<program_permissionViewModel>(true);

            // The same exact-pair filter serves two lookups: loading the row to patch and reading
            // it again after saving.
            filter = filter.And(p => p.program_no == program_no);
            filter = filter.And(p => p.permission_no == permission_no);

            // Declared outside the try block so it stays in scope for the whole action.
            program_permissionViewModel tmp1 = null;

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

                // The stored row is loaded first because a Delta holds only the properties the
                // client sent and needs a full object to apply them to.
                tmp1 = await myRepository.SingleOrDefaultAsync(filter);

                if (tmp1 != null)
                {
                    // Patch copies only the properties present in the request onto the loaded row
                    // and leaves every other property at its stored value. The merged row is then
                    // passed to Update and saved.
                    entity.Patch(tmp1);
                    myRepository.Update(tmp1);
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}", program_no, permission_no));
                }
                else
                {
                    // A missing row is recorded on the repository's own error fields, so the
                    // shared check below handles it like any repository failure. Message keeps
                    // whatever the repository already holds.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response carries the row as read again after saving, so it shows the
                    // stored state after the patch.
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
                // The catch replaces anything the repository reported with the exception text and
                // a fixed failure message.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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
        #region HttpPost
        #region 程式碼說明
        // 'ProgramPermission的新增
        // '傳入值: entity
        // '傳回值:結果
        // '呼叫方式: public async Task<SingleModelResponse<program_permissionViewModel>> InsertAsync(program_permissionViewModel entity)

        // '--資料缺失安全
        // '需求符合度
        // '防踫撞
        // '防呆
        // '效率
        // ' 可讀性:v
        // '註解      
        // ' 彈性
        // ' 共用
        // '安全性:v
        #endregion
        /// <summary>
        /// ProgramPermission的新增
        /// 傳入值: entity
        /// 傳回值: Response
        /// 呼叫方式: public async Task<SingleModelResponse<program_permissionViewModel>> InsertAsync(program_permissionViewModel entity)
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<program_permissionViewModel>> InsertAsync(program_permissionViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();


            // The new record is logged before the permission check, so denied inserts are recorded
            // too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ProgramPermissionRepository(drarovioDbContext, loginUserName,
                                               repository_name, action);

            SingleModelResponse<program_permissionViewModel> response = new SingleModelResponse<program_permissionViewModel>();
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

                // A null body is turned into a repository error instead of being passed to Insert,
                // so it reaches the common failure branch.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save label is built from the new record's own keys, for example
                    // "新增A01-P1".
                    await myRepository.SaveAsync(string.Format("新增{0}-{1}", entity.program_no, entity.permission_no));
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
                    // The response echoes the same entity object that was passed to Insert,
                    // without reading it back.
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
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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

        #region 程式碼說明
        // 'ProgramPermission的新增
        // '傳入值: entity
        // '傳回值:結果
        // '呼叫方式:public async Task<SingleModelResponse<string>> InsertListAsync(IEnumerable<program_permissionViewModel> entity)

        // '--資料缺失安全
        // '需求符合度
        // '防踫撞
        // '防呆
        // '效率
        // ' 可讀性:v
        // '註解      
        // ' 彈性:v
        // ' 共用
        // '安全性:v
        #endregion
        /// <summary>
        /// ProgramPermission的新增(List)
        /// 傳入值: entity
        /// 傳回值: Response
        /// 呼叫方式: public async Task<SingleModelResponse<string>> InsertListAsync(IEnumerable<program_permissionViewModel> entity)
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/ProgramPermission/AddList")]
        public async Task<SingleModelResponse<string>> InsertListAsync(IEnumerable<program_permissionViewModel> entity)
        {
            string action = "InsertListAsync";
            loginUserName = GetLoginUserName();


            // The whole list is serialized into one Info log entry before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ProgramPermissionRepository(drarovioDbContext, loginUserName,
                                               repository_name, action);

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

                if (entity != null)
                {
                    // The list goes to the repository's collection overload of Insert and is
                    // written by a single SaveAsync call, so all rows are saved together. An empty
                    // but non-null list still reaches Insert and SaveAsync.
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增"));
                }
                else
                {
                    myRepository.DidError = true;
                    // As in the single insert, a null list is reported through the repository's
                    // error fields so that it reaches the common failure branch.
                    myRepository.ErrorMessage = "查資料來源格式不正確";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // No records are returned for a batch. The model is an empty string, and the
                    // outcome is carried by DidError and Message.
                    response.Model = "";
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
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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
        #endregion
        #region HttpDelete
        #region 程式碼說明
        // 'ProgramPermission的刪除
        // '傳入值: program_no,permission_no
        // '傳回值:結果
        // '呼叫方式:public async Task<SingleModelResponse<program_permissionViewModel>>DeleteAsync(string program_no, string permission_no)

        // '--資料缺失安全
        // '需求符合度
        // '防踫撞
        // '防呆
        // '效率
        // '可讀性:v
        // '註解      
        // ' 彈性
        // ' 共用
        // ' 安全性:v
        #endregion
        /// <summary>
        /// ProgramPermission的刪除
        /// 傳入值: program_no,permission_no
        /// 傳回值:程式權限Response
        /// 呼叫方式:public async Task<SingleModelResponse<program_permissionViewModel>>DeleteAsync(string program_no, string permission_no)
        /// </summary>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<program_permissionViewModel>> DeleteAsync(string program_no, string permission_no)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ProgramPermissionRepository(drarovioDbContext, loginUserName,
                                               repository_name, action);

            SingleModelResponse<program_permissionViewModel> response = new SingleModelResponse<program_permissionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            //查詢條件
            var filter = PredicateBuilder.New<program_permissionViewModel>(true);

            filter = filter.And(p => p.program_no == program_no);
            filter = filter.And(p => p.permission_no == permission_no);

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

                // The row is loaded first so that the object found is what gets deleted, and so
                // its values can be returned in the response.
                var tmp1 = await myRepository.SingleOrDefaultAsync(filter);

                if (tmp1 != null)
                {
                    // The delete is followed by SaveAsync with a label built from both keys, such
                    // as "刪除A01-P1".
                    await myRepository.DeleteAsync(tmp1);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}", program_no, permission_no));
                }
                else
                {
                    // Deleting a pair that does not exist counts as success: DidError stays false,
                    // Message becomes "查無資料" and Model is null. Callers must check Model or
                    // Message to tell this apart from a real deletion.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Holds the row as it was before deletion, or null when nothing was found.
                    response.Model = tmp1;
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
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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

        #endregion

        #region HttpGet
        #region 程式碼說明
        // '方法說明:取得getInsertSQL資料內容
        // '傳入值:program_no,permission_no
        // '傳回值:Response
        // '呼叫方式:public async Task<SingleModelResponse<String>> getInsertSQLAsync(string program_no, string permission_no)

        // '--資料缺失安全
        // '需求符合度
        // '防踫撞
        // '防呆
        // '效率
        // '可讀性:v
        // '註解      
        // ' 彈性
        // ' 共用
        // '安全性:v
        #endregion

        /// <summary>
        /// 方法說明:取得getInsertSQL資料內容
        /// 傳入值:program_no,permission_no
        /// 傳回值:SQL字串
        /// 呼叫方式: public async Task<SingleModelResponse<String>> getInsertSQLAsync(string program_no, string permission_no)
        /// </summary>
        /// <param name="program_no"></param>
        /// <param name="permission_no"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/ProgramPermission/get_insert_sql")]
        public async Task<SingleModelResponse<String>> getInsertSQLAsync(string program_no, string permission_no)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new ProgramPermissionRepository(drarovioDbContext, loginUserName,
                                               repository_name, action);

            SingleModelResponse<String> response = new SingleModelResponse<String>();
            response.Controller = Controller;
            response.Action = action;

            // Producing SQL text is treated as a read, so only the general permission is needed.
            if (!Auth.CanPermission())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository returns SQL text for the given key pair as a string, which becomes
            // the response model.
            response.Model = await myRepository.Get_insert_sqlAsync(program_no, permission_no);

            // A repository-reported failure copies its messages and closes the repository here.
            // Because DidError is then true, the success block below is skipped and the repository
            // is not closed again.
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

            // Successful calls are logged at Warn level and the repository is closed here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        #region 程式碼說明
        // '方法說明:取得getUpdateSQL資料內容
        // '傳入值:program_no,permission_no
        // '傳回值:Response
        // '呼叫方式:public async Task<SingleModelResponse<String>> getUpdateSQLAsync(string program_no, string permission_no)

        // '--資料缺失安全
        // '需求符合度
        // '防踫撞
        // '防呆
        // '效率
        // ' 可讀性:v
        // ' 註解      
        // ' 彈性
        // ' 共用
        // ' 安全性:v
        #endregion

        /// <summary>
        /// 方法說明:取得getUpdateSQL資料內容
        /// 傳入值:program_no,permission_no
        /// 傳回值:SQL字串
        /// 呼叫方式:public async Task<SingleModelResponse<String>> getUpdateSQLAsync(string program_no, string permission_no)
        /// </summary>
        /// <param name="program_no"></param>
        /// <param name="permission_no"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/ProgramPermission/get_update_sql")]
        public async Task<SingleModelResponse<String>> getUpdateSQLAsync(string program_no, string permission_no)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new ProgramPermissionRepository(drarovioDbContext, loginUserName,
                                               repository_name, action);

            SingleModelResponse<String> response = new SingleModelResponse<String>();
            response.Controller = Controller;
            response.Action = action;

            // Like the insert-SQL action, this read needs only the general permission.
            if (!Auth.CanPermission())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Same flow as the insert-SQL action, but the text comes from the repository's
            // update-SQL method for the given pair.
            response.Model = await myRepository.Get_update_sqlAsync(program_no, permission_no);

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

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        #endregion
        #endregion

    }
}
