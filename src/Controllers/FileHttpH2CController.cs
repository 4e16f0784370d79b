/*
 * Serves Web API endpoints to list, read, update, patch, insert and delete file_http_h2c records,
 * plus two routes that return generated insert or update SQL text for one record. Each action
 * reads the login user name, builds a new FileHttpH2CRepository over the context this controller
 * created, and checks Auth: CanBatch for reads and CanEditBatch for writes. When Auth.IsOwner() is
 * true, lookups are narrowed to records whose creator is the login user. Repository failures come
 * back through its DidError, ErrorMessage and Message properties, which the action copies into a
 * Responses wrapper. Each path shown logs the serialized response (Error on failure, Warn on
 * success) and calls myRepository.Close().
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;

using SBPBatchSettingData;
using System.Linq.Expressions;
using LinqKit;

using SBPUTIL;


using Newtonsoft.Json;


using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach these actions; the finer permission checks are made inside
    /// each action through Auth.
    /// </summary>
    [Authorize]
    public class FileHttpH2CController : BaseApiController
    {

        //Login UserName
        private string loginUserName;
        /// <summary>
        /// Reassigned at the start of every action, so it holds the repository for the current call
        /// only; catch blocks rely on it being set before the try.
        /// </summary>
        private FileHttpH2CRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this instance
        /// builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;

        /// <summary>
        /// Passed to the repository constructor, while Controller is copied into each response and
        /// log entry to identify the source.
        /// </summary>
        private string repository_name = "FileHttpH2C";
        private string Controller = "FileHttpH2C";

        /// <summary>
        /// Only the data context is created here; the user name and repository wait until an action
        /// runs, because they are per-request.
        /// </summary>
        public FileHttpH2CController()
        {
            sbpDbContext = new CommSBPEntities();
        }


        /// <summary>
        /// pageSize, pageNumber and order_type go unchanged to QueryAsync; exec_group and keyword
        /// only add filters when they are non-empty.
        /// </summary>
        [HttpGet]
        public async Task<Responses.ListModelResponse<file_http_h2cViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0,bool order_type = true)
        {
            string action = "GetListsAsync";
            
            // The user name must be read before the repository and the owner filter are built,
            // because both use it.
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpH2CRepository(sbpDbContext, loginUserName, repository_name, action);
            Responses.ListModelResponse<file_http_h2cViewModel> response = new Responses.ListModelResponse<file_http_h2cViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // The permission check comes first, so a caller without batch rights gets DidError
                // with a no-permission message and no query runs; the repository is closed before
                // the early return.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Echoes the requested paging back to the caller, whether or not the query
                // succeeds.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both starters default to true, but LinqKit replaces that default with the first
                // And/Or applied. So predicate narrows with each And, and k becomes a pure OR of
                // the keyword tests rather than "true OR ...".
                ExpressionStarter<file_http_h2cViewModel> predicate = PredicateBuilder.New<file_http_h2cViewModel>(true);
                ExpressionStarter<file_http_h2cViewModel> k = PredicateBuilder.New<file_http_h2cViewModel>(true);

                // Owner-scoped users only see rows they created; other users see every row that
                // passes the remaining filters.
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                    
                if (!string.IsNullOrEmpty(exec_group))
                {
                    // Substring match, so exec_group "A" also matches groups such as "AB".
                    predicate = predicate.And(p=> p.exec_group.Contains(exec_group));                    
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    // TryParse leaves 0 in exec_file_seq when keyword is not a number, so keyword
                    // "abc" also tests exec_file_seq == 0. Keyword "42" matches sequence 42 or any
                    // text field containing "42".
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);

                    k = k.Or(p => p.exec_file_seq == exec_file_seq);

                    k = k.Or(p => p.note.Contains(keyword));
                    k = k.Or(p => p.exec_group.Contains(keyword));
                    k = k.Or(p => p.function_name.Contains(keyword));
                    k = k.Or(p => p.filename.Contains(keyword));
                    // Unlike the other text fields, field_terminator must equal the keyword
                    // exactly.
                    k = k.Or(p => p.field_terminator == keyword);

                    // The keyword alternatives are ANDed as one group. Example: an owner with
                    // exec_group "G" and keyword "x" gets creator == user AND exec_group contains
                    // "G" AND (any keyword test).
                    predicate = predicate.And(k);
                }

         


                // The predicate is built against the view model, and the repository applies it
                // together with paging and ordering.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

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

                // TotalRows is the repository's count of all matches, while PageRows counts only
                // this page. With 25 matches and pageSize 10 on page 3, that gives 25 and 5.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A zero total picks the no-data message, but DidError stays false, so an empty
                // result still counts as success.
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
                // Exceptions become an error response instead of propagating. Because DidError is
                // set, the success block below skips its second Close.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));        
                myRepository.Close();
            }

            // Error paths have already closed the repository and returned or set DidError, so this
            // block logs and closes only on success.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }


        /// <summary>
        /// Returns one record by exec_file_seq. A missing record gives a null Model and a no-data
        /// message, not an error.
        /// </summary>
        [HttpGet]
        public async Task<Responses.SingleModelResponse<file_http_h2cViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileHttpH2CRepository(sbpDbContext, loginUserName, repository_name, action);
            Responses.SingleModelResponse<file_http_h2cViewModel> response = new Responses.SingleModelResponse<file_http_h2cViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The filter is built before the permission check. For owner-scoped users it also
            // requires creator == login user, so another user's record looks the same as a missing
            // one.
            ExpressionStarter<file_http_h2cViewModel> filter = PredicateBuilder.New<file_http_h2cViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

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
                    

                // SingleOrDefaultAsync returns null when nothing matches the filter.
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

                response.DidError = false;
                response.ErrorMessage = "";

                // The message depends on the row count the repository holds after the lookup, not
                // on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢{0}成功", id);
                else
                    response.Message = string.Format("查詢{0}無資料", id);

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
        /// Replaces the stored record with the request body. The route id is forced onto the
        /// entity, so a different exec_file_seq in the body is ignored.
        /// </summary>
        [HttpPut]
        public async Task<Responses.SingleModelResponse<file_http_h2cViewModel>> UpdateAsync(long id, file_http_h2cViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();

            // The incoming body is logged at Info before any permission or existence check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileHttpH2CRepository(sbpDbContext, loginUserName, repository_name, action);
            Responses.SingleModelResponse<file_http_h2cViewModel> response = new Responses.SingleModelResponse<file_http_h2cViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Setting the key here makes the update target the route id even if the body carries
            // another value.
            entity.exec_file_seq = id;

            try
            {
                // Writes need CanEditBatch, which is a separate right from the CanBatch used for
                // reads.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                

                // Only owner-scoped users get this existence check. Setting the repository's
                // DidError on a miss skips the update below and sends the action down the error
                // branch.
                if (Auth.IsOwner())
                {
                    ExpressionStarter<file_http_h2cViewModel> filter = PredicateBuilder.New<file_http_h2cViewModel>(true);
                    filter = filter.And(p => p.exec_file_seq == id);
                    filter = filter.And(p => p.creator == loginUserName);

                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        myRepository.DidError = true;
                        myRepository.ErrorMessage = "查無資料異常";
                    }
                }

                // Non-owner users reach Update without any prior lookup of the record.
                if (!myRepository.DidError)
                {
                    // Update stages the change and SaveAsync commits it, passing a message string
                    // that contains the id.
                    myRepository.Update(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The returned model is the entity as received, with the id applied, not a
                    // fresh read from the store.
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
        /// Applies a partial update: Delta carries only the properties present in the request, so
        /// absent fields keep their stored values.
        /// </summary>
        [HttpPatch]
        public async Task<Responses.SingleModelResponse<file_http_h2cViewModel>> PatchAsync(long id, Delta<file_http_h2cViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileHttpH2CRepository(sbpDbContext, loginUserName, repository_name, action);
            Responses.SingleModelResponse<file_http_h2cViewModel> response = new Responses.SingleModelResponse<file_http_h2cViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same filter serves both the load before patching and the re-read afterwards.
            ExpressionStarter<file_http_h2cViewModel> filter = PredicateBuilder.New<file_http_h2cViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }


            file_http_h2cViewModel data = null;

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
                    

                // The current record must be loaded first, because Delta.Patch copies the changed
                // properties onto an existing object.
                data = await myRepository.SingleOrDefaultAsync(filter);

                if (data != null)
                {
                    // Patch writes only the changed properties into data; Update and SaveAsync
                    // then persist the merged record.
                    entity.Patch(data);
                    myRepository.Update(data);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // With no matching record, including another user's record for owner-scoped
                    // callers, the action reports an error instead of creating anything.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again after saving, so the response shows what the store
                    // now holds rather than the merged in-memory object.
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
                // Unlike UpdateAsync, the failure message here does not include the id.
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
        /// Creates a record from the request body. A null body becomes a repository error instead
        /// of an exception.
        /// </summary>
        [HttpPost]
        public async Task<Responses.SingleModelResponse<file_http_h2cViewModel>> InsertAsync(file_http_h2cViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpH2CRepository(sbpDbContext, loginUserName, repository_name, action);
            Responses.SingleModelResponse<file_http_h2cViewModel> response = new Responses.SingleModelResponse<file_http_h2cViewModel>();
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
                    

                if (entity != null)
                {
                    // InsertAsync stages the entity and SaveAsync commits it. The save message
                    // uses entity.exec_file_seq as it stands after the insert call.
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    // Setting DidError here sends a missing body through the same error branch as
                    // a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Returns the entity object that was inserted.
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
        /// Deletes one record by id. For owner-scoped users the filter also requires creator ==
        /// login user.
        /// </summary>
        [HttpDelete]
        public async Task<Responses.SingleModelResponse<file_http_h2cViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileHttpH2CRepository(sbpDbContext, loginUserName, repository_name, action);

            Responses.SingleModelResponse<file_http_h2cViewModel> response = new Responses.SingleModelResponse<file_http_h2cViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<file_http_h2cViewModel> filter = PredicateBuilder.New<file_http_h2cViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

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
                

                // The record is loaded first so that DeleteAsync receives an entity and the
                // response can return what was removed.
                file_http_h2cViewModel sc = await myRepository.SingleOrDefaultAsync(filter);

                if (sc != null)
                {
                    await myRepository.DeleteAsync(sc);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing record is reported as success with a no-data message and a null
                    // Model, so repeating a delete does not produce an error.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the Model is the record as it was loaded before deletion.
                    response.Model = sc;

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
        /// Returns SQL insert text produced by the repository for one exec_file_seq. No try/catch
        /// wraps this body, so an exception leaves the action instead of becoming a DidError
        /// response.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpH2C/get_insert_sql/{exec_file_seq}")]
        public async Task<Responses.SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            string action = "getInsertSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileHttpH2CRepository(sbpDbContext, loginUserName, repository_name, action);

            Responses.SingleModelResponse<string> response = new Responses.SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;

            // Reading SQL text needs only CanBatch, the same right as the list and get actions.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            // Owner-scoped users must own the record before SQL is generated; a miss returns an
            // error at once, without calling the generator.
            if (Auth.IsOwner())
            {
                ExpressionStarter<file_http_h2cViewModel> filter = PredicateBuilder.New<file_http_h2cViewModel>(true);
                filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                filter = filter.And(p => p.creator == loginUserName);

                if (await myRepository.SingleOrDefaultAsync(filter) == null)
                {
                    response.DidError = true;
                    response.ErrorMessage = "查無資料";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }

            // The repository builds the string; any failure is signalled through DidError, checked
            // next.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);

            if (myRepository.DidError)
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

            // The error branch above has already closed the repository, so this block logs and
            // closes only on success.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Mirrors getInsertSQLAsync, with the same permission and ownership gates and no
        /// try/catch, but asks the repository for update SQL text.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpH2C/get_update_sql/{exec_file_seq}")]
        public async Task<Responses.SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            string action = "getUpdateSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileHttpH2CRepository(sbpDbContext, loginUserName, repository_name, action);

            Responses.SingleModelResponse<string> response = new Responses.SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanBatch()) {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
                

            // As in the insert variant, the ownership lookup runs only for owner-scoped users;
            // other users get SQL for any exec_file_seq.
            if (Auth.IsOwner())
            {
                ExpressionStarter<file_http_h2cViewModel> filter = PredicateBuilder.New<file_http_h2cViewModel>(true);
                filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                filter = filter.And(p => p.creator == loginUserName);

                if (await myRepository.SingleOrDefaultAsync(filter) == null)
                {
                    response.DidError = true;
                    response.ErrorMessage = "查無資料";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }

            // The update SQL text becomes the Model, and the repository's DidError decides which
            // branch follows.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);

            if (myRepository.DidError)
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
