/*
 * Exposes REST endpoints over program-check records (program_checkViewModel) for listing, reading,
 * replacing, partially updating, inserting and deleting them, plus three GET routes that return
 * SQL text built by the repository. Each action follows the same sequence: it reads the login user
 * name, builds a new ProgramCheckRepository on the controller's shared CommSBPEntities context,
 * checks a permission on Auth, calls the repository, and then copies the repository's DidError,
 * ErrorMessage and Message into a response envelope. Read actions require Auth.CanBatch and write
 * actions require Auth.CanEditBatch. Failures are logged at Error level with the serialized
 * response, and successes at Warn level. The write actions also log the incoming payload at Info
 * level before anything else runs.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using LinqKit;
using SBPBatchSettingData.ViewModel;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authorize requires an authenticated caller before any action runs. Each action then makes
    /// its own Auth check, and a failed check is reported inside the response envelope rather than
    /// as an HTTP error status.
    /// </summary>
    [Authorize]
    public class ProgramCheckController : BaseApiController
    {
        /// <summary>
        /// Every action replaces this before using it, so it holds nothing from one action to the
        /// next. The Close calls later in an action always refer to the instance that same action
        /// created.
        /// </summary>
        private ProgramCheckRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller builds,
        /// so all repositories made by one controller instance share a single context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Overwritten from GetLoginUserName at the start of each action and handed to the
        /// repository constructor.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every repository as its name argument.
        /// </summary>
        private string repository_name = "ProgramCheck";
        /// <summary>
        /// Copied into every response envelope and passed to every WriteNLog call as the controller
        /// name.
        /// </summary>
        private string Controller = "ProgramCheck";

        public ProgramCheckController()
            : base()
        {
            // The context is created here rather than in each action. Because every action passes
            // this same instance on, anything it tracks stays visible to repositories created
            // later on the same controller instance.
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Filters, pages and sorts program-check rows. A non-empty temp_schema or temp_table must
        /// match exactly, and a non-empty keyword must match at least one of ten columns. pageSize,
        /// pageNumber and order_type go straight to QueryAsync, and the page values are echoed back
        /// in the response.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<program_checkViewModel>> GetListsAsync(string temp_schema = "", string temp_table = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
         {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramCheckRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);

            var response = new ListModelResponse<program_checkViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
			try {
                
                // Because this check sits inside the try, an exception thrown by Auth is handled
                // by the catch below. On denial the repository is closed and the envelope is
                // returned with DidError set and no Model.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both builders are LinqKit expression starters with a default of true. That
                // default is used only when no condition is ever added, so with every filter empty
                // the predicate matches all rows.
                var predicate = PredicateBuilder.New<program_checkViewModel>(true);
                var subPredicate = PredicateBuilder.New<program_checkViewModel>(true);
				
                
                // A null or empty string means no filter. A value adds an exact-equality
                // condition, joined with AND.
                if (!string.IsNullOrEmpty(temp_schema))
                {
                    predicate = predicate.And(p => p.temp_schema == temp_schema);
                }

                if (!string.IsNullOrEmpty(temp_table))
                {
                    predicate = predicate.And(p => p.temp_table == temp_table);
                }


                // The keyword conditions are ORed together inside subPredicate, and the whole
                // group is then ANDed onto predicate. With temp_schema "S" and keyword "AB" the
                // filter reads: temp_schema == "S" AND (program_no contains "AB" OR … OR err_desc
                // contains "AB").
                if (!string.IsNullOrEmpty(keyword))
                {
                    subPredicate = subPredicate.Or(p => p.program_no.Contains(keyword));
                    subPredicate = subPredicate.Or(p => p.program_func_desc.Contains(keyword));
                    subPredicate = subPredicate.Or(p => p.check_table.Contains(keyword));
                    subPredicate = subPredicate.Or(p => p.check_column.Contains(keyword));


                    subPredicate = subPredicate.Or(p => p.temp_column_check.Contains(keyword));
                    // The three *_key columns use exact equality, while the other columns use
                    // substring Contains. So keyword "AB" matches a bus_type_key of "AB" but not
                    // one of "ABC".
                    subPredicate = subPredicate.Or(p => p.bus_type_key == keyword);
                    subPredicate = subPredicate.Or(p => p.bus_type.Contains(keyword));
                    subPredicate = subPredicate.Or(p => p.prog_type_key == keyword);
                    subPredicate = subPredicate.Or(p => p.err_key == keyword);
                    subPredicate = subPredicate.Or(p => p.err_desc.Contains(keyword));

                    predicate = predicate.And(subPredicate);

                }

                // Page size and page number are read back from the response, which holds the
                // values assigned just above.
                response.Model = await myRepository.QueryAsync(response.PageSize, response.PageNumber, predicate, order_type);

                
                // The repository reports failure through its DidError flag rather than by
                // throwing, so the flag must be tested after each repository call. This error path
                // closes the repository before returning.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    // TotalRows comes from the repository's GetTotalRows, while PageRows counts
                    // only the rows in the returned Model. With a total of 25 and 10 rows
                    // returned, the message reads "Total of records: 25,current of records:10".
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();
                    // A zero total picks the no-data message, but DidError stays false, so an
                    // empty result is still reported as a success.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    }
                    else
                    {
                        response.Message = String.Format("查詢無資料");
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception from inside the try ends here, including one from the permission
                // check or from QueryAsync. The repository is closed here, and because DidError is
                // now true the block after the catch does not close it a second time.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
                                    
            // Early returns above have already closed the repository, so this block runs Close
            // only on the success path. It logs the full serialized response, including every
            // returned row, at Warn level.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
            
        }

        /// <summary>
        /// Looks up the single row whose program_no equals id and returns it as Model, which can be
        /// null when nothing matches.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<program_checkViewModel>> GetAsync(string id)
        {

            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramCheckRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);

            var response = new SingleModelResponse<program_checkViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // The predicate is built before the try and captures id, with a neutral true start and
            // a single equality condition.
            var predicate = PredicateBuilder.New<program_checkViewModel>(true);
            predicate = predicate.And(p => p.program_no ==  id);


            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                // As in the list action, an error reported by the repository closes it and returns
                // early with the repository's own messages.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // The success or no-data message is chosen from the repository's GetTotalRows
                    // count, not by testing whether Model is null.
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
                // The repository is closed here, and DidError being true keeps the closing block
                // below from running Close again.
                response.DidError = true;
                response.ErrorMessage =SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Replaces a whole row. The id from the URL overwrites entity.program_no before anything
        /// else, so the key in the body cannot send the update to a different row.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<program_checkViewModel>> UpdateAsync(string id, program_checkViewModel entity)
        {

            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The payload is logged before the repository is created or the permission is checked,
            // so even a denied request leaves a record of its body.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new ProgramCheckRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);

            var response = new SingleModelResponse<program_checkViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            entity.program_no = id;
            
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SaveAsync is given a description that contains the id. The DidError test that
                // follows covers the result of both the Update and Save steps.
                myRepository.Update(entity);

                await myRepository.SaveAsync(String.Format("更新{0}", id));


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model echoes the entity object as it was received, with the id applied, and
                    // not a fresh read from the store.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    // There is no early return here. DidError is already true, so the closing
                    // block below is skipped and Close runs only once.
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // The failure message embeds the id, for example the id "P001" appears inside the
                // update-failed text.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Changes only the properties present in the Delta. It reads the current row by id, copies
        /// the sent values onto it with Delta.Patch, updates and saves it, and then reads the row
        /// again to return it.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<program_checkViewModel>> PatchAsync(string id, Delta<program_checkViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta wrapper is serialized as it stands for the Info log entry.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new ProgramCheckRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);

            var response = new SingleModelResponse<program_checkViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<program_checkViewModel>(true);
            filter = filter.And(p => p.program_no == id);
            program_checkViewModel data = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null result means no row has this program_no. Setting the repository's own
                // error fields lets the single DidError check below handle both a missing row and
                // a failed save.
                data = await myRepository.SingleOrDefaultAsync(filter);

                if (data != null)
                {
                    // Patch copies only the properties the client sent, and every other property
                    // keeps the value just read. A body of {"err_desc":"x"} therefore changes
                    // err_desc and nothing else.
                    entity.Patch(data);
                    myRepository.Update(data);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));

                }
                else
                {
                    // Only DidError and ErrorMessage are set here, so response.Message below
                    // carries whatever Message the repository already holds.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again with the same filter, so Model reflects what is stored
                    // after the save rather than the patched object in memory.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = "更新失敗";
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Adds a new row from the request body. entity.program_no is used only in the description
        /// passed to SaveAsync, and the key itself is whatever the body supplies.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<program_checkViewModel>> InsertAsync(program_checkViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));

            this.myRepository = new ProgramCheckRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<program_checkViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            
            
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body is turned into a repository error, so it follows the same error path
                // as a failed save.
                if (entity != null)
                {
                    myRepository.Insert(entity);

                    await myRepository.SaveAsync(String.Format("新增{0}", entity.program_no));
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
                    // Model returns the same object that was passed to Insert.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Reads the row with the given program_no and, when it exists, deletes and saves. A
        /// missing row counts as success.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<program_checkViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new ProgramCheckRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);
            var response = new SingleModelResponse<program_checkViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            
            var filter = PredicateBuilder.New<program_checkViewModel>(true);
            filter = filter.And(p => p.program_no == id);
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is read first so it can be passed to DeleteAsync and returned to the
                // caller afterwards.
                var data = await myRepository.SingleOrDefaultAsync(filter);
                if (data != null)
                {
                    await myRepository.DeleteAsync(data);
                    await myRepository.SaveAsync(String.Format("刪除{0}", id));
                }
                else
                {
                    // With no match, DidError stays false and a no-data message is set. The
                    // response then reports success with a null Model, so deleting the same id
                    // twice succeeds both times.
                    myRepository.DidError = false;
                    myRepository.Message = String.Format("查無資料");
                }


              
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model carries the deleted row as it was read before deletion, or null when
                    // there was nothing to delete.
                    response.Model = data;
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Returns, as a string Model, the text produced by the repository's Get_insert_sqlAsync
        /// for this id, at a fixed route with the id as a path segment. Only the read permission
        /// CanBatch is required.
        /// </summary>
        [HttpGet]
        [Route("api/ProgramCheck/get_insert_sql/{id}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string id)
        {
            string action = "getInsertSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ProgramCheckRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;
            // No try/catch surrounds these steps. An exception from Auth or from the repository
            // therefore goes on to the Web API pipeline instead of becoming an error envelope, and
            // the logging and closing below do not run.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            // A failure reported through the repository's DidError flag is still turned into an
            // error envelope below.
            response.Model = await myRepository.Get_insert_sqlAsync(id);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // This is always true here, because the error branch above has already returned and
            // the else branch sets DidError to false.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Same flow as the insert-SQL route, but returns the text from the repository's
        /// Get_update_sqlAsync for this id.
        /// </summary>
        [HttpGet]
        [Route("api/ProgramCheck/get_update_sql/{id}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string id)
        {
            string action = "getUpdateSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ProgramCheckRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            response.Model = await myRepository.Get_update_sqlAsync(id);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Same flow as the other SQL routes. The route has no placeholders, so program_no,
        /// schemaname and tablename are bound from the query string and passed unchanged to
        /// Get_program_check_sqlAsync.
        /// </summary>
        [Route("api/ProgramCheck/get_program_check_sql")]
        [HttpGet]
        public async Task<SingleModelResponse<string>> getProgramCheckSQLAsync(string program_no,string schemaname,string tablename)
        {
            string action = "getProgramCheckSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ProgramCheckRepository(this.sbpDbContext, this.loginUserName, this.repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            // The three query values go to the repository exactly as received, with no
            // empty-string or null check in this action.
            response.Model = await myRepository.Get_program_check_sqlAsync(program_no,schemaname,tablename);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
