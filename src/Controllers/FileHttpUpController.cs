/*
 * Exposes a Web API over file_http_upViewModel records, keyed by exec_file_seq, for list, read,
 * full update, partial update, insert, delete, and fetching SQL text the repository builds for a
 * record. Each action follows the same sequence: read the login name, build a fresh
 * FileHttpUpRepository over the shared context, check a permission through Auth, run the
 * repository call, then copy the repository's DidError, ErrorMessage and Message into the
 * response. Failures are logged at Error level and successful responses at Warn level. Every path
 * that returns calls myRepository.Close once, either in the failing branch or in the closing
 * DidError check.
 */
using System;
using System.Web.Http;
using System.Threading.Tasks;
using SBPUTIL;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using System.Net.Http;
using System.Linq;
using System.Web.Http.OData;
using Newtonsoft.Json;
using LinqKit;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The Web API Authorize filter turns away unauthenticated requests before any action runs. The
    /// finer Auth.CanBatch and Auth.CanEditBatch checks inside each action come after that.
    /// </summary>
    [AuthorizeAttribute]
    public class FileHttpUpController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action with that action's name, so it always belongs to
        /// the request being served.
        /// </summary>
        private FileHttpUpRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to each repository built here. Web API
        /// normally creates a new controller per request, so the context lives for one request.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the top of each action. Both the repository and the
        /// owner predicates read it, so it must be set before either is built.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every repository constructor together with the action name. Controller is only
        /// copied into responses and log entries.
        /// </summary>
        private string repository_name = "FileHttpUp";
        private string Controller = "FileHttpUp";


        /// <summary>
        /// Only the database context is made here. The repository needs the login name and action
        /// name, which are known only inside an action.
        /// </summary>
        public FileHttpUpController()
        {
            this.sbpDbContext = new CommSBPEntities();
        }

        #region CRUD

        // GET: api/FileHttpUp/? exec_group = & keyword = & pageSize = 10 & pageNumber = 1 & order_type = false
        [HttpGet]
        public async Task<ListModelResponse<file_http_upViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            this.loginUserName = this.GetLoginUserName();
            // The repository is created before the try block, so the permission branch and the
            // catch block can always call Close on it.
            this.myRepository = new FileHttpUpRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new ListModelResponse<file_http_upViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                // Listing needs the read-level permission. Write actions check CanEditBatch
                // instead.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // The paging values are echoed back unchanged. QueryAsync alone decides what a
                // zero size or number means.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // 建立 LinqKit 的動態查詢述詞
                var searchfunc = PredicateBuilder.New<file_http_upViewModel>(true);
                // Both starters take true as the default. LinqKit replaces that default with the
                // first expression combined into it, so keyfunc ends up as a plain OR of the
                // keyword clauses and not `true OR ...`.
                var keyfunc = PredicateBuilder.New<file_http_upViewModel>(true);

                // owner只能看自己的
                if (Auth.IsOwner())
                {
                    // Owner-role users are limited to rows they created. This clause is ANDed with
                    // every other filter, so no keyword can widen it.
                    searchfunc = searchfunc.And(p => p.creator == this.loginUserName);
                }

                if (!string.IsNullOrEmpty(exec_group))
                {
                    // Substring match, so exec_group "AB" also matches groups such as "XABY".
                    searchfunc = searchfunc.And(p => p.exec_group.Contains(exec_group));
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    long exec_file_seq = 0;
                    // TryParse leaves exec_file_seq at 0 when the keyword is not numeric. For
                    // keyword "abc" the first clause becomes exec_file_seq == 0. For keyword "42"
                    // it matches sequence 42 or any row whose text fields contain "42".
                    long.TryParse(keyword, out exec_file_seq);
                    keyfunc = keyfunc.Or(p => p.exec_file_seq == exec_file_seq);
                    keyfunc = keyfunc.Or(p => p.note.Contains(keyword));
                    keyfunc = keyfunc.Or(p => p.exec_group.Contains(keyword));
                    keyfunc = keyfunc.Or(p => p.function_name.Contains(keyword));
                    keyfunc = keyfunc.Or(p => p.file_keyword.Contains(keyword));
                    // The keyword alternatives are grouped before joining, giving (owner AND
                    // group) AND (seq OR note OR group OR function OR file_keyword).
                    searchfunc = searchfunc.And(keyfunc);
                }

                // QueryAsync receives the composed predicate and the sort flag. The repository
                // reports failure through its own DidError rather than by throwing, so the flag is
                // checked straight after the call.
                response.Model = await this.myRepository.QueryAsync(pageSize, pageNumber, searchfunc, order_type);
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count for the whole filtered set. PageRows counts
                // only the rows returned for this page.
                response.TotalRows = this.myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A count of zero switches the message to "no data" while the response still
                // counts as a success.
                if (this.myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");

            }
            catch (Exception ex)
            {
                // The catch reports the exception text and closes the repository. Because DidError
                // is now true, the closing block below skips a second Close.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            // This shared exit is the only place a successful path logs and closes. Branches that
            // already failed have done both.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }

        // GET: api/FileHttpUp/5
        [HttpGet]
        public async Task<SingleModelResponse<file_http_upViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileHttpUpRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<file_http_upViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The filter is built before the try block. It always pins the primary key and, for
            // owners, the creator as well.
            var filter = PredicateBuilder.New<file_http_upViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            // owner只能看自己的
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == this.loginUserName);
            }

            try
            {
                // Reading a single record needs the same CanBatch permission as listing.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // A missing row or a row owned by someone else both come back as a null Model, not
                // as an error.
                response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // Whether the lookup found anything is judged from the repository's row count, not
                // from Model being null. Either way the response is a success.
                if (this.myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢{0}成功", id);
                else
                    response.Message = string.Format("查詢{0}無資料", id);
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        // PUT: api/FileHttpUp/5
        [HttpPut]
        public async Task<SingleModelResponse<file_http_upViewModel>> UpdateAsync(long id, [FromBody] file_http_upViewModel entity)
        {
            string action = "UpdateAsync";
            this.loginUserName = this.GetLoginUserName();
            // The raw request body is logged at Info level before any permission check. A rejected
            // request still leaves a record of what was sent.
            this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new FileHttpUpRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<file_http_upViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // The route id overwrites whatever key the body carried, so the update always targets
            // the row named in the URL.
            entity.exec_file_seq = id;
            try
            {
                // All write actions (update, patch, insert, delete) require CanEditBatch, which is
                // separate from the read permission.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                if (Auth.IsOwner())
                {
                    var ownerFilter = PredicateBuilder.New<file_http_upViewModel>(true);
                    // For owners, the row must exist with both this id and their name as creator.
                    // Otherwise the request gets the same "no permission" reply, so a missing row
                    // and someone else's row look alike.
                    ownerFilter = ownerFilter.And(p => p.exec_file_seq == id && p.creator == this.loginUserName);
                    if (await this.myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                        this.myRepository.Close();
                        return response;
                    }
                }

                // The whole submitted entity is handed to Update. Unlike PatchAsync, the stored
                // row is not loaded first, except by the owner check above.
                this.myRepository.Update(entity);
                await this.myRepository.SaveAsync(string.Format("更新{0}", id));

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    // The response echoes the submitted entity as sent. It is not re-read from the
                    // database after saving.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }

        // PATCH: api/FileHttpUp/5
        [HttpPatch]
        public async Task<SingleModelResponse<file_http_upViewModel>> PatchAsync(long id, Delta<file_http_upViewModel> entity)
        {
            string action = "PatchAsync";
            this.loginUserName = this.GetLoginUserName();
            this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new FileHttpUpRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<file_http_upViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The filter is used twice: once to load the row being patched and once to re-read it
            // after saving.
            var filter = PredicateBuilder.New<file_http_upViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == this.loginUserName);
            }

            // Declared outside try so the loaded row stays in scope for the whole block.
            file_http_upViewModel lowerModel = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                lowerModel = await this.myRepository.SingleOrDefaultAsync(filter);
                if (lowerModel != null)
                {
                    // Delta.Patch copies only the properties present in the request body onto the
                    // loaded row. Every other field keeps its stored value.
                    entity.Patch(lowerModel);
                    this.myRepository.Update(lowerModel);
                    await this.myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing or foreign row is turned into a repository error, so it goes
                    // through the shared failure branch below.
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料異常";
                }

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    // The saved row is read back through the same filter. The response therefore
                    // shows the stored state after patching, not the request payload.
                    response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }

        // POST: api/FileHttpUp
        [HttpPost]
        public async Task<SingleModelResponse<file_http_upViewModel>> InsertAsync([FromBody] file_http_upViewModel entity)
        {
            string action = "InsertAsync";
            this.loginUserName = this.GetLoginUserName();
            this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new FileHttpUpRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<file_http_upViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // A null body skips the insert and is reported as an error through the repository
                // flags.
                if (entity != null)
                {
                    await this.myRepository.InsertAsync(entity);
                    // The save message reads exec_file_seq from the entity as it stands after
                    // InsertAsync has run.
                    await this.myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }

        // DELETE: api/FileHttpUp/5
        [HttpDelete]
        public async Task<SingleModelResponse<file_http_upViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileHttpUpRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<file_http_upViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<file_http_upViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == this.loginUserName);
            }


            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // The row is loaded first so that the delete goes through the same key-and-owner
                // filter as the reads.
                var lowerModel = await this.myRepository.SingleOrDefaultAsync(filter);
                if (lowerModel != null)
                {
                    await this.myRepository.DeleteAsync(lowerModel);
                    await this.myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is deliberately not an error. The caller gets a success with a
                    // null Model and the message "查無資料", so deleting the same id twice reports
                    // success both times.
                    this.myRepository.DidError = false;
                    this.myRepository.Message = "查無資料";
                }

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    // On success the response carries the row as it was before deletion, which
                    // lets the caller see what was removed.
                    response.Model = lowerModel;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }
        #endregion

        #region Public

        // GET: api/FileHttpUp/get_insert_sql/{exec_file_seq}
        [HttpGet]
        [Route("api/FileHttpUp/get_insert_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            string action = "getInsertSQLAsync";
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileHttpUpRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;

            // This endpoint has no try block. Its permission check and repository call sit
            // directly in the method, so any exception from them is not turned into an error
            // response here.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }

            // exec_file_seq goes straight to the repository. The generated INSERT statement comes
            // back as a string in Model, and no creator predicate is built here.
            response.Model = await this.myRepository.Get_insert_sqlAsync(exec_file_seq);
            if (this.myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = this.myRepository.ErrorMessage;
                response.Message = this.myRepository.Message;
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = this.myRepository.Message;
            }

            // The same shared success exit as the CRUD actions: log at Warn level and close only
            // when no earlier branch has already closed the repository.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        // GET: api/FileHttpUp/get_update_sql/{exec_file_seq}
        [HttpGet]
        [Route("api/FileHttpUp/get_update_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            string action = "getUpdateSQLAsync";
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileHttpUpRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }

            // Works like getInsertSQLAsync but asks the repository for an UPDATE statement for the
            // given sequence. It uses the same CanBatch gate and the same error copying.
            response.Model = await this.myRepository.Get_update_sqlAsync(exec_file_seq);
            if (this.myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = this.myRepository.ErrorMessage;
                response.Message = this.myRepository.Message;
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = this.myRepository.Message;
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
        #endregion

    }
}
