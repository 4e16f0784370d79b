/*
 * Serves Web API actions that list, fetch, fully update, partially update and insert file command
 * records, each gated by the batch permissions in Auth. Every action follows the same path: read
 * the login name, build a fresh FileCmdRepository over the controller's shared context, check
 * permission, build LinqKit predicates (narrowed to the caller's own records when Auth.IsOwner),
 * call the repository, then copy its DidError, ErrorMessage and Message into the response
 * envelope. Exceptions thrown inside each try are mapped into that same envelope. Failures are
 * logged at Error level and successful responses at Warn, and the repository is closed once on
 * every path.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Models;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPUTIL;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.Results;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach any action; finer checks (CanBatch, CanEditBatch, IsOwner)
    /// run inside each action.
    /// </summary>
    [Authorize]
    public class FileCmdController : FileController
    {
        /// <summary>
        /// Replaced at the start of every action and assigned before the try, so the catch blocks
        /// can always call Close on it.
        /// </summary>
        private FileCmdRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds.
        /// </summary>
        CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set at the start of each action; the creator predicates read this field, so it must be
        /// assigned before any filter that uses it is evaluated.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to every repository, while Controller below is stamped on every response and log
        /// entry.
        /// </summary>
        string repository_name = "FileCmd";
        string Controller = "FileCmd";
        public FileCmdController() : base()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 查詢清單
        /// </summary>
        /// <param name="keyword">查詢清單</param>
        /// <param name="pageSize">每頁筆數,0代表unlimited</param>
        /// <param name="pageNumber">第幾頁</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<file_cmdViewModel>> GetListsAsync(string exec_group = "",string keyword="", int pageSize = 0, int pageNumber = 0,bool order_type=true)
        {
            // Used as the Action on the response and in the repository and log entries, so error
            // logs can be traced to this action.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCmdRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<file_cmdViewModel> response = new ListModelResponse<file_cmdViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //權限控管  沒有查詢權限
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // The early return skips the shared logging and Close at the end of the
                    // method, so the repository is closed here.
                    myRepository.Close();
                    return response;
                }
                // Paging is echoed back unchanged; per the doc comment, a pageSize of 0 means no
                // limit.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                //查詢條件
                var filter_and = PredicateBuilder.New<file_cmdViewModel>(true);
                // Starts alone and is merged into filter_and only after at least one Or has been
                // added, so LinqKit replaces the unused default with the first Or condition.
                var filter_or = PredicateBuilder.New<file_cmdViewModel>(true);
                //根據權限控制
                if (Auth.IsOwner())
                {
                    // Owners see only records they created; other roles with batch permission see
                    // every creator's records.
                    filter_and = filter_and.And(p => p.creator == loginUserName);
                }
                if (!String.IsNullOrEmpty(exec_group))
                {
                    filter_and = filter_and.And(p => p.exec_group == exec_group);
                }
                //關鍵字
                if (!String.IsNullOrEmpty(keyword))
                {
                    // A non-numeric keyword leaves this at 0, so "abc" also matches a record whose
                    // exec_file_seq is 0, alongside any note or exec_group containing "abc".
                    Int64 exec_file_seq = 0;
                    Int64.TryParse(keyword, out exec_file_seq);

                    // For keyword "123", a record matches if its seq is 123, or if its note or
                    // exec_group contains "123".
                    filter_or = filter_or.Or(p => p.exec_file_seq == exec_file_seq);
                    filter_or = filter_or.Or(p => p.note.Contains(keyword));
                    filter_or = filter_or.Or(p => p.exec_group.Contains(keyword));

                    // The final filter is owner AND exec_group AND (seq OR note OR exec_group text
                    // match), including only the parts whose inputs were given.
                    filter_and = filter_and.And(filter_or);
                }
                // The repository applies the filter, ordering and paging; it reports failure
                // through its DidError flag rather than by throwing.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter_and, order_type);
                //有錯誤
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //沒錯誤
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                //資料集筆數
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
            // Only successful responses reach this block; each error path above has already logged
            // and closed, so the repository is closed exactly once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 查詢
        /// </summary>
        /// <param name="id">exec_file_seq</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_cmdViewModel>> GetAsync(Int64 id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCmdRepository(sbpDbContext,loginUserName,repository_name,action);
            SingleModelResponse<file_cmdViewModel> response = new SingleModelResponse<file_cmdViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //查詢條件
            var filter = PredicateBuilder.New<file_cmdViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            //根據權限控制
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                //權限控管  沒有查詢權限
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Model is null when nothing matches the filter, and that is not treated as an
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
                response.DidError = false;
                response.ErrorMessage = "";
                // The message is chosen from the repository's row count rather than by checking
                // Model for null.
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
                response.Message = string.Format("查詢{0}失敗", id);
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
        /// 修改
        /// </summary>
        /// <param name="id">exec_file_seq</param>
        [HttpPut]
        public async Task<SingleModelResponse<file_cmdViewModel>> UpdateAsync(Int64 id, file_cmdViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The raw request body is logged before any permission check, so rejected attempts are
            // recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileCmdRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_cmdViewModel> response = new SingleModelResponse<file_cmdViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //帶入KEY反控   
            entity.exec_file_seq = id;
            try
            {
                //權限控管  沒編輯權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //根據權限控制
                if (Auth.IsOwner())
                {
                    var filter = PredicateBuilder.New<file_cmdViewModel>(true);
                    filter = filter.And(p => p.exec_file_seq == id);
                    filter = filter.And(p => p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        myRepository.DidError = true;
                        myRepository.ErrorMessage = "查無資料異常";
                    }
                }
                if (!myRepository.DidError)
                {
                    // The save runs only if the update left no error, and the error flag is
                    // checked again after the save before the response is built.
                    await myRepository.UpdateAsync(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as submitted (with the route id applied)
                    // rather than reading it back from storage.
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
        /// 修改
        /// </summary>
        /// <param name="id">exec_file_seq</param>
        /// <param name="entity">修改資料</param>
        [HttpPatch]
        public async Task<SingleModelResponse<file_cmdViewModel>> PatchAsync(Int64 id, Delta<file_cmdViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // Logs the Delta wrapper from the request, which carries only the properties the
            // client sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileCmdRepository( sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_cmdViewModel> response = new SingleModelResponse<file_cmdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Built before the try and used twice: once to load the record to patch and once to
            // read it back after saving.
            var filter = PredicateBuilder.New<file_cmdViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            //根據權限控制
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            file_cmdViewModel temp = null;
            try
            {
                //權限控管  沒編輯權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing record and an owner asking for another user's record both end up in
                // the same "not found" error branch.
                temp = await myRepository.SingleOrDefaultAsync(filter);
                if (temp != null)
                {
                    // Delta.Patch copies only the properties present in the request onto the
                    // loaded record, leaving the others as they were stored.
                    entity.Patch(temp);
                    await myRepository.UpdateAsync(temp);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Reads the record back after the save, so the response shows the stored
                    // values instead of the request.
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
        /// 新增
        /// </summary>
        /// <param name="entity">新增資料</param>
        [HttpPost]
        public async Task<SingleModelResponse<file_cmdViewModel>> InsertAsync(file_cmdViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileCmdRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_cmdViewModel> response = new SingleModelResponse<file_cmdViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //權限控管  沒編輯權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing or unbindable body arrives as null; it is turned into a repository
                // error so it takes the common error path.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);                    
                    // The save message uses exec_file_seq as it stands after InsertAsync has
                    // returned.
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
                    response.ErrorMessage= "";
                    response.Message = myRepository.Message;
                    // Returns the entity object that was passed to the repository, not a copy read
                    // back from storage.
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
                // Unlike update and patch, this message has no id, because the entity may be null
                // or have no key yet.
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Same closing step as the other actions: successful inserts are logged at Warn and
            // the repository is closed here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }

}
