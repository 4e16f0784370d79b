/*
 * A Web API controller for program SQL records. It offers list, get, update, patch, insert and
 * delete actions, plus two routes that return generated insert and update SQL text. Every action
 * follows the same sequence: it creates a new ProgramSQLRepository on the shared context, tagged
 * with the login user and the action name, then passes a permission check through Auth, calls the
 * repository, and copies the repository's DidError, ErrorMessage and Message into a response
 * envelope. The response is then logged at Error on failure or Warn on success, and the repository
 * is closed. Record lookups use LinqKit predicates on program_no.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using System;

using System.Linq;

using System.Web.Http;
using System.Web.Http.OData;
using System.Threading.Tasks;

using LinqKit;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Linq.Expressions;


using System.Dynamic;

using LandeTo.Responses;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requests must be authenticated before any action runs. The Auth checks inside each action
    /// add a second permission gate: CanBatch for reads and CanEditBatch for writes.
    /// </summary>
    [Authorize]
    public class ProgramSQLController : BaseApiController
    {
        /// <summary>
        /// Each action replaces this with a new repository bound to that action's name. Each exit
        /// path inside an action closes it once.
        /// </summary>
        private ProgramSQLRepository myRepository;
        /// <summary>
        /// One database context is created per controller instance and shared by every repository
        /// the actions create.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and handed to the repository
        /// constructor.
        /// </summary>
        private String loginUserName;

        /// <summary>
        /// Repository name passed to every ProgramSQLRepository constructor call.
        /// </summary>
        string repository_name = "ProgramSQL";
        /// <summary>
        /// Written into each response's Controller field and passed to WriteNLog as the log source.
        /// </summary>
        string Controller = "ProgramSQL";



        /// <summary>
        /// Only the context is created here. myRepository stays null until an action assigns it.
        /// </summary>
        public ProgramSQLController()
        {
            sbpDbContext = new CommSBPEntities();
        }        
        /// <summary>
        /// Returns a page of records whose text fields contain the given substrings. Paging inputs,
        /// the ordering flag and the filter all go to the repository's QueryAsync.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<program_sqlViewModel>> GetListsAsync(string program_no = "", string program_func_desc = "", string sql_statement = "", int pageSize = 0, int pageNumber = 0, Boolean order_type = true)
        {
            // This action name tags the repository, the response and every log entry for this
            // call.
            String action = "GetListsAsync";

            loginUserName = GetLoginUserName();

            // The repository is built before the try block, so both the permission branch and the
            // catch block can close it.
            myRepository = new ProgramSQLRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            ListModelResponse<program_sqlViewModel> response = new ListModelResponse<program_sqlViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                // Read permission check. On denial the response is filled and logged at Error, the
                // repository is closed, and the method returns early, so the final success block
                // never runs.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }



                // Paging inputs are echoed back unchanged. With the defaults, both are 0.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // The predicate starts as always-true, so when all three text filters are empty
                // every row matches.
                ExpressionStarter<program_sqlViewModel> filter = PredicateBuilder.New<program_sqlViewModel>(true);

                // Each non-empty parameter ANDs a substring match onto the filter. For example,
                // program_no "A1" with the other two empty yields true AND
                // program_no.Contains("A1").
                if (!string.IsNullOrEmpty(program_no))
                {
                    filter = filter.And(p => p.program_no.Contains(program_no));
                }

                if (!string.IsNullOrEmpty(program_func_desc)) {
                    filter = filter.And(p => p.program_func_desc.Contains(program_func_desc));
                }

                if (!string.IsNullOrEmpty(sql_statement)) {
                    filter = filter.And(p => p.sql_statement.Contains(sql_statement));
                }

                // Repository errors come back through DidError rather than as exceptions, so the
                // flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                else
                {
                    // TotalRows is the repository's reported count, while PageRows counts the
                    // models returned. If the repository reports 25 and returns 10, the message
                    // reads "Total of records: 25,current of records:10".
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();
                    // The message depends on the repository's row count, not on the size of Model.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    }
                    else
                    {
                        response.Message = string.Format("查詢無資料");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are turned into an error response. GetException supplies the text,
                // and the repository is closed here. DidError is now true, so the final block
                // skips a second Close.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only success reaches here with the repository still open. It is logged at Warn level
            // and then closed.
            if (response.DidError == false)
            {
                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Looks up one record whose program_no equals id exactly.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<program_sqlViewModel>> GetAsync(string id)
        {
            String action = "GetAsync";

            loginUserName = GetLoginUserName();

            myRepository = new ProgramSQLRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<program_sqlViewModel> response = new SingleModelResponse<program_sqlViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // The filter is built outside the try block because it only composes an expression and
            // touches no data.
            ExpressionStarter<program_sqlViewModel> filter = PredicateBuilder.New<program_sqlViewModel>(true);
            filter = filter.And(p => p.program_no == id);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync yields the matching record, or null when none matches.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    // On success the response carries an empty ErrorMessage, not the repository's.
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // The found or not-found message follows the row count the repository reports
                    // after the lookup, not whether Model is null.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("查詢成功");
                    }
                    else
                    {
                        response.Message = string.Format("查詢無資料");
                    }
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                /*                記錄執行動作 Log                        */

                this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Replaces the record named by id with the request body through the repository's Update,
        /// then saves.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<program_sqlViewModel>> UpdateAsync(string id, program_sqlViewModel entity)
        {
            String action = "UpdateAsync";

            loginUserName = GetLoginUserName();

            // The request body is logged at Info before the permission check, so even denied
            // requests leave their payload in the log.
            this.WriteNLog(nlog_type.Info, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));

            myRepository = new ProgramSQLRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<program_sqlViewModel> response = new SingleModelResponse<program_sqlViewModel>();
            response.Controller = this.Controller;
            response.Action = action;


            // Any program_no in the body is overwritten with the route id, so the record saved is
            // the one named in the URL.
            entity.program_no = id;


            try
            {
                // Write actions need CanEditBatch rather than CanBatch.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                // Update stages the change; SaveAsync commits it, taking a description string
                // built from the id.
                myRepository.Update(entity);


                await myRepository.SaveAsync(string.Format("更新{0}",id));

                // On success the repository's ErrorMessage and Message are copied through, and the
                // submitted entity is returned as Model.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;

                }
                else
                {
                    // This error branch logs and closes but does not return. Because DidError is
                    // true, the final block is skipped.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);

                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();

            }


            if (response.DidError == false)
            {
                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();;
            }

            return response;
        }
        /// <summary>
        /// Applies only the properties present in the request body to the stored record identified
        /// by id.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<program_sqlViewModel>> PatchAsync(string id, Delta<program_sqlViewModel> entity)
        {
            String action = "PatchAsync";

            loginUserName = GetLoginUserName();

            // The Delta wrapper is logged at Info before the permission check.
            this.WriteNLog(nlog_type.Info, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));


            myRepository = new ProgramSQLRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<program_sqlViewModel> response = new SingleModelResponse<program_sqlViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            ExpressionStarter<program_sqlViewModel> filter = PredicateBuilder.New<program_sqlViewModel>(true);
            filter = filter.And(p => p.program_no == id);

            // Declared outside the try so it stays null if the permission check or lookup never
            // assigns it.
            program_sqlViewModel db_entity = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                // Loads the current stored row, which is the base the partial change is applied
                // to.
                db_entity = await myRepository.SingleOrDefaultAsync(filter);
                if (db_entity != null)
                {

                    // Delta.Patch copies only the properties set in the request onto db_entity.
                    // All other fields keep their stored values.
                    entity.Patch(db_entity);

                    myRepository.Update(db_entity);
                    await myRepository.SaveAsync(string.Format("更新{0}",id));
                }
                else
                {
                    // A missing record is marked on the repository itself, so the shared error
                    // branch below reports it. Message keeps whatever the repository already held.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is re-read after saving so the response shows the stored state. This
                    // is a second query on the same filter.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);

                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();

                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                // The catch message does not include the id, unlike the update failure message in
                // UpdateAsync.
                response.Message = string.Format("更新失敗");

                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (response.DidError == false)
            {
                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();;
            }

            return response;
        }
        /// <summary>
        /// Adds a new record from the request body and saves it.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<program_sqlViewModel>> InsertAsync(program_sqlViewModel entity)
        {
            String action = "InsertAsync";

            loginUserName = GetLoginUserName();

            // The body is logged at Info before the permission check and before the null check
            // below.
            this.WriteNLog(nlog_type.Info, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));


            myRepository = new ProgramSQLRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<program_sqlViewModel> response = new SingleModelResponse<program_sqlViewModel>();
            response.Controller = this.Controller;
            response.Action = action;


            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // A null body is not passed to the repository. Instead it is marked as a
                // repository error and reported through the shared error branch.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);

                    // The save description uses program_no from the body, since insert has no
                    // route id.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.program_no));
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
                    // Model is the same entity object that was handed to InsertAsync.
                    response.Model = entity;

                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("新增失敗");

                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }


            if (response.DidError == false)
            {
                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();;
            }

            return response;
        }
        /// <summary>
        /// Deletes the record whose program_no equals id, after first loading it.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<program_sqlViewModel>> DeleteAsync(string id)
        {

            String action = "DeleteAsync";

            loginUserName = GetLoginUserName();

            myRepository = new ProgramSQLRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<program_sqlViewModel> response = new SingleModelResponse<program_sqlViewModel>();
            response.Controller = this.Controller;
            response.Action = action;


            // Same exact-match filter as GetAsync and PatchAsync.
            ExpressionStarter<program_sqlViewModel> filter = PredicateBuilder.New<program_sqlViewModel>(true);
            filter = filter.And(p => p.program_no == id);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // The record must be loaded first because the repository's DeleteAsync takes an
                // entity, not a key.
                program_sqlViewModel entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);

                    await myRepository.SaveAsync(string.Format("刪除{0}",id));
                }
                else
                {
                    // A missing record counts as success: DidError stays false, Message explains
                    // it, and Model is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the record as it was loaded before deletion.
                    response.Model = entity;

                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    /*                記錄執行動作 Log                        */
                    this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                // On exception the message has no id. The repository is still closed once, here.
                response.Message = string.Format("刪除失敗");

                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }


            if (response.DidError == false)
            {
                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();;
            }

            return response;
        }





        /// <summary>
        /// Custom route that returns, as a string, the insert SQL the repository generates for the
        /// record id given in the query string.
        /// </summary>
        [HttpGet]
        [Route("api/ProgramSQL/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(String id)
        {
            String action = "getInsertSQLAsync";

            loginUserName = GetLoginUserName();

            // The repository is created before the permission check, so the denied branch can
            // close it.
            myRepository = new ProgramSQLRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<String> response = new SingleModelResponse<String>();
            response.Controller = this.Controller;
            response.Action = action;

            // The permission check sits outside any try block. This method has no catch, so an
            // exception from the repository call reaches the Web API pipeline without a logged
            // error response.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            // Model holds the SQL text returned by the repository for this id. Failures are
            // signalled through DidError.
            response.Model = await myRepository.Get_insert_sqlAsync(id);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                // The error branch closes the repository without returning. DidError is true, so
                // the final block does not close it again.
                myRepository.Close();
            }
            else
            {
                // On success Message is taken from the repository and ErrorMessage is cleared.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Success path: Warn-level log, then Close.
            if (response.DidError == false)
            {
                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        /// <summary>
        /// Same flow as getInsertSQLAsync, but returns update SQL text from Get_update_sqlAsync. It
        /// also has no try block.
        /// </summary>
        [HttpGet]
        [Route("api/ProgramSQL/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(String id)
        {
            String action = "getUpdateSQLAsync";

            loginUserName = GetLoginUserName();

            myRepository = new ProgramSQLRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<String> response = new SingleModelResponse<String>();
            response.Controller = this.Controller;
            response.Action = action;

            // Read permission (CanBatch) is enough to obtain the generated update SQL text.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            // Model receives the repository's update SQL text for id.
            response.Model = await myRepository.Get_update_sqlAsync(id);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                // Closed here on error, so the final block skips a second Close.
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Success is logged at Warn like every other action, then the repository is closed.
            if (response.DidError == false)
            {
                /*                記錄執行動作 Log                        */
                this.WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

    }
}
