/*
 * Exposes authenticated HTTP endpoints that list, fetch, update, patch and insert file-replacement
 * settings and list the available file formats. Each action follows the same sequence: it creates
 * a repository for the current user and action, checks a batch permission, calls the repository,
 * and then reads the repository's DidError, ErrorMessage and Message to fill the response. All
 * repositories in one controller instance share a single database context. Apart from the
 * file-format list, each action logs through WriteNLog (errors at Error, successes at Warn,
 * request bodies at Info) and closes its repository once on whichever path it returns by.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using LandeTo.Responses;
using SBPUTIL;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach these actions; each action then applies its own finer Auth
    /// check.
    /// </summary>
    [Authorize]
    public class FileReplaceDataController : FileController
    {
        /// <summary>
        /// Replaced with a new repository at the start of every action, so it only holds state for
        /// the request in progress.
        /// </summary>
        private FileReplaceDataRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to every repository this instance
        /// builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action before it is handed to the
        /// repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed unchanged to every repository constructor together with the action name.
        /// </summary>
        private string repository_name = "FileReplaceData";
        /// <summary>
        /// Copied into each response's Controller field and used as the controller label in log
        /// entries.
        /// </summary>
        private string Controller = "FileReplaceData";

        public FileReplaceDataController()
        {
            // The context exists before any action runs, because every action passes it straight
            // into a new repository.
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 取依條件函式查詢List
        /// </summary>
        /// <param name="exec_group">查詢條件類別</param>
        /// <param name="keyword">查詢條件關鍵字</param>
        /// <param name="pageSize">每頁筆數 為0時看為其他函式呼叫</param>
        /// <param name="pageNumber">查詢頁數</param>
        /// <param name="order_type">是否遞增排序</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>>
           GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The repository is built before the try block, so the catch handler and the final
            // success block can always call Close on it.
            myRepository = new FileReplaceDataRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Reads need only the CanBatch right. On refusal, the method fills the error
                // fields, logs and closes the repository here, then returns without querying.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging values are echoed back as received; any meaning of a zero page size
                // is left to the repository's QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // In LinqKit, a starter created with true yields an always-true filter while no
                // condition is added. With no exec_group and no keyword, every row is therefore
                // selected.
                var query = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>(true);
                // The true default is used only while nothing has been added. After the first Or
                // replaces it, this group is exactly the OR of the four keyword tests and is not
                // always true.
                var queryOr = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>(true);

                // Only a non-empty exec_group narrows the result, and it must match exactly,
                // unlike the substring match on exec_group inside the keyword group below.
                if (!String.IsNullOrEmpty(exec_group))
                {
                    query = query.And(p => p.exec_group == exec_group);
                }
                if (!String.IsNullOrEmpty(keyword))
                {
                    long exec_file_seq = 0;
                    // A failed TryParse leaves exec_file_seq at 0. For example, keyword "42"
                    // matches sequence 42 or any text containing "42", while keyword "abc" matches
                    // sequence 0 or any text containing "abc".
                    long.TryParse(keyword, out exec_file_seq);
                    queryOr = queryOr.Or(p => p.exec_file_seq == exec_file_seq);
                    queryOr = queryOr.Or(p => p.file_keyword.Contains(keyword));
                    queryOr = queryOr.Or(p => p.note.Contains(keyword));
                    queryOr = queryOr.Or(p => p.exec_group.Contains(keyword));
                    // The OR group is ANDed onto the main filter, so with both inputs a row must
                    // be in the given exec_group and also match the keyword in at least one of the
                    // four fields.
                    query = query.And(queryOr);
                }


                // The repository receives the combined expression together with the paging and
                // sort direction, and returns the page of view models.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, query, order_type);

                // The repository reports failures through its DidError flag rather than by
                // throwing, so the flag must be checked before Model or the row counts are used.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count of all matching rows, while PageRows is the
                // size of the returned page. For example, 45 matches with a page size of 20 on the
                // last page gives 45 and 5.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message depends on the repository's total count, not on the page count, so
                // an empty page past the end still reports the total.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");
            }
            catch (Exception ex)
            {
                // The catch block sets DidError, which stops the success block below from logging
                // or closing the repository a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }
            // This success path is the only place where a normal result is logged (at Warn) and
            // the repository closed. Every other exit has already closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 取單筆資料
        /// </summary>
        /// <param name="id">序號</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>>
           GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileReplaceDataRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try block and matches only rows whose exec_file_seq
            // equals the route id.
            var query = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>(true);
            query = query.And(p => p.exec_file_seq == id);
            try
            {
                // Single-row reads use the same CanBatch right as the list.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync gives a null Model when no row matches, and that still
                // counts as success rather than an error.
                response.Model = await myRepository.SingleOrDefaultAsync(query);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The error fields are cleared explicitly so that a successful lookup always
                // reports DidError false and an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                // The found or not-found message depends on the repository's GetTotalRows, not on
                // whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢{0}成功", id);
                else
                    response.Message = string.Format("查詢{0}無資料", id);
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
        /// 依輸入條件更新
        /// </summary>
        /// <param name="id">序號</param>
        /// <param name="entity">異動變數</param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>>
          UpdateAsync(long id, SBPBatchSettingData.ViewModel.file_replace_dataViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before any permission check, so refused requests
            // are also recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileReplaceDataRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overrides any key in the body, so the row updated is always the one
            // named in the URL. This line runs before the try block and needs a non-null entity.
            entity.exec_file_seq = id;

            try
            {
                // Writes need the stronger CanEditBatch right instead of CanBatch.
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // UpdateAsync stages the change and SaveAsync commits it. Its text argument
                // supplies the repository's message for this save.
                await myRepository.UpdateAsync(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                // Only the flag after SaveAsync is checked, so a failure in either staging or
                // saving ends up on this path.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the submitted entity (with its key forced to id) rather
                    // than reading the row again.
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

            // Success and failure are mutually exclusive here: the error branch above has already
            // closed the repository, and this block closes it on success.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 以delta方式更新
        /// </summary>
        /// <param name="id">主key</param>
        /// <param name="entity">異動變數</param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>>
        PatchAsync(long id, System.Web.Http.OData.Delta<SBPBatchSettingData.ViewModel.file_replace_dataViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta wrapper is logged as received, before the row is loaded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileReplaceDataRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The same id filter is used twice: once to load the row before patching and once to
            // read it back afterwards.
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            SBPBatchSettingData.ViewModel.file_replace_dataViewModel return_entity = null;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // PATCH needs the existing row, because Delta only carries the properties the
                // client sent.
                return_entity = await myRepository.SingleOrDefaultAsync(filter);
                if (return_entity != null)
                {
                    // Delta.Patch copies only the changed properties onto the loaded row. For
                    // example, a body with only note changes note, and every other column keeps
                    // its stored value.
                    entity.Patch(return_entity);
                    await myRepository.UpdateAsync(return_entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is reported by setting the repository's own error flag, so the
                    // shared error branch below handles it like a repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After saving, the row is read back, so the response shows the stored values
                    // rather than the patched object in memory.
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
            // As in the other write actions, exactly one of the error branch, the catch block or
            // this block closes the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 以輸入條件新增
        /// </summary>
        /// <param name="entity">新增資料</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>>
          InsertAsync(SBPBatchSettingData.ViewModel.file_replace_dataViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The body is logged before the null check, so a missing body is logged as null.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileReplaceDataRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_replace_dataViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body is not sent to the repository. Instead, the error flag is set so
                // that the common error branch builds the response.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses whatever exec_file_seq the entity holds at that
                    // moment.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    // Setting the flag directly reuses the same error-reporting path as a failed
                    // insert or save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response returns the same entity object that was passed to InsertAsync.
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
        /// 取得檔案格式
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileReplaceData/get_file_format")]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.codeViewModel>>
           get_file_formatAsync()
        {
            
            // The action name is given as a literal here because there is no local action
            // variable.
            loginUserName = GetLoginUserName();
            myRepository = new FileReplaceDataRepository(sbpDbContext, loginUserName, repository_name, "get_file_formatAsync");
            ListModelResponse<SBPBatchSettingData.ViewModel.codeViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.codeViewModel>();
            try
            {
                // The file-format list needs only CanBatch. On refusal, this action returns
                // without writing a log entry.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                // file_formatAsync is a task-valued property of the repository and is awaited
                // directly, without arguments, paging or a filter.
                response.Model = await myRepository.file_formatAsync;

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // The counts use the same TotalRows/PageRows split as GetListsAsync, with no
                // paging applied here.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");
            }
            catch (Exception ex)
            {
                // Exceptions are turned into an error response without being rethrown or logged.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

            }
            
            // The response leaves Controller and Action unset, since this action never assigns
            // them.
            return response;
        }
        


    }

}
