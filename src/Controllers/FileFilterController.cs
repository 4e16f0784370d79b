/*
 * Serves Web API actions over file filter records: a paged keyword search, a fetch by
 * exec_file_seq, a full update, a partial patch, an insert, and a list of file format codes. Each
 * action builds a new FileFilterRepository on the controller's shared database context, checks a
 * read or edit permission, and calls the repository. It then copies the repository's DidError,
 * ErrorMessage and Message into a response object. Apart from the format list, each action logs
 * the response at Error or Warn level and closes the repository exactly once on every path before
 * returning.
 */
using LinqKit;

using Newtonsoft.Json;

using NLog;

using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;

using SBPUTIL;

using LandeTo.Responses;

using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers {
    /// <summary>
    /// 來源檔案過濾條件
    /// </summary>
    [Authorize]
    public class FileFilterController : FileController {
        /// <summary>
        /// Replaced by a new repository at the start of every action, so it only refers to the
        /// current request's repository.
        /// </summary>
        private FileFilterRepository myRepository = null;
        /// <summary>
        /// Created once per controller instance and handed to every repository built here, so all
        /// of an instance's actions work through the same context.
        /// </summary>
        private CommSBPEntities sbpDbContext = null;
        private string loginUserName;

        /// <summary>
        /// Passed to every repository as its name; the Controller field below labels responses and
        /// log entries.
        /// </summary>
        private string repository_name = "FileFilter";
        private string Controller = "FileFilter";

        public FileFilterController() {
            // Only the database context is created here; the repository needs the login name and
            // action name, so it is built inside each action.
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 來源檔案過濾條件查詢
        /// </summary>
        /// <param name="exec_group"></param>
        /// <param name="keyword"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <param name="order_type">false 新到舊, true 舊到新</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<file_filterViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true) {
            // Used both as the repository's action name and as the Action label in the response
            // and every log entry, so it must stay in step with the method name.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileFilterRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<file_filterViewModel> response = new ListModelResponse<file_filterViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try {
                // Read actions require CanBatch, while the update, patch and insert actions
                // require CanEditBatch; a failed check is logged and closes the repository before
                // the early return.
                if (!Auth.CanBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // Paging values are echoed back unchanged and passed to the repository as given,
                // including the default of 0.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both predicates start from LinqKit's ExpressionStarter with a default of true,
                // so an empty exec_group and empty keyword leave the filter matching every row.
                ExpressionStarter<file_filterViewModel> p_predicate1 = PredicateBuilder.New<file_filterViewModel>(true);
                ExpressionStarter<file_filterViewModel> p_predicate2 = PredicateBuilder.New<file_filterViewModel>(true);
                // exec_group is an exact match here, but it is also one of the substring fields
                // that the keyword is tested against below.
                if (!string.IsNullOrEmpty(exec_group)) {
                    p_predicate1 = p_predicate1.And(p => p.exec_group == exec_group);
                }
                if (!string.IsNullOrEmpty(keyword)) {
                    long exec_file_seq = 0;
                    // A keyword that is not a number leaves exec_file_seq at 0, so the id clause
                    // then compares against 0; for keyword "42" it tests exec_file_seq == 42.
                    long.TryParse(keyword, out exec_file_seq);
                    // The first Or on an unstarted ExpressionStarter replaces its default true
                    // rather than OR-ing with it, so the result is a pure OR of the four tests and
                    // does not match everything.
                    p_predicate2 = p_predicate2.Or(p => p.exec_file_seq == exec_file_seq);

                    p_predicate2 = p_predicate2.Or(p => p.file_keyword.Contains(keyword));
                    p_predicate2 = p_predicate2.Or(p => p.note.Contains(keyword));
                    p_predicate2 = p_predicate2.Or(p => p.exec_group.Contains(keyword));
                    // Gives exec_group AND (id OR substring match): for exec_group "A" and keyword
                    // "7", a row must have exec_group "A" and either exec_file_seq 7 or "7" inside
                    // file_keyword, note or exec_group.
                    p_predicate1 = p_predicate1.And(p_predicate2);
                }
                // The combined predicate, the paging values and the sort direction all go to the
                // repository; it reports failures through DidError rather than by throwing.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, p_predicate1, order_type);
                if (myRepository.DidError) {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // TotalRows is the repository's own count, while PageRows counts only the rows in
                // the returned page, so the two can differ.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // An empty result still leaves DidError false, so it is logged at Warn and reaches
                // the caller as a success with a no-data message.
                if (myRepository.GetTotalRows() > 0) {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                } else {
                    // 查詢無資料 不認定錯誤
                    response.Message = string.Format("查詢無資料");
                }
            } catch (Exception ex) {
                // This path closes the repository itself; DidError is now true, so the closing
                // block after the try is skipped and Close is not called twice.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Successful requests are logged at Warn level, and this is the only place a
            // successful request closes the repository.
            if (!response.DidError) {
                base.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 來源檔案過濾條件查詢
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_filterViewModel>> GetAsync(long id) {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileFilterRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_filterViewModel> response = new SingleModelResponse<file_filterViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // The id filter is built before the try, so it does not depend on the permission
            // check.
            ExpressionStarter<file_filterViewModel> p_predicate2 = PredicateBuilder.New<file_filterViewModel>(true);
            p_predicate2 = p_predicate2.And(p => p.exec_file_seq == id);
            try {
                if (!Auth.CanBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // SingleOrDefaultAsync leaves Model null when no row matches; that case is still
                // reported as success.
                response.Model = await myRepository.SingleOrDefaultAsync(p_predicate2);
                if (myRepository.DidError) {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                } else {
                    response.DidError = false;
                    response.ErrorMessage = "";
                }
                // The success or no-data message is chosen from the repository's row count, not
                // from whether Model is null.
                if (myRepository.GetTotalRows() > 0) {
                    response.Message = string.Format("查詢{0}成功", id);
                } else {
                    response.Message = string.Format("查詢{0}無資料", id);
                }
            } catch (Exception ex) {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢{0}失敗", id);
                base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError) {
                base.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 來源檔案過濾條件異動
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<file_filterViewModel>> UpdateAsync(long id, file_filterViewModel entity) {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before any permission check, so every
            // update attempt appears in the log.
            base.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileFilterRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_filterViewModel> response = new SingleModelResponse<file_filterViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // The route id overwrites any key sent in the body, so the update always targets the
            // record named in the URL.
            entity.exec_file_seq = id;
            try {
                if (!Auth.CanEditBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // UpdateAsync and SaveAsync are separate steps, and the change is only stored by
                // SaveAsync; the text passed to it carries the id.
                await myRepository.UpdateAsync(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                // On success, Model is the entity as submitted with the route id applied, not a
                // copy reloaded from storage.
                if (!myRepository.DidError) {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                } else {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The error branch closes the repository but does not return; DidError being
                    // true stops the closing block below from running again.
                    base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            } catch (Exception ex) {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError) {
                base.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 來源檔案過濾條件異動
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<file_filterViewModel>> PatchAsync(long id, Delta<file_filterViewModel> entity) {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            base.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileFilterRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_filterViewModel> response = new SingleModelResponse<file_filterViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // FindFilter
            ExpressionStarter<file_filterViewModel> p_predicate_Filter = PredicateBuilder.New<file_filterViewModel>(true);
            p_predicate_Filter = p_predicate_Filter.And(p => p.exec_file_seq == id);
            // FindFilter
            file_filterViewModel p_entity_res = null;
            try {
                if (!Auth.CanEditBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // The stored row is loaded first because Delta only carries the properties the
                // client sent and must be applied onto a complete entity.
                p_entity_res = await myRepository.SingleOrDefaultAsync(p_predicate_Filter);
                if (!Equals(p_entity_res, null)) {
                    // Patch copies only the changed properties from the request onto the loaded
                    // entity, leaving all other stored values as they were.
                    entity.Patch(p_entity_res);
                    await myRepository.UpdateAsync(p_entity_res);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                } else {
                    // A missing row is recorded on the repository rather than on the response, so
                    // it flows into the same error branch as a repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError) {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The entity is queried again after saving, so the response shows the stored
                    // values rather than the patched object in memory.
                    response.Model = await myRepository.SingleOrDefaultAsync(p_predicate_Filter);
                } else {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            } catch (Exception ex) {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError) {
                base.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 來源檔案過濾條件異動
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<file_filterViewModel>> InsertAsync(file_filterViewModel entity) {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            base.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileFilterRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_filterViewModel> response = new SingleModelResponse<file_filterViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try {
                if (!Auth.CanEditBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // A null body skips the insert and is reported through the repository's error
                // flag, giving the same error response as a failed save.
                if (!Equals(entity, null)) {
                    await myRepository.InsertAsync(entity);
                    // The save message uses the entity's exec_file_seq as it stands after
                    // InsertAsync.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                } else {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (!myRepository.DidError) {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response returns the same entity object that was passed to the
                    // repository.
                    response.Model = entity;
                } else {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            } catch (Exception ex) {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("新增失敗");
                base.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError) {
                base.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 取得目標檔案格式清單
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileFilter/get_file_format")]
        public async Task<ListModelResponse<codeViewModel>> get_file_formatAsync() {
            loginUserName = GetLoginUserName();
            myRepository = new FileFilterRepository(sbpDbContext, loginUserName, repository_name, "get_file_formatAsync");
            // Unlike the other actions, this response gets no Controller or Action label, and no
            // path in this method writes a log entry.
            ListModelResponse<codeViewModel> response = new ListModelResponse<codeViewModel>();

            try {
                if (!Auth.CanBatch()) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }
                // file_formatAsync is a task-valued property on the repository, so it is awaited
                // as a property and not called as a method.
                response.Model = await myRepository.file_formatAsync;
                if (myRepository.DidError) {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    return response;
                }
                // Counts follow the same pattern as the list search: TotalRows comes from the
                // repository and PageRows from the returned list.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0) {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                } else {
                    response.Message = string.Format("查詢無資料");
                    // 查詢無資料 不認定錯誤
                }
            } catch (Exception ex) {
                // Exceptions are only turned into an error response here; nothing is logged and
                // the repository is not closed on this path.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }
            return response;
        }
    }
}
