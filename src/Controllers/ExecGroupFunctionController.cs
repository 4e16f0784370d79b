/*
 * Exposes a Web API over exec_group_function records: a paged list with set-number and keyword
 * filters, a single read, a full update, a partial patch, an insert, a delete, and two routes that
 * return SQL text built by the repository. Each action follows the same sequence. It reads the
 * login user, creates a new ExecGroupFunctionRepository on the controller's shared context, checks
 * a permission through Auth, and narrows rows to the caller's own when Auth.IsOwner is true. It
 * then calls the repository and copies the repository's DidError, ErrorMessage and Message into a
 * response envelope. Failures come back as a normal response with DidError set rather than as HTTP
 * errors. Error branches log the serialized response at Error level, the success branch logs it at
 * Warn, and each branch closes the repository before returning.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData;
using System.Threading.Tasks;
using System.Web;

using LinqKit;
using LandeTo.Responses;
using Newtonsoft.Json;

using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;



namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach these actions; finer read and edit rights are checked
    /// inside each action through Auth.CanBatch or Auth.CanEditBatch.
    /// </summary>
    [Authorize]
    public class ExecGroupFunctionController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, bound to that action's name, and closed by
        /// whichever branch ends the action.
        /// </summary>
        private ExecGroupFunctionRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action; the owner filters capture it, so
        /// it must be assigned before any predicate is built.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor as its name; Controller below is copied into each
        /// response and used as the log source.
        /// </summary>
        private string repository_name = "ExecGroupFunction";
        private string Controller = "ExecGroupFunction";

        /// <summary>
        /// Only the database context is created here; the repository needs the login user and
        /// action name, so it is created per action.
        /// </summary>
        public ExecGroupFunctionController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        // GET api/<controller>
        [HttpGet]
        public async Task<ListModelResponse<exec_group_functionViewModel>> GetListsAsync(string ssis_program_set_no="" , string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true, bool is_filter = false)
        {
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The repository is created before the permission check so that the denial branch can
            // still call Close on it.
            myRepository = new ExecGroupFunctionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<exec_group_functionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Read permission is required; without it the response carries the denial message
                // and the query never runs.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging values are echoed into the response unchanged and passed to
                // QueryAsync as given, including the defaults of 0.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                //取得基本資料
                ExpressionStarter<exec_group_functionViewModel> pr = PredicateBuilder.New<exec_group_functionViewModel>(true);
                ExpressionStarter<exec_group_functionViewModel> searchKeyword = PredicateBuilder.New<exec_group_functionViewModel>(true);

                // Owners see only rows they created; callers who are not owners see all creators.
                if (Auth.IsOwner()) //如果是一般使用者
                {
                    pr = pr.And(p => p.creator == loginUserName);

                }
                //搜尋條件設定                
                if (!string.IsNullOrEmpty(ssis_program_set_no))
                {
                    // "zip_src" rows are returned only on an exact request for that set number;
                    // every other search excludes them.
                    if (ssis_program_set_no == "zip_src")//如果是編輯來源檔
                    {
                        pr = pr.And(p => p.ssis_program_set_no == ssis_program_set_no);
                    }
                    else //否則使用like
                    {
                        // Any other value is a substring match that still excludes "zip_src". For
                        // example, "zip" matches "zip_a" but not "zip_src".
                        pr = pr.And(p => p.ssis_program_set_no.Contains(ssis_program_set_no));
                        pr = pr.And(p => p.ssis_program_set_no != "zip_src");
                    }

                }
                else//如果沒有
                {

                    // With no set number given, all sets except "zip_src" are listed.
                    pr = pr.And(p => p.ssis_program_set_no != "zip_src");
                }
               
                // For keyword "abc", a row passes if program_func_no or note contains "abc"; this
                // OR group is then ANDed with the owner and set conditions.
                if (!string.IsNullOrEmpty(keyword))
                {
                    searchKeyword = searchKeyword.Or(p => p.program_func_no.Contains(keyword));
                    searchKeyword = searchKeyword.Or(p => p.note.Contains(keyword));
                    pr = pr.And(searchKeyword);

                }
                // order_type and is_filter are passed through untouched; their effect on sorting
                // and filtering is decided by QueryAsync.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, pr, order_type, is_filter);

                // The repository reports failures through DidError instead of throwing, so this
                // flag has to be checked after the call.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count of all matches, and PageRows is the size of
                // the returned page. If the repository reports 45 matches and returns 20, the
                // message reads "Total of records: 45,current of records:20".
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
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Only the success path reaches here, because every error branch above has already
            // closed the repository and returned.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // GET api/<controller>/5
        [HttpGet]
        public async Task<SingleModelResponse<exec_group_functionViewModel>> GetAsync(string id)
        {
            // Reads one record by program_func_no, limited to the caller's own rows when the
            // caller is an owner.
            var action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ExecGroupFunctionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<exec_group_functionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //撈資料用的
            ExpressionStarter<exec_group_functionViewModel> sourceWhere = PredicateBuilder.New<exec_group_functionViewModel>(true);
            sourceWhere = sourceWhere.And(p => p.program_func_no == id);
            if (Auth.IsOwner()) //如果是一般使用者
            {
                sourceWhere = sourceWhere.And(p => p.creator == loginUserName);
            }
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync yields null when nothing matches, so a missing id is not an
                // error here.
                response.Model = await myRepository.SingleOrDefaultAsync(sourceWhere);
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
                // The found or not-found message is chosen from the repository's row count, not by
                // testing Model for null.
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
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // PUT api/<controller>/5
        [HttpPut]
        public async Task<SingleModelResponse<exec_group_functionViewModel>> UpdateAsync(string id, exec_group_functionViewModel entity)
        {
            // Replaces a whole record with the request body, using the route id as its key.
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged before anything else, so even denied or failing requests
            // leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ExecGroupFunctionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<exec_group_functionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any key in the body, so the row updated is always the one
            // named in the URL.
            entity.program_func_no = id;

            try
            {
                // Writing requires the edit permission, which is a separate check from the read
                // permission used by the GET actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                ExpressionStarter<exec_group_functionViewModel> ownerFilter = PredicateBuilder.New<exec_group_functionViewModel>(true);
                ownerFilter = ownerFilter.And(p => p.program_func_no == id);
                ownerFilter = ownerFilter.And(p => p.creator == loginUserName);
                // Owners must already own a row with this id before it is replaced; callers who
                // are not owners skip this lookup and go straight to Update.
                if (Auth.IsOwner() && await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                else
                {
                    myRepository.Update(entity);
                    // The formatted text is passed to SaveAsync along with the record id.
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response model is the request body as sent, with the route id applied,
                    // not a fresh read from the database.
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

        // PATCH api/<controller>/5
        [HttpPatch]
        public async Task<SingleModelResponse<exec_group_functionViewModel>> PatchAsync(string id, Delta<exec_group_functionViewModel> entity)
        {
            // Applies only the properties present in a Delta to an existing record, then returns
            // the stored result.
            var action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ExecGroupFunctionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<exec_group_functionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The same id and owner filter is used for both the initial load and the reread after
            // saving.
            ExpressionStarter<exec_group_functionViewModel> filter = PredicateBuilder.New<exec_group_functionViewModel>(true);
            filter = filter.And(p => p.program_func_no == id);
            if (Auth.IsOwner()) //如果是一般使用者
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            exec_group_functionViewModel execGroupFunction = null; ;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The current row is loaded first so that properties missing from the Delta keep
                // their stored values.
                execGroupFunction = await myRepository.SingleOrDefaultAsync(filter);
                if (execGroupFunction != null)
                {
                    // Patch copies only the properties set in the request onto the loaded object;
                    // Update then marks that object for saving.
                    entity.Patch(execGroupFunction);
                    myRepository.Update(execGroupFunction);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row, or one the owner does not own, is reported as an error with
                    // the not-found message.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save the row is read again, so the response shows the
                    // stored values rather than the Delta.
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

        [HttpPost]
        public async Task<SingleModelResponse<exec_group_functionViewModel>> InsertAsync(exec_group_functionViewModel entity)
        {
            // Inserts the request body as a new record, using the body's own program_func_no.
            var action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ExecGroupFunctionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<exec_group_functionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body, for example when the request has no readable JSON, is turned into a
                // repository error instead of an insert.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.program_func_no));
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
                    // The response model is the submitted entity itself.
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

        // DELETE api/<controller>/5
        [HttpDelete]
        public async Task<SingleModelResponse<exec_group_functionViewModel>> DeleteAsync(string id)
        {
            // Deletes one record by program_func_no, limited to the caller's own rows when the
            // caller is an owner.
            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ExecGroupFunctionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<exec_group_functionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //刪除用的
            ExpressionStarter<exec_group_functionViewModel> filter = PredicateBuilder.New<exec_group_functionViewModel>(true);
            filter = filter.And(p => p.program_func_no == id);
            if (Auth.IsOwner()) //如果是一般使用者
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The row is loaded first because DeleteAsync takes the entity, not the key.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is deliberately not an error; the action succeeds with the
                    // not-found message and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response carries the deleted row as it was read before
                    // removal.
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

        // GET api/<controller>
        [HttpGet]
        [Route("api/ExecGroupFunction/get_insert_sql/{program_func_no}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string program_func_no)
        {
            var action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ExecGroupFunctionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // This action checks permission outside any try block; it applies read permission only
            // and adds no owner filter.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository builds the text and reports any failure through DidError, which is
            // checked next.
            response.Model = await myRepository.Get_insert_sqlAsync(program_func_no);
            if (myRepository.DidError == true)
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

        // GET api/<controller>
        [HttpGet]
        [Route("api/ExecGroupFunction/get_update_sql/{program_func_no}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string program_func_no)
        {
            var action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ExecGroupFunctionRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // As with the insert route, no owner filter is applied; only the read permission is
            // checked.
            response.Model = await myRepository.Get_update_sqlAsync(program_func_no);
            if (myRepository.DidError == true)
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
    }
}
