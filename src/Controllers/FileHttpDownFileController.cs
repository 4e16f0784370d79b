/*
 * Exposes HTTP endpoints to list, read, update, patch, insert and delete file_http_downfile
 * records, and to fetch generated insert and update SQL text for one record. Each action reads the
 * login user name, builds a fresh FileHttpDownFileRepository on the shared CommSBPEntities
 * context, and fills a response envelope tagged with the controller and action names. Auth
 * permission checks gate every action. Owner-role users get an extra creator filter so they reach
 * only their own rows. The repository reports failure through DidError, ErrorMessage and Message,
 * which the actions copy into the response before logging it and closing the repository.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using LandeTo.Responses;
using SBPBatchSettingData.Models;
using System.Linq.Expressions;
using System.Web.Http.OData;
using Newtonsoft.Json;
using LinqKit;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authorize requires an authenticated caller before any action runs; the finer batch
    /// permissions are checked inside each action through Auth.
    /// </summary>
    [Authorize]
    public class FileHttpDownFileController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, because the repository is constructed with that
        /// action's name; every later call in the action, Close included, goes to this instance.
        /// </summary>
        private FileHttpDownFileRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to each repository the actions build.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action; the Owner filters read this field
        /// inside their lambdas, so it must be assigned before a filter is evaluated.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor along with the user and action names.
        /// </summary>
        private string repository_name = "FileHttpDownFile";
        /// <summary>
        /// Copied into every response's Controller property and into each log entry.
        /// </summary>
        private string Controller = "FileHttpDownFile";
        public FileHttpDownFileController()
        {
            sbpDbContext = new CommSBPEntities();
        }
        // GET api/
        [HttpGet]
        public async Task<ListModelResponse<file_http_downfileViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // Lists records page by page, narrowed by optional exec_group and keyword filters; an
            // empty string skips its filter, and pageSize, pageNumber and order_type go straight
            // to the repository query, with the paging values echoed back in the response.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpDownFileRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_http_downfileViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                // A caller without batch permission gets an error response and no query runs;
                // 無權限執行 means no permission to execute.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both predicates are LinqKit expression starters that default to true: filter
                // collects the ANDed conditions, and specfilter collects the ORed keyword
                // alternatives. With no condition added, filter stays true and every row is
                // eligible.
                var filter = PredicateBuilder.New<file_http_downfileViewModel>(true);
                var specfilter = PredicateBuilder.New<file_http_downfileViewModel>(true);


                // Owner-role callers are limited to rows whose creator equals the login name.
                if (Auth.IsOwner())
                {
                    //角色是Owner只能看到自己新增或修改的資料
                    filter = filter.And(p => p.creator == this.loginUserName);
                }


                // exec_group matches by substring, so a filter of "A" also matches "AB".
                if (!string.IsNullOrEmpty(exec_group))
                {
                    filter = filter.And(p => p.exec_group.Contains(exec_group));
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    // A numeric keyword also matches the sequence number. When TryParse fails,
                    // exec_file_seq stays 0 and that alternative compares against 0. For keyword
                    // "42" the group is: seq == 42 OR note, exec_group, function_name or filename
                    // contains "42".
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);
                    // The first Or starts the expression, so specfilter's true default does not
                    // turn the OR group into match-all.
                    specfilter = specfilter.Or(p => p.exec_file_seq == exec_file_seq);
                    specfilter = specfilter.Or(p => p.note.Contains(keyword));
                    specfilter = specfilter.Or(p => p.exec_group.Contains(keyword));
                    specfilter = specfilter.Or(p => p.function_name.Contains(keyword));
                    specfilter = specfilter.Or(p => p.filename.Contains(keyword));
                    // The OR group is ANDed as one unit. With Owner role, exec_group "G" and
                    // keyword "x", a row needs creator == user, exec_group containing "G", and at
                    // least one keyword match.
                    filter = filter.And(specfilter);
                }


                // The repository's error state is checked right after the query because the
                // repository reports failure through DidError.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                // TotalRows is the repository's count across all pages and PageRows is the number
                // of items returned now; for example, 25 matches with 10 on this page gives "Total
                // of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    // 查詢無資料 reports that the query found no data; the response still counts as a
                    // success.
                    response.Message = string.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // An exception becomes an error response carrying the exception text from
                // SBPUTIL.util.GetException and the generic query-failed message.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }

            // Only a successful call is logged here, at Warn level with the whole serialized
            // response, and the repository is then closed.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        // GET api/
        [HttpGet]
        public async Task<SingleModelResponse<file_http_downfileViewModel>> GetAsync(long id)
        {
            // Fetches one record by exec_file_seq. The id condition and, for Owner role, the
            // creator condition are ANDed, so an Owner asking for another user's row gets no model
            // rather than an error.
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpDownFileRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_http_downfileViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<file_http_downfileViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                //角色是Owner只能看到自己新增或修改的資料
                filter = filter.And(p => p.creator == this.loginUserName);
            }

            try
            {
                // Each error exit in this action logs the response at Error level and closes the
                // repository before returning.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync yields null when no row matches; the model is then null and
                // the message reports no data.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // The success or no-data wording is chosen from the repository's row count, not
                // from the model; for id 7 the messages read 查詢7成功 or 查詢7無資料.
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
                // The repository is closed here because the final block closes only when DidError
                // is false.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Every path that has not returned reaches this point, and DidError decides whether it
            // logs and closes, so the repository is closed exactly once on each path.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // PUT api/value/5
        [HttpPut]
        public async Task<SingleModelResponse<file_http_downfileViewModel>> UpdateAsync(long id, file_http_downfileViewModel entity)
        {

            // Replaces a record with the full entity from the request body; the incoming body is
            // logged at Info level before any permission check.
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            this.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpDownFileRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_http_downfileViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The route id overrides any exec_file_seq in the body, so the entity passed to Update
            // carries the addressed id.
            entity.exec_file_seq = id;
            try
            {
                // Writing needs CanEditBatch, a separate permission from the CanBatch used by the
                // read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // For Owner role the row must exist with creator equal to the login name. A
                // missing row and another user's row both get the same no-permission error.
                if (Auth.IsOwner())
                {
                    //角色是Owner只能修改自己新增或修改的資料
                    var ownerFilter = PredicateBuilder.New<file_http_downfileViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_file_seq == id && p.creator == this.loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                // Update only stages the change. SaveAsync commits it and sets the repository's
                // DidError and Message, with 更新{id} as its description.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The returned model is the request entity as sent, with the id applied, not a
                    // fresh read from the database.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        [HttpPatch]
        public async Task<SingleModelResponse<file_http_downfileViewModel>> PatchAsync(long id, Delta<file_http_downfileViewModel> entity)
        {
            // Applies a partial update: only the properties present in the Delta are copied onto
            // the stored record.
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            this.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpDownFileRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_http_downfileViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // For Owner callers the lookup filter includes the creator condition, so another
            // user's row is treated as not found.
            var filter = PredicateBuilder.New<file_http_downfileViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                //角色是Owner只能修改自己新增或修改的資料
                filter = filter.And(p => p.creator == this.loginUserName);
            }
            file_http_downfileViewModel sourceEntity = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The stored row is read first because Delta.Patch needs an existing object to
                // copy the changed properties onto.
                sourceEntity = await myRepository.SingleOrDefaultAsync(filter);

                //修改
                if (sourceEntity != null)
                {
                    // Patch writes only the properties set in the request into sourceEntity, which
                    // is then staged and saved.
                    entity.Patch(sourceEntity);
                    myRepository.Update(sourceEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is reported by setting the repository's own error fields, so
                    // the shared DidError check below handles it like a save failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save the record is read again with the same filter, so
                    // the response shows the stored state rather than the Delta.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        [HttpPost]
        // POST api/value
        public async Task<SingleModelResponse<file_http_downfileViewModel>> InsertAsync(file_http_downfileViewModel entity)
        {

            // Adds a new record from the request body once CanEditBatch passes; no Owner filter is
            // involved in this action.
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            this.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpDownFileRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_http_downfileViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body becomes a repository error with the message 查無資料來源資料, and
                // InsertAsync is not called.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save description uses exec_file_seq as the entity holds it after
                    // InsertAsync.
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
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response returns the same entity object that was handed to the
                    // repository.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("新增失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        // DELETE api/value/5
        [HttpDelete]
        public async Task<SingleModelResponse<file_http_downfileViewModel>> DeleteAsync(long id)
        {
            // Deletes one record by id, with the same Owner restriction on creator as the read and
            // patch actions.
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpDownFileRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_http_downfileViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<file_http_downfileViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                //角色是Owner只能刪除自己新增或修改的資料
                filter = filter.And(p => p.creator == this.loginUserName);
            }

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is looked up first, so only a row that passes the filter is handed to
                // DeleteAsync.
                var item = await myRepository.SingleOrDefaultAsync(filter);
                if (item != null)
                {
                    await myRepository.DeleteAsync(item);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Deleting a row that does not exist, or that an Owner cannot see, is not an
                    // error: the response succeeds with 查無資料 and a null model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the model is the deleted row as it was read before deletion.
                    response.Model = item;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// The attribute route carries the sequence number as the last path segment under
        /// api/FileHttpDownFile/get_insert_sql.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpDownFile/get_insert_sql/{exec_file_seq}")]
        // GET api/
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            // Returns SQL insert statement text that the repository builds for the given sequence
            // number; reading it requires only CanBatch.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpDownFileRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;
            // A permission failure logs at Error level and closes the repository before returning.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The string result goes into Model, and the repository's DidError decides which
            // branch fills the rest of the response.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // The DidError value set in the branches above decides whether the success log and
            // close happen here, so the repository closes once on either branch.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// The attribute route carries the sequence number as the last path segment under
        /// api/FileHttpDownFile/get_update_sql.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpDownFile/get_update_sql/{exec_file_seq}")]
        // GET api/
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            // Follows the same flow as getInsertSQLAsync, but the repository builds update
            // statement text for the record.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpDownFileRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // On a repository error the returned text still sits in Model, but DidError,
            // ErrorMessage and Message come from the repository and the response is logged at
            // Error level.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Logs and closes once on success; the error branch has already closed the repository.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
