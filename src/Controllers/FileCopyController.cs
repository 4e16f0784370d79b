/*
 * Exposes list, read, full update, partial update and insert endpoints for file-copy batch
 * settings, each building a FileCopyRepository over the one CommSBPEntities context that the
 * constructor creates. Every action follows the same sequence: read the login name, create the
 * repository, check the batch permission, build a LinqKit predicate that owner-scoped users narrow
 * to rows they created, call the repository, then copy its DidError, ErrorMessage and Message
 * flags into a response envelope. Failure paths log the serialized response at Error level, close
 * the repository and return early. Successful paths fall through to a final block that logs at
 * Warn level and closes the repository.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Web.Http;
using System.Web.Http.OData;
using Newtonsoft.Json;
using LinqKit;
using RefString = System.String;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requires an authenticated caller for every action; the finer batch-permission checks are
    /// made inside each action through Auth.
    /// </summary>
    [Authorize]
    public class FileCopyController : FileController
    {
        /// <summary>
        /// Replaced at the start of every action, and closed exactly once on whichever path that
        /// action leaves by.
        /// </summary>
        private FileCopyRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to each repository the actions create.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set at the start of each action and read inside the owner-scope predicate lambdas, which
        /// compare the creator column against it.
        /// </summary>
        private string loginUserName;
        private string repository_name = "FileCopy";
        /// <summary>
        /// Copied into every response and passed to WriteNLog so that log entries show which
        /// controller produced them.
        /// </summary>
        private string Controller = "FileCopy";

        public FileCopyController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// api/FileCopy/?exec_group=&keyword=&pageSize=0&pageNumber=0
        /// </summary>
        /// <param name="exec_group"></param>
        /// <param name="keyword"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <param name="order_type"></param>
        /// <returns></returns>
        [HttpGet]
        public async System.Threading.Tasks.Task<ListModelResponse<file_copyViewModel>> GetListsAsync(RefString exec_group = "", RefString keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {

            // The action name goes into the repository, the response and every log line for this
            // call.
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCopyRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_copyViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Reading the list needs only the batch permission, whereas the writing actions
                // below check CanEditBatch instead.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", pageSize);
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Each early return closes the repository itself, because it skips the final
                    // logging block at the end of the method.
                    myRepository.Close();

                    return response;

                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both builders start as LinqKit ExpressionStarters; the first And or Or on an
                // unstarted starter replaces its default, so predicate_or ends up as a pure OR of
                // the clauses added to it.
                var predicate = PredicateBuilder.New<file_copyViewModel>(true);
                var predicate_or = PredicateBuilder.New<file_copyViewModel>(true);
                // Owner-scoped users see only the rows whose creator matches their login name.
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                if (!String.IsNullOrEmpty(exec_group))
                {
                    predicate = predicate.And(p => p.exec_group == exec_group);
                }
                if (!String.IsNullOrEmpty(keyword))
                {
                    // TryParse leaves the value at 0 when the keyword is not a number, so the
                    // keyword "abc" matches exec_file_seq == 0 or any text field containing "abc",
                    // while "42" matches sequence 42 or text containing "42".
                    Int64 exec_file_seq = 0;
                    Int64.TryParse(keyword, out exec_file_seq);
                    predicate_or = predicate_or.Or(p => p.exec_file_seq == exec_file_seq);
                    predicate_or = predicate_or.Or(p => p.file_keyword.Contains(keyword));
                    predicate_or = predicate_or.Or(p => p.note.Contains(keyword));
                    predicate_or = predicate_or.Or(p => p.exec_group.Contains(keyword));
                    // The OR group is combined with AND, so an owner searching for "abc" gets only
                    // their own rows that match "abc".
                    predicate = predicate.And(predicate_or);
                }
                // The page size, page number and order_type are passed to the repository
                // unchanged, and this controller does not interpret them.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                // The repository reports failure through its flags rather than by throwing, so
                // those flags must be checked before the result is used.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // TotalRows comes from the repository and counts all matching rows, while PageRows
                // counts only the rows returned in this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The record counts are shown only when the repository reports at least one row;
                // otherwise the no-data message is used.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);

                }
                else
                {
                    response.Message = string.Format("查詢無資料", pageSize);
                }

            }
            catch (Exception ex)
            {
                // After an exception DidError is true, so the final block below is skipped and
                // this Close is the only one on that path.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗", pageSize);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }
            // The success path logs the whole response at Warn level and then releases the
            // repository.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        /// <summary>
        /// /api/FileCopy/{id}
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>        
        [HttpGet]
        public async System.Threading.Tasks.Task<SingleModelResponse<file_copyViewModel>> GetAsync(Int64 id)
        {
            var action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCopyRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_copyViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The id is matched against exec_file_seq, so the lookup goes by sequence number.
            var predicate = PredicateBuilder.New<file_copyViewModel>(true);
            predicate = predicate.And(p => p.exec_file_seq == id);
            #region 驗證
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", id);
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;

                }
                // Adding the creator condition makes another user's row look the same as a missing
                // one to an owner-scoped caller.
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                // Returns null when nothing matches, and in that case DidError can still be false.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                #endregion


                #region commit data and generate response

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                else
                {
                    response.DidError = false;
                    response.ErrorMessage = "";

                    // Whether the success message or the no-data message is used depends on the
                    // repository's row count, not on whether Model is null.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("查詢{0}成功", id);

                    }
                    else
                    {
                        response.Message = string.Format("查詢{0}無資料", id);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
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
        /// /api/FileCopy/{id}
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>        
        [HttpPut]
        public async System.Threading.Tasks.Task<SingleModelResponse<file_copyViewModel>> UpdateAsync(Int64 id, [FromBody] file_copyViewModel entity)
        {
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCopyRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_copyViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overrides any key in the body, so the URL decides which row gets
            // updated.
            entity.exec_file_seq = id;

            #region 驗證
            try
            {
                // Writing needs CanEditBatch, which is a separate permission from the CanBatch
                // check used by the read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", id);
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;

                }

                // For owner-scoped users the row is first checked to exist and to have been
                // created by them; other users go straight to the update.
                if (Auth.IsOwner())
                {
                    var predicate = PredicateBuilder.New<file_copyViewModel>(true);
                    predicate = predicate.And(p => p.exec_file_seq == id);
                    predicate = predicate.And(p => p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(predicate) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "查無資料異常";
                        response.Message = string.Format("更新{0}失敗", id);
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();

                        return response;
                    }
                }

                // The whole entity from the body is passed to the repository, so fields the caller
                // left out are sent as their default values.
                await myRepository.UpdateAsync(entity);

                #endregion

                #region commit data and generate response
                // The label passed to SaveAsync names the id that was updated.
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    // The response echoes the entity as received, with the route id applied,
                    // rather than reading the row back from the database.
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
                #endregion
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            // Only successful updates reach this block; every failure branch above has already
            // logged and closed.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        /// <summary>
        /// /api/FileCopy/{id}
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>        
        [HttpPatch]
        public async System.Threading.Tasks.Task<SingleModelResponse<file_copyViewModel>> PatchAsync(Int64 id, [FromBody] Delta<file_copyViewModel> entity)
        {
            var action = "PatchAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCopyRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_copyViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The same predicate is used both to load the row before patching and to reload it
            // afterwards.
            var predicate = PredicateBuilder.New<file_copyViewModel>(true);
            predicate = predicate.And(p => p.exec_file_seq == id);
            file_copyViewModel dataToPatch = null;
            #region 驗證
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", id);
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;

                }
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                // The existing row is loaded first, because a Delta only carries the properties
                // the client actually sent.
                dataToPatch = await myRepository.SingleOrDefaultAsync(predicate);
                #endregion

                if (dataToPatch != null)
                {
                    // Delta.Patch copies only the changed properties onto the loaded row, so every
                    // other field keeps its stored value.
                    entity.Patch(dataToPatch);
                    await myRepository.UpdateAsync(dataToPatch);
                    #region commit data and generate response
                    await myRepository.SaveAsync(string.Format("更新{0}", id));

                }
                else
                {
                    // A missing or out-of-scope row is recorded on the repository's own flags so
                    // that it goes through the same error branch as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {

                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;

                    // The row is queried again after saving, so the response shows the stored
                    // state and not the partial Delta.
                    response.Model = await myRepository.SingleOrDefaultAsync(predicate);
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
                #endregion
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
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
        /// /api/FileCopy
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>        
        [HttpPost]
        public async System.Threading.Tasks.Task<SingleModelResponse<file_copyViewModel>> InsertAsync([FromBody] file_copyViewModel entity)
        {
            var action = "InsertAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCopyRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_copyViewModel>();
            response.Controller = Controller;
            response.Action = action;

            #region 驗證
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
                #endregion
                // A null body is recorded as a repository error instead of being passed to
                // InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    #region commit data and generate response
                    // The save label reads exec_file_seq after InsertAsync has run, so it shows
                    // whatever value the entity holds at that point.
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
                    // The entity object passed to InsertAsync is returned to the client, including
                    // any values the insert set on it.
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
                #endregion
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            // As in the other actions, only the success path reaches this block to log at Warn
            // level and close the repository.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
