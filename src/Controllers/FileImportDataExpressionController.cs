/*
 * Web API controller that lists, reads, updates, patches, inserts and deletes
 * data_expressionViewModel records keyed by schemaname, tablename and columnname, and returns
 * generated insert or update SQL text for one key. Each action stores the caller's name in
 * loginUserName, builds a new FileImportDataExpressionRepository over the shared sbpDbContext and
 * puts that repository in myRepository. It then checks Auth (CanBatch for reads, CanEditBatch for
 * writes), calls the repository, and copies the repository's DidError, ErrorMessage and Message
 * into a response envelope. Failed responses are logged at Error and successful ones at Warn, and
 * myRepository.Close is called before returning.
 */
using NLog;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPUTIL;
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;

using LandeTo.Controllers;
using LandeTo.Responses;
using LinqKit;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach any action; the Auth.CanBatch or Auth.CanEditBatch check
    /// inside each action decides what an authenticated caller may do.
    /// </summary>
    [Authorize]
    public class FileImportDataExpressionController : BaseApiController
    {
        /// <summary>
        /// Each action replaces this field with a new repository, so it only holds the repository
        /// for the action that is running.
        /// </summary>
        private SBPBatchSettingData.Repository.FileImportDataExpressionRepository myRepository;
        /// <summary>
        /// The one context created in the constructor; every repository built by this controller
        /// instance wraps it.
        /// </summary>
        private SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action and passed to the repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Fixed name passed to every repository this controller creates.
        /// </summary>
        private string repository_name = "FileImportDataExpression";
        /// <summary>
        /// Fixed name copied into every response's Controller field and into every log entry.
        /// </summary>
        private string Controller = "FileImportDataExpression";

        /// <summary>
        /// Creates the context up front, so each action only has to wrap it in a repository.
        /// </summary>
        public FileImportDataExpressionController()
        {
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();

        }

        /// <summary>
        /// Returns one page of records, filtered by whichever of the three optional filters are
        /// non-empty. Empty or null filters are skipped. schemaname and tablename must match
        /// exactly, while columnname matches any column containing the given text. For example,
        /// schemaname "dbo" with columnname "amt" matches rows in schema dbo whose column name
        /// contains "amt", in any table. pageSize and pageNumber are echoed into the response and
        /// passed unchanged to QueryAsync.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>> GetListsAsync(string schemaname = "", string tablename = "", string columnname = "", int pageSize = 0, int pageNumber = 0)

        {
            // The action name is passed to the repository and written to the response and to every
            // log entry for this call.
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileImportDataExpressionRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // A caller without read permission gets an error envelope rather than an HTTP
                // error; the repository is closed before returning.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Starting from an always-true predicate means that with no filters every row
                // matches, and each And below narrows the result.
                var predicate = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.data_expressionViewModel>(true);
                
                if (!string.IsNullOrEmpty(schemaname))
                {
                    predicate = predicate.And(p => p.schemaname == schemaname);
                }
                if (!string.IsNullOrEmpty(tablename))
                {
                    predicate = predicate.And(p => p.tablename == tablename);
                }
                if (!string.IsNullOrEmpty(columnname))
                {
                    // This is a substring test, unlike the equality tests above, so a partial
                    // column name is enough to match.
                    predicate = predicate.And(p => p.columnname.Contains(columnname));
                }

                // Errors inside the repository are reported through its DidError flag rather than
                // by throwing, so the flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is whatever the repository reports, while PageRows counts the items
                // actually returned in Model for this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message depends on the repository's row count, not on Model. For example, a
                // count of 120 with 20 items returned gives "Total of records: 120,current of
                // records:20".
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception exp)
            {
                // Any exception becomes an error envelope with the exception text in ErrorMessage.
                // DidError is set, so the success block below skips a second Close.
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Every error path has either returned or set DidError, so this block runs only on
            // success, and Close is called exactly once on every path.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Looks up a single record by an exact match on all three keys. Model is null when no row
        /// matches.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>> GetAsync(string schemaname, string tablename, string columnname)

        {
            string action = "GetAsync";
           
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileImportDataExpressionRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The predicate is built before the try block, so it exists even if the permission
            // check fails; it is only used by the lookup.
            var predicate = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.data_expressionViewModel>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            predicate = predicate.And(p => p.columnname == columnname);
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync gives one record or null; a failure inside the repository
                // shows up in DidError, which is checked next.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Clears the error fields explicitly, so a successful response always has DidError
                // false and an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                // Choosing the success or no-data message relies on the repository's row count
                // rather than on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}.{1}.{2}成功", schemaname, tablename, columnname);
                }
                else
                {
                    response.Message = String.Format("查詢{0}.{1}.{2}無資料", schemaname, tablename, columnname);
                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Replaces a whole record with the request body. The row is chosen by the three URL key
        /// values, not by the keys inside the body.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>> UpdateAsync(string schemaname, string tablename, string columnname, SBPBatchSettingData.ViewModel.data_expressionViewModel entity)

        {
            string action = "UpdateAsync";
            
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before the permission check, so rejected
            // requests are recorded too.
            WriteNLog(nlog_type.Info, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileImportDataExpressionRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Copying the route keys onto the entity makes the update target the row named by the
            // URL, whatever key values the body carried.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update only stages the change; SaveAsync writes it, and the formatted text names
                // the affected key for the repository.
                myRepository.Update(entity);

                await myRepository.SaveAsync(String.Format("更新{0}.{1}.{2}", schemaname, tablename, columnname));
                // The outcome comes from the repository's flag after SaveAsync. On success, Model
                // is the entity as the caller sent it, with the route keys applied, not a fresh
                // read from the database.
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
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                // Unlike the other failure messages, this one names the key that failed to update.
                response.Message = String.Format("更新{0}.{1}.{2}失敗", schemaname, tablename, columnname);
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }
        /// <summary>
        /// Applies a partial change: the Delta carries only the properties supplied in the request.
        /// The current row is loaded, those properties are copied onto it, the row is saved, and it
        /// is read back again, so Model shows the stored state rather than the request body.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>> PatchAsync(string schemaname, string tablename, string columnname, Delta<SBPBatchSettingData.ViewModel.data_expressionViewModel> entity)

        {
            string action = "PatchAsync";
            
            loginUserName = GetLoginUserName();
            // Logs the Delta object itself at Info, before permission is checked.
            WriteNLog(nlog_type.Info, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileImportDataExpressionRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // One filter serves both the lookup before the change and the read-back after the
            // save.
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.data_expressionViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);

            // Declared outside the try block so the null check below can tell a missing row from a
            // found one.
            SBPBatchSettingData.ViewModel.data_expressionViewModel DbEntity = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                DbEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (DbEntity != null)
                {
                    // Patch copies only the changed properties onto the loaded row, and Update
                    // then stages that row for SaveAsync.
                    entity.Patch(DbEntity);
                    myRepository.Update(DbEntity);
                    await myRepository.SaveAsync(String.Format("更新{0}.{1}.{2}", schemaname, tablename, columnname));
                }
                else
                {
                    // A missing row is recorded on the repository's own flags, so the shared
                    // branch below turns it into an error response. Message is not set here, so
                    // the response carries whatever Message the repository already holds.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // A second query after the save, so the returned model reflects what was
                    // stored.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = String.Format("更新失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Creates a record from the request body. The key values used in the save description come
        /// from the body itself, since this action has no route keys.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>> InsertAsync(SBPBatchSettingData.ViewModel.data_expressionViewModel entity)

        {
            string action = "InsertAsync";
           
            loginUserName = GetLoginUserName();
            // The body is logged at Info before the permission check, in the same way as for
            // update and patch.
            WriteNLog(nlog_type.Info, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileImportDataExpressionRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body, for example one that could not be bound, is turned into a
                // repository error instead of calling InsertAsync.
                if (entity != null)
                {
                    string schemaname = entity.schemaname;
                    string tablename = entity.tablename;
                    string columnname = entity.columnname;
                    // InsertAsync stages the new row and SaveAsync writes it. The three keys are
                    // read into locals first so the description can name the new record.
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(String.Format("新增{0}.{1}.{2}", schemaname, tablename, columnname));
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
                    // On success, Model is the entity as submitted, not a re-read of the inserted
                    // row.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = String.Format("新增失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Deletes the record matched exactly by the three keys. A missing row is reported as
        /// success with a no-data message, not as an error.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>> DeleteAsync(string schemaname, string tablename, string columnname)

        {
            string action = "DeleteAsync";
            
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileImportDataExpressionRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.data_expressionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var predicate = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.data_expressionViewModel>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            predicate = predicate.And(p => p.columnname == columnname);
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is loaded first because DeleteAsync takes the entity itself, not the key
                // values.
                var entity = await myRepository.SingleOrDefaultAsync(predicate);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(String.Format("刪除{0}.{1}.{2}", schemaname, tablename, columnname));
                }
                else
                {
                    // DidError is set to false on purpose, so deleting a row that does not exist
                    // still takes the success branch below with a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success, Model is the entity that was removed, or null when nothing
                    // matched.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = String.Format("刪除失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Gets an explicit route, separate from the parameter-based CRUD actions, and returns the
        /// insert SQL text that the repository builds for one key. Needs only read permission.
        /// </summary>
        [Route("api/FileImportDataExpression/get_insert_sql")]
        [HttpGet]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string schemaname, string tablename, string columnname)
        {
            string action = "getInsertSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileImportDataExpressionRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // This action has no try/catch, so an exception from the repository call goes to the
            // Web API pipeline instead of becoming an error envelope.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Model is the string returned by the repository; whether the call failed is read from
            // the repository's DidError flag.
            response.Model = await myRepository.Get_insert_sqlAsync(schemaname,tablename,columnname);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // The error branch above has already returned, and the else branch sets DidError to
            // false, so this block always runs here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Same flow as the insert-SQL action, but it asks the repository for update SQL text for
        /// the given key. Needs only read permission.
        /// </summary>
        [Route("api/FileImportDataExpression/get_update_sql")]
        [HttpGet]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string schemaname, string tablename, string columnname)
        {
            string action = "getUpdateSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileImportDataExpressionRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Read permission is enough here, the same check as for the other read actions.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Any failure is reported through the repository's flags, which the next lines copy
            // into the response.
            response.Model = await myRepository.Get_update_sqlAsync(schemaname,tablename,columnname);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // The error branch has already returned by this point, so logging and Close always
            // happen here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
