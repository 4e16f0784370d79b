/*
 * Exposes Web API endpoints to list, read, update, patch, insert and delete file_http_j2cViewModel
 * records, plus two endpoints that return SQL text the repository builds for one record. Each
 * action reads the login user name and builds a new FileHttpJ2CRepository over the controller's
 * shared CommSBPEntities context. It then checks a role through Auth, calls the repository, and
 * copies the repository's DidError, ErrorMessage and Message into a response that carries the
 * controller and action names. When Auth.IsOwner() holds, access is limited to records whose
 * creator equals the login user, through a LinqKit predicate or CanAccessRecordAsync. Responses
 * are logged as JSON through WriteNLog, and the repository is closed before each action returns.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using System.Linq;
using System.Net.Http;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requests must be authenticated before any action runs; the finer role checks happen inside
    /// each action through Auth.
    /// </summary>
    [Authorize]
    public class FileHttpJ2CController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it holds the repository for the current
        /// request; CanAccessRecordAsync reads it, so an action must assign it before calling that
        /// helper.
        /// </summary>
        private SBPBatchSettingData.Repository.FileHttpJ2CRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to every repository the actions build,
        /// so all repository calls in one request share this context.
        /// </summary>
        private SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;

        /// <summary>
        /// Set from GetLoginUserName() at the top of each action; the owner filters and
        /// CanAccessRecordAsync compare creator against it.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor together with the current action name.
        /// </summary>
        private string repository_name = "FileHttpJ2C";

        /// <summary>
        /// Copied into every response's Controller field and passed to WriteNLog as the log
        /// category.
        /// </summary>
        private string Controller = "FileHttpJ2C";
        /// <summary>
        /// Only the context is created here, because repositories need the user name and action
        /// name, which are known only inside an action.
        /// </summary>
        public FileHttpJ2CController()
        {
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of records. The optional filters are ANDed together: the owner
        /// restriction, an exec_group substring and a keyword group, and an empty string skips its
        /// filter. pageSize, pageNumber and order_type go to QueryAsync unchanged, and the page
        /// values are echoed on the response.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The same name is used as the response Action, the log action and the repository's
            // action argument.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileHttpJ2CRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // This check sits inside the try, so an exception from Auth is reported through
                // the catch block. The repository already exists, so every exit can close it.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Each early exit closes the repository itself, because the return skips the
                    // closing step at the end of the method.
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // In LinqKit, New(true) gives only the default used when nothing is added. The
                // expression starts with the first And or Or, so a call with no filters matches
                // every row.
                var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>(true);
                // Kept separate so the keyword alternatives are ORed with each other and then
                // joined to the main filter as one ANDed group.
                var second_filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>(true);
                // QUERY ONLY LOGING USER'S DATA SET
                if (Auth.IsOwner())
                {
                    // Applied first, so every filter added later narrows within the caller's own
                    // records.
                    filter = filter.And(p => p.creator == loginUserName);
                }

                if (!String.IsNullOrEmpty(exec_group))
                {
                    // Substring match, not equality: exec_group "A" also matches "AB".
                    filter = filter.And(p => p.exec_group.Contains(exec_group));
                }

                if (!String.IsNullOrEmpty(keyword))
                {
                    // A keyword that is not a number leaves this at 0, so the sequence test
                    // becomes exec_file_seq == 0. Keyword "42" tests sequence 42 alongside the
                    // text matches.
                    Int64 exec_file_seq = 0;
                    Int64.TryParse(keyword, out exec_file_seq);
                    second_filter = second_filter.Or(p => p.exec_file_seq == exec_file_seq);
                    second_filter = second_filter.Or(p => p.note.Contains(keyword));
                    second_filter = second_filter.Or(p => p.exec_group.Contains(keyword));
                    second_filter = second_filter.Or(p => p.function_name.Contains(keyword));
                    second_filter = second_filter.Or(p => p.filename.Contains(keyword));
                    // Unlike the other text fields, this one needs an exact match: keyword ","
                    // matches only a terminator that is exactly ",".
                    second_filter = second_filter.Or(p => p.field_terminator == keyword);
                    // Example: an owner "u1" with exec_group "G" and keyword "x" gets creator ==
                    // "u1" AND exec_group contains "G" AND (seq == 0 OR note, exec_group,
                    // function_name or filename contains "x" OR field_terminator == "x").
                    filter = filter.And(second_filter);
                }


                // The repository reports failures through DidError rather than by throwing, so the
                // flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count for the filter, while PageRows is the size
                // of the returned page. For example, 45 matching rows with 5 on the returned page
                // gives TotalRows 45 and PageRows 5.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // An empty result is not an error; only the message changes.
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
                // The catch puts the exception text into ErrorMessage and closes the repository.
                // It leaves DidError set, so the final block does not close the repository again.
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // The success path logs the whole response at Warn level and closes the repository.
            // The error branches above close it themselves and leave DidError true, so this block
            // skips them.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Looks up one record by exec_file_seq. For owners the lookup is limited to their own
        /// records, so a record created by someone else reads the same as a missing one.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>> GetAsync(Int64 id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileHttpJ2CRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Building the filter only composes an expression; the query runs later, at
            // SingleOrDefaultAsync.
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            // QUERY ONLY LOGING USER'S DATA SET
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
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


                // The message below depends on the row count the repository records for this
                // query, not on whether Model is null.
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
                // Cleared explicitly so a successful lookup returns empty error text.
                response.DidError = false;
                response.ErrorMessage = "";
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
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Replaces a stored record with the request body. The route id overwrites
        /// entity.exec_file_seq, so the route, not the body, decides which record is written.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>> UpdateAsync(Int64 id, SBPBatchSettingData.ViewModel.file_http_j2cViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged before any check, so rejected requests still leave a
            // record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileHttpJ2CRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>();
            response.Controller = Controller;
            response.Action = action;
            entity.exec_file_seq = id;
            try
            {
                // Writing requires CanEditBatch, a separate check from the CanBatch used by reads.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // Owners may update only a record they created, and other roles pass without a
                // lookup. The check queries through the same repository before Update is called.
                if (await CanAccessRecordAsync(id))
                {
                    myRepository.Update(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is signalled through the repository flags, so the shared
                    // branch below builds the error response.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity with the route id applied, not a
                    // copy read back from the store.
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
        /// Applies only the properties set in the Delta. Delta.Patch copies those changed
        /// properties onto the loaded record and leaves the rest as stored, so a partial body does
        /// not clear other fields.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>> PatchAsync(Int64 id, Delta<SBPBatchSettingData.ViewModel.file_http_j2cViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileHttpJ2CRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            // QUERY ONLY LOGING USER'S DATA SET
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            SBPBatchSettingData.ViewModel.file_http_j2cViewModel data = null;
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


                // Because of the owner filter, a record owned by someone else is treated the same
                // as a missing one and is not patched.
                data = await myRepository.SingleOrDefaultAsync(filter);
                if (data != null)
                {
                    entity.Patch(data);
                    myRepository.Update(data);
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
                    // Reads the record again with the same filter, so the response shows the
                    // stored state after the save.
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

        /// <summary>
        /// Inserts the request body as a new record. Only CanEditBatch and a non-null body are
        /// required, and on success the body is echoed back as Model.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>> InsertAsync(SBPBatchSettingData.ViewModel.file_http_j2cViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileHttpJ2CRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>();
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




                // A missing body arrives as null. That case is reported as an error through the
                // repository flags and never reaches InsertAsync.
                if (entity != null)
                {

                    await myRepository.InsertAsync(entity);
                    // The save message uses exec_file_seq as it stands after InsertAsync.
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
        /// Deletes one record by id under the owner filter. A record that is missing, or that
        /// another user owns when the caller is an owner, is not treated as an error. In that case
        /// DidError stays false, Model is null and only the message differs.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>> DeleteAsync(Int64 id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileHttpJ2CRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            // QUERY ONLY LOGING USER'S DATA SET
            if (Auth.IsOwner())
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

                // The record is loaded first, so the deleted record can be returned as Model.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {

                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));

                }
                else
                {
                    // The flags are set directly, so the branch below treats not-found as success
                    // with a message.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";

                }



                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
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


        /// <summary>
        /// Returns true at once for non-owner roles. For owners it queries for a record whose
        /// sequence and creator both match; an owner "u1" asking for id 7 created by "u2" gets
        /// false. It relies on myRepository and loginUserName already being set by the calling
        /// action.
        /// </summary>
        private async Task<bool> CanAccessRecordAsync(Int64 id)
        {
            if (!Auth.IsOwner())
            {
                return true;
            }
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_j2cViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            filter = filter.And(p => p.creator == loginUserName);
            return await myRepository.SingleOrDefaultAsync(filter) != null;
        }

        /// <summary>
        /// Fixed route that returns, as a string, the insert SQL the repository builds for one
        /// record. Read access needs only CanBatch plus the owner check.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpJ2C/get_insert_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(Int64 exec_file_seq)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileHttpJ2CRepository(sbpDbContext, loginUserName, repository_name, action);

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


            // For owners, a record they did not create gets the same not-found answer as a missing
            // record.
            if (!await CanAccessRecordAsync(exec_file_seq))
            {
                response.DidError = true;
                response.ErrorMessage = "查無資料";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Failures come back through the repository flags, which are checked next.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);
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
            response.Message = myRepository.Message;





            // DidError was cleared just above, so on success this block logs the response and
            // closes the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Follows the same flow as getInsertSQLAsync, but asks the repository for the record's
        /// update SQL.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpJ2C/get_update_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(Int64 exec_file_seq)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileHttpJ2CRepository(sbpDbContext, loginUserName, repository_name, action);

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


            // As with the insert SQL, owners get a not-found answer for records they did not
            // create.
            if (!await CanAccessRecordAsync(exec_file_seq))
            {
                response.DidError = true;
                response.ErrorMessage = "查無資料";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository signals failure through DidError, which is checked before the success
            // fields are set.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);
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
            response.Message = myRepository.Message;





            // DidError is false at this point, so this block logs the response and closes the
            // repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        
    }
}
