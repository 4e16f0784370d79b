/*
 * Exposes Web API endpoints that list, fetch, replace, partially update and insert
 * file_httpViewModel records through a FileHttpRepository, and wraps each result in a
 * ListModelResponse or SingleModelResponse envelope. Each action follows the same sequence: it
 * reads the login user name, builds a fresh repository over the controller's shared database
 * context, checks permission through Auth, optionally limits the query to the caller's own
 * records, calls the repository, then copies the repository's DidError, ErrorMessage and Message
 * into the response. Every exit path writes the serialized response to the log and calls Close on
 * the repository before returning.
 */
using System;
using Newtonsoft.Json;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData;
using System.Threading.Tasks;
using LinqKit;

using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using LandeTo.Responses;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requests must pass Web API authorization before any action runs; the finer read and edit
    /// permission checks happen inside each action through Auth.
    /// </summary>
    [Authorize]
    public class FileHttpController : FileController
    {
        /// <summary>
        /// Replaced at the start of every action with a repository bound to that action's name, so
        /// it only reflects the call currently running in this controller instance.
        /// </summary>
        private FileHttpRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository the actions
        /// construct, so all queries and saves in this instance share one context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName() at the start of each action; it is passed to the repository
        /// and read by the owner filter lambdas.
        /// </summary>
        private string loginUserName;
        private string repository_name = "FileHttp";
        /// <summary>
        /// Stamped on every response's Controller property and passed to every log entry.
        /// </summary>
        private string Controller = "FileHttp";



        /// <summary>
        /// The context is created here rather than per action, so it outlives each repository built
        /// over it.
        /// </summary>
        public FileHttpController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 抓檔http列表
        /// </summary>
        [HttpGet]
        public async  Task<ListModelResponse<file_httpViewModel>> GetListsAsync(

            string exec_group = "",
            string note = "",
            int pageSize = 0,
            int pageNumber = 0
            )
        {
            // The action name goes to the repository, the response and each log entry, so every
            // entry can be traced to this endpoint.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_httpViewModel> response = new ListModelResponse<file_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                #region check
                // Listing requires batch permission; a caller without it gets an error envelope,
                // not an HTTP error status, and no query runs.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    // Each early return closes the repository itself, because the closing block at
                    // the end of the method is skipped.
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                // The paging values are echoed back unchanged, including the default 0, and handed
                // to QueryAsync as given.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                #region Search

                // Starting from a predicate that is true for every row lets each optional
                // condition be added with And; with no filters and a non-owner caller, every
                // record matches.
                var predicate = PredicateBuilder.New<file_httpViewModel>(true);

                /** for Owner **/
                if (Auth.IsOwner())
                {
                    // Owners see only the records whose creator is their own login name.
                    predicate = predicate.And(p => p.creator == loginUserName);
                }

                // Empty or null filter text adds no condition; non-empty text matches as a
                // substring, so exec_group "ab" matches "xaby".
                if (!string.IsNullOrEmpty(exec_group))
                {
                    predicate = predicate.And(p => p.exec_group.Contains(exec_group));
                }

                if (!string.IsNullOrEmpty(note))
                {
                    predicate = predicate.And(p => p.note.Contains(note));
                }
                #endregion

                // The repository reports failures through its DidError flag rather than by
                // throwing, so the flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate);

                #region set Status message
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the count reported by GetTotalRows() and PageRows is the number
                // returned in this page; for example, 25 matches with 10 returned gives "Total of
                // records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if(myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
                #endregion
            }
            catch (Exception ex)
            {
                response.DidError = true;
                // Any exception, including one thrown by the query itself, becomes an error
                // envelope carrying the text from SBPUTIL.util.GetException.
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            // Every error path above has already returned, so reaching this point means success;
            // successful calls are logged at Warn level.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }


            return response;
        }

        /// <summary>
        /// 抓檔http特定id
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_httpViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_httpViewModel> response = new SingleModelResponse<file_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The id lookup is built before the permission check, but it is only used once that
            // check passes.
            var predicate = PredicateBuilder.New<file_httpViewModel>(true);
            predicate = predicate.And(p => p.exec_file_seq == id);

            /** for Owner **/
            if (Auth.IsOwner())
            {
                // For owners, a record created by someone else looks the same as a missing one.
                predicate = predicate.And(p => p.creator == loginUserName);
            }

            try
            {
                #region check
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                // When nothing matches, the found or not-found message is chosen from
                // GetTotalRows() as the repository reports it after this lookup, not from whether
                // Model is set.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);


                #region set Status message
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A missing id is not an error here: DidError stays false, and only the message
                // changes to "查詢{id}無資料".
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }
                #endregion
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢{0}失敗", id);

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
        /// 更新抓檔http
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_httpViewModel>> UpdateAsync(long id, file_httpViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before any check, so rejected updates are still
            // recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_httpViewModel> response = new SingleModelResponse<file_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;


            // The route id overrides any id in the body, so the update targets the record named in
            // the URL.
            entity.exec_file_seq = id;

            try
            {
                #region check
                // Writes require edit permission, a separate check from the batch permission used
                // by the GET actions.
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

                /** for Owner **/
                if (Auth.IsOwner())
                {
                    // Owners must already own a record with this id before it is replaced;
                    // non-owners skip this check and go straight to UpdateAsync.
                    var ownerFilter = PredicateBuilder.New<file_httpViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_file_seq == id);
                    ownerFilter = ownerFilter.And(p => p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "查無資料異常";
                        response.Message = string.Format("更新{0}失敗", id);

                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // The full entity, not a delta, is handed to UpdateAsync; SaveAsync receives a
                // text describing the change, for example "更新42" for id 42.
                await myRepository.UpdateAsync(entity);
                await myRepository.SaveAsync(String.Format("更新{0}", id));

                #region set Status message
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as received, with its id forced to the route
                    // id, rather than a re-read from the database.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);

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
        /// Applies only the properties present in the request body onto the stored record, whereas
        /// UpdateAsync sends a whole entity.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_httpViewModel>> PatchAsync(long id, Delta<file_httpViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_httpViewModel> response = new SingleModelResponse<file_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;


            // The same filter loads the record before patching and re-reads it afterwards, so
            // owners can only patch their own records.
            var filter = PredicateBuilder.New<file_httpViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            /** for Owner **/
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            file_httpViewModel entity_oldvalue = null;
            try
            {
                #region check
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

                // The current record is loaded first so Delta.Patch has existing values to merge
                // the changes into.
                entity_oldvalue = await myRepository.SingleOrDefaultAsync(filter);

                #region change
                if (entity_oldvalue != null)
                {
                    // Delta.Patch writes only the properties set in the request onto
                    // entity_oldvalue; every other property keeps its stored value.
                    entity.Patch(entity_oldvalue);
                    await myRepository.UpdateAsync(entity_oldvalue);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is signalled through the repository's own error fields so
                    // the shared status block below reports it; response.Message then takes
                    // whatever Message the repository already holds.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                #endregion

                #region set Status message
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again with the same filter, so the response shows the
                    // stored values after the save.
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
                #endregion
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);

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
        /// Adds a new record from the request body; unlike update and patch, this action has no
        /// ownership check.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_httpViewModel>> InsertAsync(file_httpViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_httpViewModel> response = new SingleModelResponse<file_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                #region check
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

                #region change
                // A null entity is flagged as an error through the repository's fields instead of
                // reaching InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save text is built after InsertAsync, from whatever exec_file_seq the
                    // entity holds at that point.
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                #endregion


                #region set Status message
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
                #endregion
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);

                // Unlike the messages in the other actions, this failure message carries no id.
                response.Message = string.Format("新增失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            // As in the other actions, only successful calls reach this block, where they are
            // logged at Warn and the repository is closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }


            return response;
        }
    }
}
