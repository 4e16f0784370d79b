/*
 * Exposes list, single-record, replace, partial-update and insert actions for export records
 * (file_export_allViewModel) over HTTP, each wrapped in a response envelope. Every action builds a
 * fresh FileExportAllRepository on the controller's shared CommSBPEntities context with the
 * current login name and action name, then checks permissions through Auth. When Auth.IsOwner() is
 * true, queries and writes are narrowed to rows whose creator is that login name. Outcomes travel
 * back through the repository's DidError, ErrorMessage and Message fields, which the action copies
 * into the response. The action then logs the serialized response and closes the repository.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

using LinqKit;
using Newtonsoft.Json;

using LandeTo.Responses;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requires an authenticated caller. Each action follows the same sequence: create the
    /// repository, check the permission, filter by owner if needed, call the repository, copy its
    /// status, log, and close.
    /// </summary>
    [Authorize]
    public class FileExportAllController : FileController
    {
        /// <summary>
        /// Replaced at the start of every action, so it only holds the repository of the action
        /// currently running on this instance.
        /// </summary>
        private FileExportAllRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this instance builds, so
        /// all actions on one instance share the same context.
        /// </summary>
        private SBPBatchSettingData.Models.CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName() at the start of each action, before it is passed to the
        /// repository and captured by the creator filters.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every repository as its name. Controller fills the Controller field of the
        /// response and the log entries.
        /// </summary>
        private string repository_name = "FileExportAll";
        private string Controller = "FileExportAll";

        public FileExportAllController()
        {
            drarovioDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// 取單檔概會資料清單
        /// </summary>
        /// <param name="exec_group"></param>
        /// <param name="keyword"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <param name="order_type"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<file_export_allViewModel>> GetListsAsync(string exec_group = "", 
                                                                    string keyword = "", 
                                                                    int pageSize = 0, 
                                                                    int pageNumber = 0, 
                                                                    bool order_type = true)
        {
            // Tags the repository, the response and every log entry with the name of this action.
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExportAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_export_allViewModel> response = new ListModelResponse<file_export_allViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Reading requires only CanBatch; the write actions below check CanEditBatch
                // instead. On refusal the repository is closed before the early return, because
                // the shared close at the end is never reached.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // The paging values are echoed unchanged and forwarded to QueryAsync; this method
                // does not check their range, so the defaults of 0 pass through as given.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both builders start from a "true" default, so with no owner rule, exec_group or
                // keyword the query is unfiltered. predicate1 collects the AND conditions and
                // predicate2 the keyword alternatives.
                var predicate1 = PredicateBuilder.New<file_export_allViewModel>(true);
                var predicate2 = PredicateBuilder.New<file_export_allViewModel>(true);


                // Owners only see rows they created; the comparison uses the login name captured
                // just above.
                if (Auth.IsOwner())
                {
                    predicate1 = predicate1.And(p => p.creator == loginUserName);
                }

                if (!String.IsNullOrEmpty(exec_group))
                {
                    predicate1 = predicate1.And(p => p.exec_group == exec_group);
                }

                // The keyword is tested against five fields at once: the numeric sequence and the
                // text of note, exec_group, filename and tablename.
                if (!String.IsNullOrEmpty(keyword))
                {
                    // TryParse leaves 0 when the keyword is not numeric, so "123" compares
                    // exec_file_seq with 123 while "abc" compares it with 0.
                    long exec_file_seq = 0;
                    Int64.TryParse(keyword, out exec_file_seq);

                    predicate2 = predicate2.Or(p => p.exec_file_seq == exec_file_seq);
                    predicate2 = predicate2.Or(p => p.note.Contains(keyword) == true);
                    predicate2 = predicate2.Or(p => p.exec_group.Contains(keyword) == true);
                    predicate2 = predicate2.Or(p => p.filename.Contains(keyword) == true);
                    predicate2 = predicate2.Or(p => p.tablename.Contains(keyword) == true);
                    // The five keyword tests form one OR group that is ANDed onto the owner and
                    // group filters. A row must then pass every AND filter and match at least one
                    // keyword field.
                    predicate1 = predicate1.And(predicate2);
                }

                // order_type is forwarded untouched; any error inside the call is reported through
                // myRepository.DidError, which is checked next.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate1, order_type);
                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count, and PageRows from the items
                // actually returned. For example, a count of 45 with 10 items gives "Total of
                // records: 45,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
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
                // Any exception inside the try ends here. The repository is closed in this block,
                // and because DidError is now true, the success block below is skipped and does
                // not close it a second time.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches this close; every failure path has already closed the
            // repository. Successful calls are logged at Warn level.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 取單筆檔案匯出資料檔
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_export_allViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExportAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_export_allViewModel> response = new SingleModelResponse<file_export_allViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var predicate1 = PredicateBuilder.New<file_export_allViewModel>(true);

            // The id filter is built before the permission check so that the owner rule can later
            // be ANDed onto it.
            predicate1 = predicate1.And(p => p.exec_file_seq == id);

            try
            {
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // For owners the creator condition is added, so another user's record comes back
                // as no data rather than as an error.
                if (Auth.IsOwner())
                {
                    predicate1 = predicate1.And(p => p.creator == loginUserName);
                }

                // Model is null when no row matches both the id and, for owners, the creator
                // filter.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate1);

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
                // The success or no-data message is chosen from the repository's row count, not
                // from whether Model is null. In both cases the call counts as successful.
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

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 更新單檔檔案單批匯出資料
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<file_export_allViewModel>> UpdateAsync(long id, file_export_allViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExportAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_export_allViewModel> response = new SingleModelResponse<file_export_allViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites any key in the body, so the update always targets the record
            // named in the URL.
            entity.exec_file_seq = id;

            try
            {
                // All three write actions require CanEditBatch rather than the read permission
                // CanBatch.
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // For owners, the record must exist with their login as creator before anything is
                // written. A missing match is recorded on the repository so that the shared
                // DidError check below handles it.
                if (Auth.IsOwner())
                {
                    var ownerFilter = PredicateBuilder.New<file_export_allViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_file_seq == id);
                    ownerFilter = ownerFilter.And(p => p.creator == loginUserName);

                    if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        myRepository.DidError = true;
                        myRepository.ErrorMessage = "查無資料異常";
                    }
                }

                // The update and the save run only when the owner check did not flag an error.
                // SaveAsync receives a text such as "更新42" for id 42.
                if (myRepository.DidError == false)
                {
                    await myRepository.UpdateAsync(entity);

                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity with its id set from the route, not
                    // a copy re-read from the store.
                    response.Model = entity;
                }
                else
                {
                    // Covers both a failed owner check and a repository error during update or
                    // save. The repository is closed here, and the success block at the end is
                    // skipped.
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

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        /// <summary>
        /// 更新單筆匯出資料
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<file_export_allViewModel>> PatchAsync(long id, Delta<file_export_allViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExportAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_export_allViewModel> response = new SingleModelResponse<file_export_allViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same filter is used both to load the record before patching and to re-read it
            // afterwards.
            var filter = PredicateBuilder.New<file_export_allViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            file_export_allViewModel model = null;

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

                // For owners the lookup also requires their creator value, so patching another
                // user's record takes the not-found branch.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // 取檔匯出資料來源來源資料
                model = await myRepository.SingleOrDefaultAsync(filter);

                if (model != null)
                {
                    // Delta copies onto the loaded record only the properties present in the
                    // request. Fields the caller left out keep their stored values, and the whole
                    // merged record is then updated and saved.
                    entity.Patch(model);
                    await myRepository.UpdateAsync(model);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is reported through the repository's error fields so that
                    // the shared branch below builds the error response.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again after saving, so the response shows its state after
                    // the patch was applied.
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

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 新增單筆匯出資料
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<file_export_allViewModel>> InsertAsync(file_export_allViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExportAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_export_allViewModel> response = new SingleModelResponse<file_export_allViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Insert checks the same edit permission as update and patch but applies no owner
                // rule.
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // A null body skips the insert and is reported as an error through the repository
                // fields.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save text uses entity.exec_file_seq as it stands after InsertAsync
                    // returns.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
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
                    // The response returns the same entity instance that was passed to InsertAsync
                    // and SaveAsync.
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
                response.Message = string.Format("新增失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // As in the other actions, only a call that did not fail closes the repository here;
            // failure paths have already closed it.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
