/*
 * Serves file-extension records, keyed by exec_file_seq, over HTTP: a paged list, a single read,
 * full update, partial patch, insert, delete, and two endpoints that return generated insert or
 * update SQL text for one record. Each action follows one sequence: read the login user name,
 * build a fresh FileExtensionRepository over the context created in the constructor, stamp the
 * response envelope with controller and action names, check a permission, call the repository,
 * then copy its DidError, ErrorMessage and Message into the response. Read actions check
 * Auth.CanBatch and write actions check Auth.CanEditBatch. Outcomes are logged as serialized JSON,
 * errors at Error level and successes at Warn level. On each path the code handles, the repository
 * is closed exactly once.
 */
using LinqKit;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using System.Web.Http.OData;
using System.Threading.Tasks;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller; the finer per-action permission checks run
    /// inside each method.
    /// </summary>
    [Authorize]
    public class FileExtensionController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so it refers only to the repository built by
        /// the action most recently started on this controller instance.
        /// </summary>
        private FileExtensionRepository myRepository;
        /// <summary>
        /// Created once per controller instance and shared by every repository the actions build.
        /// </summary>
        private CommSBPEntities drarovioDbContext;

        /// <summary>
        /// Refilled from GetLoginUserName at the start of each action and handed to the repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor as its name; it holds the same text as Controller.
        /// </summary>
        private string repository_name = "FileExtension";
        /// <summary>
        /// Stamped onto every response and used as the controller name in every log entry.
        /// </summary>
        private string Controller = "FileExtension";
        public FileExtensionController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of records together with the repository's total row count.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_extensionViewModel>> GetListsAsync(
            int pageSize = 0,
            int pageNumber = 0)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new ListModelResponse<file_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";

                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging inputs are echoed back as given, including the default 0 when the
                // caller omits them; how 0 is treated is decided by QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // PredicateBuilder.New(true) starts from an always-true predicate and no clause is
                // added, so no record is filtered out and only paging limits the result.
                ExpressionStarter<file_extensionViewModel> builder = PredicateBuilder.New<file_extensionViewModel>(true);
                response.Model = await myRepository.QueryAsync(
                    pageSize, pageNumber, builder
                    );

                // The repository reports failures through its DidError flag rather than by
                // throwing, so the flag must be checked after the call; on failure its messages
                // are copied out and the method returns before any counts are read.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count and PageRows from the returned page;
                // if the repository reports 25 and the page holds 10, the message reads "Total of
                // records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A repository count of 0 selects the no-data message instead; either way DidError
                // stays false.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = $"Total of records: {response.TotalRows},current of records:{response.PageRows}";
                else
                    response.Message = $"查詢無資料";
            }
            catch (Exception ex)
            {
                // Any exception thrown inside the try ends here; util.GetException turns it into
                // the error text, the repository is closed, and the final block is skipped because
                // DidError is now true.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);

                response.Message = $"查詢失敗";
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success is logged at Warn level with the whole serialized response, then the
            // repository is closed; error paths have already closed it, which is why this block
            // runs only when DidError is false.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Looks up the single record whose exec_file_seq equals id.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_extensionViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<file_extensionViewModel> builder = PredicateBuilder.New<file_extensionViewModel>(true);
            // ANDing onto the always-true start leaves only the key test, so the filter is
            // exec_file_seq == id.
            builder = builder.And(p => p.exec_file_seq == id);
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";

                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.Model = await myRepository.SingleOrDefaultAsync(builder); // the result will be null if no record is found

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing record is not an error: DidError stays false and Model stays null, and
                // only the message differs.
                response.DidError = false;
                response.ErrorMessage = "";
                // The message is chosen from the repository's row count after the lookup, not from
                // whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = $"查詢{id}成功";
                else
                    response.Message = $"查詢{id}無資料";
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);

                response.Message = $"查詢{id}失敗";
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Replaces a stored record with the body, using the id from the request as its key.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_extensionViewModel>> UpdateAsync(long id, file_extensionViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the permission check, so rejected
            // requests are still recorded with their payload.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The request id overrides any exec_file_seq in the body, so a body carrying 7 sent
            // with id 5 is saved as record 5.
            entity.exec_file_seq = id;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";

                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update and SaveAsync run in this order; SaveAsync receives a label built from
                // the id and leaves its outcome in DidError, ErrorMessage and Message.
                myRepository.Update(entity);
                await myRepository.SaveAsync($"更新{id}");

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response echoes the entity as sent, with the overridden key, not a fresh
                    // read from the store.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);

                response.Message = $"更新{id}失敗";
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Applies only the properties present in the Delta onto the stored record, leaving the
        /// others untouched.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_extensionViewModel>> PatchAsync(long id, Delta<file_extensionViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<file_extensionViewModel> filter = PredicateBuilder.New<file_extensionViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            file_extensionViewModel FileExtension = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";

                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The stored record is loaded first so that Delta.Patch has a full object to copy
                // the changed properties onto before it is passed to Update.
                FileExtension = await myRepository.SingleOrDefaultAsync(filter); // the result will be null if no record is found
                if (FileExtension != null)
                {
                    entity.Patch(FileExtension);

                    myRepository.Update(FileExtension);
                    await myRepository.SaveAsync($"更新{id}");
                }
                else
                {
                    // A missing record is turned into a repository error so the shared DidError
                    // check below reports it; Message keeps whatever text the repository already
                    // held.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Re-reads the record with the same filter, so the response shows the values
                    // held after the save rather than the patched object in memory.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);

                response.Message = $"更新{id}失敗";
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Adds the record in the body and returns it.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_extensionViewModel>> InsertAsync(file_extensionViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";

                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body, for example an empty request body, is reported through the
                // repository's error flag instead of being passed to Insert, so the DidError check
                // below handles both cases.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save label uses exec_file_seq as it stands in the body before the save.
                    await myRepository.SaveAsync($"新增{entity.exec_file_seq}");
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
                    // The response echoes the same entity object that was handed to Insert.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);

                response.Message = $"新增失敗";
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Deletes the record whose exec_file_seq equals id and returns the record that was
        /// removed.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_extensionViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<file_extensionViewModel> builder = PredicateBuilder.New<file_extensionViewModel>(true);
            builder = builder.And(p => p.exec_file_seq == id);
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";

                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The record is loaded first so that the repository deletes the stored entity and
                // the response can return it.
                file_extensionViewModel FileExtension = await myRepository.SingleOrDefaultAsync(builder); // the result will be null if no record is found
                if (FileExtension != null)
                {
                    // DeleteAsync is followed by SaveAsync with a label built from the id; both
                    // report through the repository flags checked below.
                    await myRepository.DeleteAsync(FileExtension);
                    await myRepository.SaveAsync($"刪除{id}");
                }
                else
                {
                    // Deleting a record that does not exist counts as success: DidError is
                    // cleared, the no-data message is set, and Model goes back as null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    // ErrorMessage is copied from the repository here rather than set to an empty
                    // string as in the other actions.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = FileExtension;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);

                response.Message = $"刪除{id}失敗";
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// The explicit route gives this endpoint its own URL; it returns, as text, an insert SQL
        /// statement that the repository builds for the given exec_file_seq, and needs only the
        /// read permission.
        /// </summary>
        [HttpGet]
        [Route("api/FileExtension/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            string action = "getInsertSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);


            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // There is no try/catch in this action, so an exception from the repository leaves the
            // method without reaching any Close call below.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";

                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Model holds the generated text; what it holds when no record matches is decided by
            // Get_insert_sqlAsync.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);

            // On failure the repository is closed here, and the final block below is skipped
            // because DidError is true.
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Returns, as text, an update SQL statement that the repository builds for the given
        /// exec_file_seq, under its own explicit route and the read permission.
        /// </summary>
        [HttpGet]
        [Route("api/FileExtension/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            string action = "getUpdateSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);


            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // As in getInsertSQLAsync, this check sits outside any try/catch, so exceptions from
            // here on propagate to the caller.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";

                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Model holds the generated update text; its content when no record matches is decided
            // by Get_update_sqlAsync.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Success is logged at Warn level with the generated text inside the serialized
            // response, then the repository is closed.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
