/*
 * Serves list, single-record, full update, partial patch and insert endpoints for file export
 * records, and returns every result inside a response envelope instead of throwing. Each action
 * follows the same sequence: read the login user, build a new FileExportRepository on the shared
 * context, stamp Controller and Action onto the response, check permission through Auth, call the
 * repository, copy its DidError, ErrorMessage and Message into the response, log the serialized
 * response with NLog, and close the repository. Reads need Auth.CanBatch and writes need
 * Auth.CanEditBatch. When Auth.IsOwner is true, queries and edits are limited to rows whose
 * creator equals the login user.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using LandeTo.Responses;
using System.Linq.Expressions;
using LinqKit;
using SBPBatchSettingData.ViewModel;
using Newtonsoft.Json;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API rejects unauthenticated callers before any action runs. The Auth checks inside each
    /// action add the batch-level permission on top of this.
    /// </summary>
    [Authorize]
    public class FileExportController : FileController
    {
        /// <summary>
        /// Each action replaces this with a new repository. It is a field so that the early-return
        /// and catch branches can close the same instance.
        /// </summary>
        FileExportRepository myRepository;
        /// <summary>
        /// Created once per controller instance, and handed to every repository this controller
        /// builds.
        /// </summary>
        CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set at the start of each action before any filter is built. The owner lambdas capture
        /// this field, so it must already hold the current user.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to each repository constructor together with the action name.
        /// </summary>
        string repository_name = "FileExport";
        /// <summary>
        /// Stamped onto every response and passed as the controller name in each log call.
        /// </summary>
        string Controller = "FileExport";

        public FileExportController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of records filtered by group and keyword. pageSize, pageNumber and
        /// order_type go unchanged to QueryAsync, and the two paging values are echoed back in the
        /// response.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_exportViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_exportViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Permission is checked before any query. On failure the response carries DidError
                // with no Model and is returned at once.
                if (!Auth.CanBatch())
                {
                    //驗證不通過
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting from an always-true predicate lets each optional condition narrow the
                // set with And. With no arguments and a non-owner user, every row matches.
                Expression<Func<file_exportViewModel, bool>> filter = PredicateBuilder.New<file_exportViewModel>(true);
                // In LinqKit the first Or on an ExpressionStarter replaces its default value. The
                // keyword group is therefore a pure OR of its conditions, not OR'd with true.
                ExpressionStarter<file_exportViewModel> filter2 = PredicateBuilder.New<file_exportViewModel>(true);
                if (Auth.IsOwner())
                {
                    // Owners see only the rows they created.
                    filter = filter.And(p => p.creator == loginUserName);
                }
                // Null or empty exec_group, the default, applies no group filter. Any other value
                // must match exactly.
                if (!string.IsNullOrEmpty(exec_group))
                {
                    filter = filter.And(p => p.exec_group == exec_group);
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    // TryParse leaves 0 when parsing fails. So keyword "abc" also matches rows
                    // with exec_file_seq 0, while "123" matches sequence 123 plus any text column
                    // containing "123".
                    Int64 exec_file_seq = 0;
                    Int64.TryParse(keyword, out exec_file_seq);
                    filter2 = filter2.Or(p => p.exec_file_seq == exec_file_seq);
                    filter2 = filter2.Or(p => p.note.Contains(keyword));

                    filter2 = filter2.Or(p => p.exec_group.Contains(keyword));
                    filter2 = filter2.Or(p => p.filename.Contains(keyword));
                    filter2 = filter2.Or(p => p.tablename.Contains(keyword));
                    // The OR group is ANDed with the owner and group conditions, so a row must
                    // pass those and match at least one keyword condition.
                    filter = filter.And(filter2);
                }
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                // The repository reports failures through DidError rather than exceptions, so this
                // check must come before the totals are read.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository, and PageRows counts only the rows returned
                // in this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // Zero total rows is not an error. It only changes the message to "no data".
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = $"Total of records: {response.TotalRows},current of records:{response.PageRows}";
                }
                else
                {
                    response.Message = $"查詢無資料";
                }
            }
            catch (Exception ex)
            {
                // Any exception is turned into a failed envelope, with the detail text built by
                // util.GetException.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"查詢失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            if (!response.DidError)
            {
                // The success path logs the whole response at Warn level before closing the
                // repository.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Fetches one record by exec_file_seq. When the caller is an owner, a row with another
        /// creator is treated the same as a missing one.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_exportViewModel>> GetAsync(Int64 id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_exportViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The filter is built outside the try block. It depends only on id and the owner flag,
            // not on the permission check.
            Expression<Func<file_exportViewModel, bool>> filter = PredicateBuilder.New<file_exportViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (!Auth.CanBatch())
                {
                    //驗證不通過
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync yields null when nothing matches. The message below,
                // however, is chosen from the repository's row count, not from Model.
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
                // Both fields are reset explicitly here, leaving the repository's own message out
                // of this response.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = $"查詢{id}成功";
                }
                else
                {
                    response.Message = $"查詢{id}無資料";
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"查詢{id}失敗";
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

        /// <summary>
        /// Replaces a record with the request body. The body is logged at Info level before the
        /// permission check, so rejected requests are logged too.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_exportViewModel>> UpdateAsync(Int64 id, file_exportViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_exportViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overrides any exec_file_seq sent in the body, so the body cannot
            // redirect the update to another row.
            entity.exec_file_seq = id;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    //驗證不通過
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Only owners get an existence check scoped to their own rows. Other editors go
                // straight to UpdateAsync without a lookup.
                if (Auth.IsOwner() && await myRepository.SingleOrDefaultAsync(p => p.exec_file_seq == id && p.creator == loginUserName) == null)
                {
                    // Setting the repository's error flag sends the missing-row case through the
                    // same error branch as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                else
                {
                    await myRepository.UpdateAsync(entity);
                    await myRepository.SaveAsync($"更新{id}");
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // Unlike the other actions, success copies the repository's ErrorMessage
                    // instead of clearing it.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as received with the id stamped on it, not a
                    // fresh read from storage.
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"更新{id}失敗";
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

        /// <summary>
        /// Applies a partial update. Delta carries only the properties the client sent, so all
        /// other fields keep their stored values.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_exportViewModel>> PatchAsync(Int64 id, Delta<file_exportViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_exportViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same owner-aware filter is used both to load the row and to re-read it after
            // saving.
            Expression<Func<file_exportViewModel, bool>> filter = PredicateBuilder.New<file_exportViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            file_exportViewModel row = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    //驗證不通過
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Loading through the filter means an owner can patch only rows they created. Any
                // other id lands in the missing-row branch.
                row = await myRepository.SingleOrDefaultAsync(filter);
                if (row != null)
                {
                    // Copies only the sent properties onto the loaded row before it is passed to
                    // UpdateAsync.
                    entity.Patch(row);
                    await myRepository.UpdateAsync(row);
                    await myRepository.SaveAsync($"更新{id}");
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
                    // Re-queries after the save so the response shows the stored state instead of
                    // the in-memory row.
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
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"更新{id}失敗";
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

        /// <summary>
        /// Creates a record from the request body.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_exportViewModel>> InsertAsync(file_exportViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_exportViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    //驗證不通過
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body, for example from a payload that could not be bound, becomes a
                // repository error instead of an exception.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses exec_file_seq as it stands on the entity once
                    // InsertAsync has returned.
                    await myRepository.SaveAsync($"新增{entity.exec_file_seq}");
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
                    // The response returns the same entity object that was passed to the
                    // repository.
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"新增失敗";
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
    }
}
