/*
 * Exposes the file_proc records as an authorized Web API that can list, fetch, update, patch,
 * insert and delete them, and fetch generated insert or update SQL for one record. Every action
 * follows the same sequence: read the login name, build a fresh FileProcRepository on the shared
 * context, check permission through Auth, call the repository, then copy its DidError,
 * ErrorMessage and Message flags into a response envelope. Failures are logged at Error level and
 * successful responses at Warn level, each as serialized JSON. The repository is closed before the
 * action returns on each path the action handles itself.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Any authenticated caller passes this attribute, and each action then checks finer rights
    /// through Auth: reads need CanBatch, while writes need CanEditBatch.
    /// </summary>
    [Authorize]
    public class FileProcController : BaseApiController
    {
        /// <summary>
        /// Each action replaces this with a new repository, so it only holds the repository of the
        /// action that ran most recently on this instance.
        /// </summary>
        private FileProcRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this instance builds, so
        /// all of those repositories work through the same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action before the repository is built,
        /// because the repository receives it as a constructor argument.
        /// </summary>
        string loginUserName;

        /// <summary>
        /// Passed to every repository constructor as the repository name.
        /// </summary>
        private string repository_name = "FileProc";
        /// <summary>
        /// Stamped on every response envelope and every log entry so that entries from this
        /// controller can be told apart.
        /// </summary>
        private string Controller = "FileProc";


        /// <summary>
        /// Only the database context is created here; the repository is created inside each action,
        /// because it needs the action name and the current user.
        /// </summary>
        public FileProcController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        //GET:FileProc/GetList
        [HttpGet]
        public async Task<ListModelResponse<file_procViewModel>> GetListsAsync(int pageSize = 0, int pageNumber = 0)
        {
            // One string serves as the repository's action argument, the response's Action field
            // and the log entry's action column.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();

            // The repository gets the login name and action name here, so it must be built after
            // GetLoginUserName has run.
            myRepository = new FileProcRepository(sbpDbContext, loginUserName,repository_name,action);
            var response = new ListModelResponse<file_procViewModel>();
            response.Controller = this.Controller;
            response.Action = action;


            try
            {
                // Read access only; when it fails, the envelope carries the error and the query
                // never runs.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    // Close runs before each early return, because the final success block that
                    // also closes is skipped on these paths.
                    myRepository.Close();
                    return response;
                }

                // Both paging values are echoed back unchanged. With the defaults of 0 they are
                // passed as 0 to QueryAsync, which decides what 0 means.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // A predicate seeded with true matches every row, so the list is filtered only by
                // the paging that QueryAsync applies.
                var filter = PredicateBuilder.New<file_procViewModel>(true);
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);
                // The repository reports failure through DidError instead of throwing, so this
                // flag must be checked after every repository call.
                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //紀錄錯誤訊息至nlog
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's overall count and PageRows is the size of the
                // returned page. For example, 25 matching rows with 10 returned gives the message
                // "Total of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message choice depends on the overall count from the repository, not on the
                // page size, so an empty page of a non-empty set still gets the count message.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}"
                                                    , response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception e)
            {
                // An exception is turned into an error envelope. util.GetException supplies the
                // error text and the exception is not rethrown.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
                //紀錄錯誤訊息至nlog
                WriteNLog(nlog_type.Error
                         , this.Controller
                         , action
                         , JsonConvert.SerializeObject(response));
                // The catch block does not return. Control falls through to the final check, which
                // skips its own Close because DidError is now true, so Close runs only once.
                myRepository.Close();
            }
            // Only a successful response reaches this log call and the Close after it. Successful
            // results are logged at Warn, not Info.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn
                , this.Controller
                , action
                , JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        //GET:FileProc/9999999999
        [HttpGet]
        public async Task<SingleModelResponse<file_procViewModel>> GetAsync(long id)
        {

            string action = "GetAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileProcRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_procViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<file_procViewModel>(true);
            // Fetching a single record narrows the always-true seed to the exec_file_seq key taken
            // from the route.
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync returns null when no row matches, and in that case Model is
                // null while DidError stays false.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //紀錄錯誤訊息至nlog
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // These are reset explicitly because the envelope is returned as successful from
                // here on.
                response.DidError = false;
                response.ErrorMessage = "";
                // The success or no-data text is chosen from the repository's GetTotalRows after
                // the single lookup, not from whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢{0}失敗", id);
                //紀錄錯誤訊息至nlog
                WriteNLog(nlog_type.Error
                         , this.Controller
                         , action
                         , JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn
                , this.Controller
                , action
                , JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Replaces the whole record whose key is in the route with the body sent by the client.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_procViewModel>> UpdateAsync(long id, file_procViewModel entity)
        {

            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            //debug
            WriteNLog(nlog_type.Info
                     , this.Controller
                     , action
                     , JsonConvert.SerializeObject(entity));

            // The raw request body has already been written to the log at Info level at this
            // point, before the permission check, so bodies are recorded even for refused calls.
            myRepository = new FileProcRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_procViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // The route id overwrites whatever key the body carries, so the update always targets
            // the record named in the URL.
            entity.exec_file_seq = id; //update was executed with PK
            try
            {
                // All write actions (update, patch, insert, delete) require the edit right instead
                // of the read right.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update only stages the change. SaveAsync commits it, and its argument is the
                // text the repository uses for its Message on completion.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The returned model is the body as received, with its key replaced, not a
                    // reloaded copy of the stored row.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage; 
                    response.Message = myRepository.Message;
                    //紀錄錯誤訊息至nlog
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新{0}失敗", id);
                //紀錄錯誤訊息至nlog
                WriteNLog(nlog_type.Error
                         , this.Controller
                         , action
                         , JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn
                , this.Controller
                , action
                , JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Applies a partial change: only the properties present in the Delta body are copied onto
        /// the stored record.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_procViewModel>> PatchAsync(long id, Delta<file_procViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            //debug
            WriteNLog(nlog_type.Info
                     , this.Controller
                     , action
                     , JsonConvert.SerializeObject(entity));

            myRepository = new FileProcRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_procViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            //取得要update的viewmodel
            var filter = PredicateBuilder.New<file_procViewModel>(true);
            // This filter is used twice, first to load the record before patching and then to
            // reload it for the response.
            filter = filter.And(p => p.exec_file_seq == id);

            file_procViewModel obj = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The current row is loaded first so that Delta.Patch can layer only the changed
                // properties over the existing values.
                obj = await myRepository.SingleOrDefaultAsync(filter);
                if (obj != null)
                {
                    // Patch writes the set properties into obj, and that merged object is the one
                    // handed to Update and then saved.
                    entity.Patch(obj); //patch the loaded object, then update it
                    myRepository.Update(obj);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is marked as an error on the repository itself, so the
                    // shared DidError branch below builds and logs the failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save the record is read again, so the response shows the
                    // stored state rather than the in-memory merged object.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //紀錄錯誤訊息至nlog
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新{0}失敗", id);
                //紀錄錯誤訊息至nlog
                WriteNLog(nlog_type.Error
                         , this.Controller
                         , action
                         , JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn
                , this.Controller
                , action
                , JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // POST:FileProc
        [HttpPost]
        public async Task<SingleModelResponse<file_procViewModel>> InsertAsync(file_procViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();

            //debug
            WriteNLog(nlog_type.Info
                     , this.Controller
                     , action
                     , JsonConvert.SerializeObject(entity));

            myRepository = new FileProcRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_procViewModel> response = new SingleModelResponse<file_procViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body, for example one that could not be bound from the request, skips the
                // insert and is reported as an error through the repository flags.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save message uses exec_file_seq as it stands on the entity at the time
                    // of the call, which is before the save completes.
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
                    // The model is the same entity object that was passed to Insert, so any values
                    // the repository set on that object while saving are included.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //紀錄錯誤訊息至nlog
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("新增失敗");
                //紀錄錯誤訊息至nlog
                WriteNLog(nlog_type.Error
                         , this.Controller
                         , action
                         , JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn
                , this.Controller
                , action
                , JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // DELETE:FileProc/2
        [HttpDelete]
        public async Task<SingleModelResponse<file_procViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileProcRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_procViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<file_procViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The record is loaded first because DeleteAsync takes the loaded view model, not
                // the key.
                file_procViewModel exist = await myRepository.SingleOrDefaultAsync(filter);
                if (exist != null)
                {
                    await myRepository.DeleteAsync(exist);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing record is treated as success, not as an error: DidError stays
                    // false, the message reports that no data was found, and Model is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    // Unlike the other success branches, ErrorMessage is copied from the
                    // repository here instead of being cleared.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = exist;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //紀錄錯誤訊息至nlog
                    WriteNLog(nlog_type.Error
                             , this.Controller
                             , action
                             , JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("刪除{0}失敗", id);
                //紀錄錯誤訊息至nlog
                WriteNLog(nlog_type.Error
                         , this.Controller
                         , action
                         , JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn
                , this.Controller
                , action
                , JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        //GET:FileProc/get_insert_sql
        [HttpGet]
        [Route("api/FileProc/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            String action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileProcRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;


            // No try block surrounds these steps, so an exception from the repository is not
            // caught here and leaves the method without going through the envelope or logging
            // path.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error
                         , this.Controller
                         , action
                         , JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Only the repository's DidError flag decides success. A null or empty string model
            // with DidError false still counts as success.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);
            if (myRepository.DidError == true)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                //紀錄錯誤訊息至nlog
                WriteNLog(nlog_type.Error
                         , this.Controller
                         , action
                         , JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
                // On success the repository's Message is passed through and the error text is
                // cleared, then the shared block below logs the response and closes the
                // repository.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }


            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn
                , this.Controller
                , action
                , JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        //GET:FileProc/get_update_sql
        [HttpGet]
        [Route("api/FileProc/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            String action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileProcRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;


            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error
                         , this.Controller
                         , action
                         , JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Get_update_sqlAsync is the only step that differs from the insert SQL action, and
            // its result becomes the string model unchanged.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);
            if (myRepository.DidError == true)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                //紀錄錯誤訊息至nlog
                WriteNLog(nlog_type.Error
                         , this.Controller
                         , action
                         , JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }


            // This check is always true here, because the error branch above has already returned,
            // so the success log and Close always run when control reaches this point.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn
                , this.Controller
                , action
                , JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

    }
}
