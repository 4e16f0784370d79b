/*
 * Exposes HTTP endpoints for listing, reading, replacing, patching, inserting and deleting
 * for_data_sql_statementViewModel records keyed by exec_table_seq, plus two endpoints that return
 * generated INSERT and UPDATE SQL text for one key. Each action follows the same sequence: read
 * the login name, build a fresh ForDataSqlStatementRepository over the shared context, check the
 * caller's batch permission, call the repository, then copy its DidError, ErrorMessage and Message
 * into the response envelope. Read actions require Auth.CanBatch and write actions require
 * Auth.CanEditBatch. Failures are logged at Error level and successful responses at Warn level,
 * and the repository is closed once on each path before the response returns.
 */
using SBPBatchSettingData;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using LinqKit;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller; the batch permission checks inside each action
    /// are an extra layer on top of this.
    /// </summary>
    [Authorize]
    public class ForDataSqlStatementController : BaseApiController
    {

        /// <summary>
        /// Replaced at the start of each action, so it only holds the repository for the action
        /// currently running; it must be assigned before any Close or query call on it.
        /// </summary>
        ForDataSqlStatementRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller builds,
        /// so all repository calls made through this instance share one context.
        /// </summary>
        CommSBPEntities sbpDbContext;

        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository it
        /// builds.
        /// </summary>
        string loginUserName;

        /// <summary>
        /// Name passed to each repository so its logs and messages can identify the source.
        /// </summary>
        string repository_name = "ForDataSqlStatement";
        /// <summary>
        /// Copied into each response's Controller property and used as the controller tag in every
        /// WriteNLog call.
        /// </summary>
        string Controller = "ForDataSqlStatement";


        /// <summary>
        /// Only the database context is created here; the repository and login name are set per
        /// action because they need the action name and the current user.
        /// </summary>
        public ForDataSqlStatementController()
        {
                sbpDbContext = new CommSBPEntities();

        }

        /// <summary>
        /// Returns one page of records, filtered optionally by exact exec_table_seq and by a
        /// substring of sql_statement; pageSize and pageNumber are passed unchanged to QueryAsync,
        /// with 0 as their default.
        /// </summary>
        [HttpGet()]
        public async System.Threading.Tasks.Task<ListModelResponse<for_data_sql_statementViewModel>> GetListsAsync(long? exec_table_seq = null, string sql_statement = "", int pageSize = 0, int pageNumber = 0)
        {

            string action = "GetListsAsync";

            // The repository must exist before the permission check, because the denial branch
            // calls myRepository.Close.
            loginUserName = GetLoginUserName();
            myRepository = new ForDataSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<for_data_sql_statementViewModel> response = new ListModelResponse<for_data_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                // Listing only needs read-level batch permission; a denied call returns a DidError
                // response without touching the data.
                if (!Auth.CanBatch())
                {

                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The requested paging values are echoed back so the client can see which page it
                // received.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting the predicate as true means that with no filters every row matches. For
                // example, exec_table_seq = 5 and sql_statement = "SELECT" build true AND
                // exec_table_seq == 5 AND sql_statement contains "SELECT".
                var whereClause = PredicateBuilder.New<for_data_sql_statementViewModel>(true);
                if (exec_table_seq != null)
                {
                    whereClause = whereClause.And(p => p.exec_table_seq == exec_table_seq);
                }
                if (!string.IsNullOrEmpty(sql_statement))
                {
                    whereClause = whereClause.And(p => p.sql_statement.Contains(sql_statement));
                }
                // The repository reports failure through its DidError flag instead of throwing, so
                // the flag has to be checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, whereClause);
                // The repository's error text and message are copied so the client sees the
                // repository's own description of the failure.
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
                // the rows returned for this page; with 23 matches and a page size of 10, page 3
                // gives TotalRows 23 and PageRows 3.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() <= 0)
                {
                    response.Message = string.Format("查詢無資料");
                }
                else
                {
                    // This message is reached only when at least one row matched; zero or a
                    // negative count takes the "no data" message above.
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }

            }
            catch (Exception e)
            {
                // An exception turns into an error response rather than an HTTP fault; because
                // DidError is now true, the success block below is skipped, so Close is not called
                // a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Every early return has already closed the repository, so this closes it only on the
            // normal success path.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Looks up the single record whose exec_table_seq equals id; the response model is
        /// whatever SingleOrDefaultAsync returns for that key.
        /// </summary>
        [HttpGet()]
        public async System.Threading.Tasks.Task<SingleModelResponse<for_data_sql_statementViewModel>> GetAsync(long id)
        {


            string action = "GetAsync";

            loginUserName = GetLoginUserName();

            myRepository = new ForDataSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
	        SingleModelResponse<for_data_sql_statementViewModel> response = new SingleModelResponse<for_data_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try block because it only depends on id.
            var whereClause = PredicateBuilder.New<for_data_sql_statementViewModel>(true);
            whereClause = whereClause.And(p => p.exec_table_seq == id);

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


                // The repository's error flag is checked instead of relying on an exception.
                response.Model = await myRepository.SingleOrDefaultAsync(whereClause);
                if (myRepository.DidError)
                {

                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


	            // The flags are set explicitly so a successful read always reports DidError false
	            // and an empty ErrorMessage.
	            response.DidError = false;
	            response.ErrorMessage = "";
                // The message is chosen from the repository's row count, so a missing key still
                // succeeds with DidError false and only the message text changes.
                if (myRepository.GetTotalRows() <= 0)
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }
                else
                {
                    response.Message = string.Format("查詢{0}成功", id);
                }

            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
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
        /// Replaces the stored record for id with the whole entity from the request body, so any
        /// property the client leaves out is sent to the repository with its default value.
        /// </summary>
        [HttpPut()]
        public async System.Threading.Tasks.Task<SingleModelResponse<for_data_sql_statementViewModel>> UpdateAsync(long id, for_data_sql_statementViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming payload is logged at Info level before any permission check, so
            // rejected requests are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ForDataSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
	        SingleModelResponse<for_data_sql_statementViewModel> response=new SingleModelResponse<for_data_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any key sent in the body, so the record that gets updated is
            // always the one named in the URL.
            entity.exec_table_seq = id;


	        try
	        {

                // Writing needs the edit permission, which is stricter than the read permission
                // used by the GET actions.
                if (!Auth.CanEditBatch())
                {

                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // Update only hands the entity to the repository; nothing is written until
                // SaveAsync runs, and the text passed to SaveAsync includes the id.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                // SaveAsync reports failure through DidError, which decides between the success
                // response and the logged error response.
                if (!myRepository.DidError)
                {

                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the request entity with its key set, not a copy read
                    // back from the database.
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
	        catch(Exception e)
	        {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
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
	    /// Applies a partial update: only the properties present in the Delta are copied onto the
	    /// stored record, and every other column keeps its current value.
	    /// </summary>
	    [HttpPatch()]
	    public async System.Threading.Tasks.Task<SingleModelResponse<for_data_sql_statementViewModel>> PatchAsync(long id, Delta<for_data_sql_statementViewModel> entity)
	    {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ForDataSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<for_data_sql_statementViewModel> response = new SingleModelResponse<for_data_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same key filter is used both to load the record before patching and to reload it
            // afterwards.
            var filter = PredicateBuilder.New<for_data_sql_statementViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            for_data_sql_statementViewModel m = null;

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

                // The existing record must be loaded first, because Delta.Patch writes the changed
                // properties onto an existing object.
                m = await myRepository.SingleOrDefaultAsync(filter);
                if (m != null)
                {

                    // Patch copies only the properties the client sent; the patched object is then
                    // handed to Update and saved.
                    entity.Patch(m);
                    myRepository.Update(m);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing key is reported as an error by setting the repository's own flag,
                    // so the shared check below produces the error response.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {

                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again after saving, so the client receives the stored
                    // state with the patch applied.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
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
        /// Inserts the posted entity and echoes it back on success; a null body becomes an error
        /// response instead of an exception.
        /// </summary>
        [HttpPost()]
        public async System.Threading.Tasks.Task<SingleModelResponse<for_data_sql_statementViewModel>> InsertAsync(for_data_sql_statementViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ForDataSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<for_data_sql_statementViewModel> response = new SingleModelResponse<for_data_sql_statementViewModel>();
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


                // A missing or unparseable body arrives as null, so that case is handled here
                // before the repository is called.
                if (entity != null)
                {

                    await myRepository.InsertAsync(entity);

                    // The save message reads exec_table_seq from the entity after InsertAsync has
                    // run.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_table_seq));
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
                    // The response model is the same entity object that was passed to InsertAsync.
                    response.Model = entity ;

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
	        catch(Exception e)
	        {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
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
        /// Deletes the record whose exec_table_seq equals id. Deleting a key that does not exist
        /// still counts as a success, with a "no data" message and a null model.
        /// </summary>
        [HttpDelete()]
        public async System.Threading.Tasks.Task<SingleModelResponse<for_data_sql_statementViewModel>> DeleteAsync(long id)
        {


            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();

            myRepository = new ForDataSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
	        SingleModelResponse<for_data_sql_statementViewModel> response = new SingleModelResponse<for_data_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var whereClause = PredicateBuilder.New<for_data_sql_statementViewModel>(true);
            whereClause = whereClause.And(p => p.exec_table_seq == id);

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


                // The record is loaded first because DeleteAsync takes the entity rather than its
                // key.
                var m =await myRepository.SingleOrDefaultAsync(whereClause);
                if (m != null)
                {
                    await myRepository.DeleteAsync(m);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing record is deliberately not treated as an error, which is the
                    // opposite of PatchAsync.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {

                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the deleted entity, or null when nothing matched.
                    response.Model = m;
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
	        catch(Exception e)
	        {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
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
        /// Returns the INSERT SQL text that the repository builds for one exec_table_seq; the route
        /// is set explicitly because the action name does not follow the usual naming convention.
        /// </summary>
        [HttpGet()]
        [Route("api/tb_for_data_sql_statement/get_insert_sql/{exec_table_seq}")]
        public async System.Threading.Tasks.Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_table_seq)
        {


            string action = "getInsertSQLAsync";

            loginUserName = GetLoginUserName();

            myRepository = new ForDataSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            // Read-level permission is enough, because this action only returns text and does not
            // change data.
            if (!Auth.CanBatch())
            {

                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            // The SQL text is built entirely by Get_insert_sqlAsync; its DidError flag decides
            // whether the result is treated as a failure.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_table_seq);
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
                response.Message = myRepository.Message;

            }



            // Only the success path reaches this point, because the error branch above returns
            // early after closing the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;


        }

        /// <summary>
        /// Returns the UPDATE SQL text that the repository builds for one exec_table_seq, using the
        /// same permission check, error handling and logging as the insert variant.
        /// </summary>
        [HttpGet()]
        [Route("api/tb_for_data_sql_statement/get_update_sql/{exec_table_seq}")]
        public async System.Threading.Tasks.Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_table_seq)
        {


            string action = "getUpdateSQLAsync";

            loginUserName = GetLoginUserName();

            myRepository = new ForDataSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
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


            // The text comes entirely from Get_update_sqlAsync; its error flag is copied into the
            // response in the same way.
            response.Model = await myRepository.Get_update_sqlAsync(exec_table_seq);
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
                response.Message = myRepository.Message;

            }



            // Success is logged at Warn level and the repository is closed here, once, before the
            // response returns.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;


        }
    }
}
