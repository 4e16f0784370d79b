/*
 * Serves Web API actions that list, read, update, patch, insert and delete
 * file_exported_sqlViewModel records, and that return generated insert or update SQL text for one
 * record. Each action reads the login user name and builds a fresh FileExportedSQLRepository over
 * the one context made in the constructor. It then checks a permission through Auth, calls the
 * repository and copies the repository's DidError, ErrorMessage and Message into a response
 * envelope. Finally it logs that envelope as JSON and closes the repository. Single-record actions
 * identify a record by six values together: exec_file_seq, schemaname, tablename, db_conn_id,
 * parameter_column_group and src_export_type_key. Exceptions raised inside the try blocks come
 * back as responses with DidError set rather than propagating.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using SBPBatchSettingData;
using LandeTo.Responses;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using System.Web.Http.OData;
using System.Web.Routing;
using LinqKit;
using System.Linq.Expressions;
using SBPUTIL;
using Newtonsoft.Json;
using SBPBatchSettingData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller. The finer checks are made inside each action:
    /// reads check Auth.CanBatch and writes check Auth.CanEditBatch.
    /// </summary>
    [Authorize]
    public class FileExportedSQLController : BaseApiController
    {

        /// <summary>
        /// Reassigned at the start of every action with that action's name, so it refers to the
        /// repository of the action now running on this instance. On each path that returns a
        /// response, the action closes it exactly once.
        /// </summary>
        private FileExportedSQLRepository myRepository;
        /// <summary>
        /// Created once per controller instance in the constructor and handed to every repository
        /// this instance builds, so all actions on the instance share one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the top of each action and passed to the repository;
        /// nothing else in this class reads it.
        /// </summary>
        string loginUserName;

        /// <summary>
        /// Passed to every repository constructor as its name.
        /// </summary>
        string repository_name = "FileExportedSQL";
        /// <summary>
        /// Copied into each response's Controller property and passed to every WriteNLog call, so
        /// responses and log entries name the same source.
        /// </summary>
        string Controller = "FileExportedSQL";

        /// <summary>
        /// Builds only the shared context. Repositories are built per action, since their
        /// constructor takes the caller's name and the action name.
        /// </summary>
        public FileExportedSQLController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of records matching whichever filters are given, with total and page
        /// row counts. A null exec_file_seq or an empty string skips its filter, so a call with no
        /// arguments puts no condition on the query. pageSize and pageNumber are copied to the
        /// response and passed unchanged to QueryAsync.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_exported_sqlViewModel>> GetListsAsync(long? exec_file_seq = null,
            string schemaname = "",
            string tablename = "",
            string sql_statement = "",
            string src_export_type_key = "",
            int pageSize = 0, int pageNumber = 0)
        {
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportedSQLRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new ListModelResponse<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Reading needs only CanBatch. The denial is logged as an error and the repository
                // closed here, because this early return skips the shared closing block at the
                // end.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;


                // Starts from a predicate that is true for every record, so each And below only
                // narrows it. Example: schemaname "dbo" and tablename "ORD" give true &&
                // schemaname == "dbo" && tablename.Contains("ORD").
                ExpressionStarter<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel> predicate = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel>(true);


                // exec_file_seq and schemaname are matched exactly, while tablename, sql_statement
                // and src_export_type_key below are matched as substrings through Contains.
                if (exec_file_seq.HasValue)
                {
                    predicate =
                        predicate.And(p => p.exec_file_seq == exec_file_seq);
                }
                if (!String.IsNullOrEmpty(schemaname))
                {
                    predicate =
                        predicate.And(p => p.schemaname == schemaname);
                }
                if (!String.IsNullOrEmpty(tablename))
                {
                    predicate =
                        predicate.And(p => p.tablename.Contains(tablename));
                }
                if (!String.IsNullOrEmpty(sql_statement))
                {
                    predicate =
                        predicate.And(p => p.sql_statement.Contains(sql_statement));
                }
                if (!String.IsNullOrEmpty(src_export_type_key))
                {
                    predicate =
                        predicate.And(p => p.src_export_type_key.Contains(src_export_type_key));
                }
                // The repository can report query problems through its DidError flag, so the flag
                // is checked right after the await; thrown exceptions go to the catch block
                // instead.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is read from the repository after the query, while PageRows counts the
                // rows actually returned. Example: if the repository reports 42 and the page holds
                // 10 rows, the message is "Total of records: 42,current of records:10". A count of
                // zero picks the no-data message instead, still with DidError false.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");

            }
            catch (Exception ex)
            {
                // The catch closes the repository itself. Because DidError is now true, the
                // success block below does not close it a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Reached after success and after the catch. Only a successful response is logged
            // here, at Warn level, and the repository closed, which keeps to one close per path.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        /// <summary>
        /// Looks up the one record identified by all six key values. Unlike the list filters, every
        /// value is matched with == and none is skipped when empty.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_exported_sqlViewModel>> GetAsync(Int64 exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            var action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportedSQLRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The predicate is built before the try block, so the catch covers only the permission
            // check and the repository calls.
            ExpressionStarter<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel> predicate = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel>(true);

            predicate =
                predicate.And(p => p.exec_file_seq == exec_file_seq);
            predicate =
                predicate.And(p => p.schemaname == schemaname);
            predicate =
                predicate.And(p => p.tablename == tablename);
            predicate =
                predicate.And(p => p.db_conn_id == db_conn_id);
            predicate =
                predicate.And(p => p.parameter_column_group == parameter_column_group);
            predicate =
                predicate.And(p => p.src_export_type_key == src_export_type_key);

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


                // A Model left null while DidError stays false is passed back as a normal
                // successful response.
                response.Model
                    = await myRepository.SingleOrDefaultAsync(predicate);


                // Repository errors return early after logging and closing, so the lines below run
                // only after a lookup without a reported error.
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

                // The message is chosen from GetTotalRows, not from whether Model is null, so it
                // reflects whatever count the repository holds after SingleOrDefaultAsync.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢成功");
                else
                    response.Message = string.Format("查詢無資料");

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
        /// Replaces a record with the request body, using the six route values as its identity. The
        /// body is logged at Info level before the permission check, so denied calls are logged
        /// too.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_exported_sqlViewModel>> UpdateAsync(Int64 exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key, file_exported_sqlViewModel entity)
        {
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportedSQLRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route values overwrite the key fields in the body, so a body that carries other
            // keys still targets the record named by the route. No read happens first, so what
            // Update does with a key that matches nothing is up to the repository.
            entity.exec_file_seq = exec_file_seq;
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.db_conn_id = db_conn_id;
            entity.parameter_column_group = parameter_column_group;
            entity.src_export_type_key = src_export_type_key;
            try
            {
                // Writes need CanEditBatch, a separate permission from the CanBatch used by reads.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                myRepository.Update(entity);
                // The save description joins the keys. Example: 7, dbo, orders, c1, g1 and k1 give
                // "更新7-dbo.orders-c1-g1-k1". The catch block below builds its message from the
                // same pattern plus a failure suffix.
                await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success, Model is the request body with its keys replaced, not a fresh
                    // read from the store.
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
                response.Message = string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}失敗", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key);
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
        /// Applies only the properties set in the OData Delta to the stored record, then reads the
        /// record back so the response shows the state after saving.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_exported_sqlViewModel>> PatchAsync(
            Int64 exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key,
            Delta<file_exported_sqlViewModel> entity)
        {
            var action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is serialized for the Info log before the permission check, so denied
            // calls are logged as well.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportedSQLRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_exported_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Uses the same six-key exact match as GetAsync. The filter is used twice: once to
            // load the record to patch and once to reread it after saving.
            ExpressionStarter<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel> filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel>(true);
            filter =
                filter.And(p => p.exec_file_seq == exec_file_seq);
            filter =
                filter.And(p => p.schemaname == schemaname);
            filter =
                filter.And(p => p.tablename == tablename);
            filter =
                filter.And(p => p.db_conn_id == db_conn_id);
            filter =
                filter.And(p => p.parameter_column_group == parameter_column_group);
            filter =
                filter.And(p => p.src_export_type_key == src_export_type_key);

            SBPBatchSettingData.ViewModel.file_exported_sqlViewModel currentData = null;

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
                // The stored record is loaded first because Delta.Patch needs an existing object
                // to copy the changed properties onto.
                currentData = await myRepository.SingleOrDefaultAsync(filter);

                if (currentData != null)
                {
                    // Patch writes the changed properties into currentData in place. Update then
                    // receives that same object, and SaveAsync is given a description built from
                    // the keys as in UpdateAsync.
                    entity.Patch(currentData);
                    myRepository.Update(currentData);
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key));
                }
                else
                {
                    // A missing record is turned into a repository error, so the shared check
                    // below sends it to the error branch. The response's Message is then whatever
                    // Message the repository already held.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response Model comes from a second query with the route keys rather than
                    // from currentData.
                    response.Model
                        = await myRepository.SingleOrDefaultAsync(filter);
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
        /// Adds the request body as a new record and takes no route keys. The save description
        /// holds only exec_file_seq; for example, 7 gives "新增7".
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_exported_sqlViewModel>> InsertAsync(file_exported_sqlViewModel entity)
        {
            var action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportedSQLRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_exported_sqlViewModel>();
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
                // A null body becomes a repository error here instead of reaching InsertAsync, and
                // then takes the same error branch as a failed save.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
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
                    response.Message
                        = myRepository.Message;
                    // Model is the same object that was passed to InsertAsync, returned without a
                    // fresh read.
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
        /// Removes the record identified by the six key values after loading it, and returns the
        /// removed record as Model.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_exported_sqlViewModel>> DeleteAsync(Int64 exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportedSQLRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_exported_sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel> currentFilter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_exported_sqlViewModel>(true);
            currentFilter =
                currentFilter.And(p => p.exec_file_seq == exec_file_seq);
            currentFilter =
                currentFilter.And(p => p.schemaname == schemaname);
            currentFilter =
                currentFilter.And(p => p.tablename == tablename);
            currentFilter =
                currentFilter.And(p => p.db_conn_id == db_conn_id);
            currentFilter =
                currentFilter.And(p => p.parameter_column_group == parameter_column_group);
            currentFilter =
                currentFilter.And(p => p.src_export_type_key == src_export_type_key);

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
                // The record is loaded first because DeleteAsync is given the loaded object, not
                // the keys.
                var currentData
                   = await myRepository.SingleOrDefaultAsync(currentFilter);

                if (currentData != null)
                {
                    await myRepository.DeleteAsync(currentData);
                    // The save description has the same key layout as in UpdateAsync.
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}.{2}-{3}-{4}-{5}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key));
                }
                else
                {
                    // A missing record counts as success: DidError stays false, Message becomes a
                    // no-data text and Model stays null. Callers tell "deleted" from "not found"
                    // by Model, not by DidError.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = currentData;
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
        /// Returns, as a string Model, the insert SQL text the repository builds for the record
        /// under the six key values. The action has a fixed route and needs only CanBatch.
        /// </summary>
        [HttpGet]
        [Route("api/FileExportedSQL/get_insert_sql")]
        public async Task<LandeTo.Responses.SingleModelResponse<string>> getInsertSQLAsync(Int64 exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            var action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportedSQLRepository(drarovioDbContext, loginUserName, repository_name, action);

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

            // The six values go straight to the repository instead of into a predicate, so the
            // repository decides how they are matched.
            response.Model
                = await myRepository.Get_insert_sqlAsync(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key);

            // Errors the repository reports through DidError are copied into the response, logged
            // and followed by one close. The success branch leaves closing to the block below.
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

            // Success is logged at Warn level, with the generated text inside the serialized
            // response, and then the repository is closed. The error branch above has already
            // closed it, so this block skips it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Follows the same flow as getInsertSQLAsync but asks the repository for update SQL text
        /// for the record under the six key values. It needs only CanBatch.
        /// </summary>
        [HttpGet]
        [Route("api/FileExportedSQL/get_update_sql")]
        public async Task<LandeTo.Responses.SingleModelResponse<string>> getUpdateSQLAsync(Int64 exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            var action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportedSQLRepository(drarovioDbContext, loginUserName, repository_name, action);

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

            // As with the insert variant, the repository receives the raw key values and decides
            // how they are matched.
            response.Model
                = await myRepository.Get_update_sqlAsync(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key);

            // Repository errors are logged and followed by one close here. On success, the block
            // below logs at Warn level and closes instead.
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
