/*
 * Exposes Web API endpoints that list, read, update, patch, insert and delete date SQL statement
 * rows, each keyed by exec_table_seq, plus two endpoints that ask the repository for generated
 * insert and update SQL text. Every action follows the same flow: it reads the login user, builds
 * a new repository over the controller's shared context, checks a permission flag, calls the
 * repository, then copies the repository's DidError, ErrorMessage and Message into a response
 * envelope. Failures are logged at Error level and successes at Warn level, with the response
 * serialized as JSON. The repository is closed once on whichever path the action ends.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using NLog;
using System.ComponentModel.DataAnnotations;
using Repository = SBPBatchSettingData.Repository;
using ViewModel = SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using LandeTo.Responses;
using SBPUTIL;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action here requires an authenticated caller, and each action also checks its own
    /// permission through Auth. Reads use CanBatch and writes use CanEditBatch.
    /// </summary>
    [Authorize]
    public class DateSqlStatementController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so it only refers to the repository created for
        /// the action that is running.
        /// </summary>
        private Repository.DateSqlStatementRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to each repository the actions
        /// construct.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action before the repository is built, so
        /// the repository receives the current caller's name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor along with the action name. This is the
        /// repository's name, not the table's.
        /// </summary>
        private string repository_name = "DateSqlStatement";
        /// <summary>
        /// Copied into every response's Controller field and used as the controller name in each
        /// log entry.
        /// </summary>
        private string Controller = "DateSqlStatement";
        public DateSqlStatementController()
            : base()
        {
            // The database context is built here rather than per action, so all repository
            // instances this controller creates share it.
            sbpDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// Returns one page of rows matching optional filters, and also returns the total row count
        /// from the repository. Both filters are optional; leaving both unset lists every row.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<ViewModel.date_sql_statementViewModel>> GetListsAsync(long? exec_table_seq = null, String sql_statement = "", int pageSize = 0, int pageNumber = 0)
        {
            String action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // A fresh repository per call carries the current user and action name, and every exit
            // path below closes it.
            myRepository = new Repository.DateSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<ViewModel.date_sql_statementViewModel> response = new ListModelResponse<ViewModel.date_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {

                //檢查權限
                if (!Auth.CanBatch())
                {
                    // When permission is denied, the method closes the repository and returns at
                    // once. No query runs, and no paging fields are set on the response.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging inputs are echoed back unchanged and passed straight to QueryAsync.
                // Their default value of zero is not changed here.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting the predicate at true makes each And narrow the result. With no filters
                // given, the predicate stays true and matches all rows.
                var _Filter = LinqKit.PredicateBuilder.New<ViewModel.date_sql_statementViewModel>(true);


                // Only a non-null sequence adds an equality test. For example, exec_table_seq = 5
                // with an empty sql_statement gives the filter true AND exec_table_seq == 5.
                if (exec_table_seq != null)
                {
                    _Filter = _Filter.And(p => p.exec_table_seq == exec_table_seq);
                }


                // Null and empty strings both skip this filter. Any other value keeps rows whose
                // sql_statement contains it as a substring.
                if (!String.IsNullOrEmpty(sql_statement))
                {
                    _Filter = _Filter.And(p => p.sql_statement.Contains(sql_statement));
                }

                // The repository reports failure through its DidError state rather than by
                // throwing, so that state is checked next.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, _Filter);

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
                // the rows returned in this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message reports both counts when any row matched. Otherwise it uses the
                // fixed no-data text, and the call still counts as a success.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // Any exception in the try block ends up here with the exception text, and the
                // repository is closed in this branch. Because DidError is now true, the success
                // block below is skipped.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only successful calls reach this logging and closing. Error paths have already
            // closed the repository before this point.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }



        /// <summary>
        /// Looks up a single row whose exec_table_seq equals the given id.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<ViewModel.date_sql_statementViewModel>> GetAsync(long id)
        {
            String action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new Repository.DateSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<ViewModel.date_sql_statementViewModel> response = new SingleModelResponse<ViewModel.date_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var _Filter = LinqKit.PredicateBuilder.New<ViewModel.date_sql_statementViewModel>(true);

            // The id is matched against exec_table_seq, the same key used by update, patch and
            // delete.
            _Filter = _Filter.And(p => p.exec_table_seq == id);

            try
            {
                //檢查權限
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync yields null when no row matches. The response Model then
                // stays null and the call is still treated as a success.
                response.Model = await myRepository.SingleOrDefaultAsync(_Filter);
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
                    // This explicitly clears the error fields, so a successful lookup returns an
                    // empty ErrorMessage whatever the repository holds.
                    response.DidError = false;
                    response.ErrorMessage = "";
                }

                // The success or no-data message depends on the repository's total row count after
                // the lookup, not on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", id);
                    ;
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", id);
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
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
        /// Replaces the stored row with the submitted entity. The key comes from the route id, not
        /// from the request body.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<ViewModel.date_sql_statementViewModel>> UpdateAsync(long id, ViewModel.date_sql_statementViewModel entity)
        {
            String action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged at Info level before any permission check, so rejected
            // requests also leave a record of their payload.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new Repository.DateSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<ViewModel.date_sql_statementViewModel> response = new SingleModelResponse<ViewModel.date_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // This overwrites whatever key the body carried. For example, PUT with id 7 and a body
            // holding exec_table_seq 3 updates row 7.
            entity.exec_table_seq = id;
            try
            {
                //檢查權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only stages the change. Nothing is written until SaveAsync runs with the
                // description text that includes the id.
                myRepository.Update(entity);
                await myRepository.SaveAsync(String.Format("更新{0}", id));

                // On success the response echoes the submitted entity back, not a value re-read
                // from the database.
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
                    // The repository is closed here on failure. DidError is true, so the final
                    // block skips a second Close.
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新{0}失敗", id);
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
        /// Applies a partial update. Only the properties set in the Delta are copied onto the
        /// stored row, and all other fields keep their current values.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<ViewModel.date_sql_statementViewModel>> PatchAsync(long id, Delta<ViewModel.date_sql_statementViewModel> entity)
        {
            String action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new Repository.DateSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<ViewModel.date_sql_statementViewModel> response = new SingleModelResponse<ViewModel.date_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try block because it is used twice: once to load the
            // row and again to re-read it after saving.
            var _Filter = LinqKit.PredicateBuilder.New<ViewModel.date_sql_statementViewModel>(true);
            _Filter = _Filter.And(p => p.exec_table_seq == id);
            ViewModel.date_sql_statementViewModel _date_sql_statementViewModel = null;
            try
            {
                //檢查權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The current row must be loaded first, because Delta.Patch needs an existing
                // object to copy the changed properties onto.
                _date_sql_statementViewModel = await myRepository.SingleOrDefaultAsync(_Filter);
                if (_date_sql_statementViewModel != null)
                {
                    // Patch changes the loaded object in place. Update then stages that same
                    // object, and SaveAsync writes it.
                    entity.Patch(_date_sql_statementViewModel);
                    myRepository.Update(_date_sql_statementViewModel);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }
                else
                {
                    //查無比對資料
                    myRepository.DidError = true;
                    // A missing row is marked as an error on the repository itself, so the shared
                    // DidError check below handles both not-found and save failures.
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is re-read after saving, so the response shows the stored values
                    // rather than the in-memory patched object.
                    response.Model = await myRepository.SingleOrDefaultAsync(_Filter);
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
                response.Message = String.Format("更新失敗");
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
        /// Adds a new row from the request body and returns the same entity object as the Model.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<ViewModel.date_sql_statementViewModel>> InsertAsync(ViewModel.date_sql_statementViewModel entity)
        {
            String action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new Repository.DateSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<ViewModel.date_sql_statementViewModel> response = new SingleModelResponse<ViewModel.date_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;


            try
            {
                //檢查權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body does not throw. It is marked as an error on the repository, which
                // sends it through the normal failure branch.
                if (entity != null)
                {

                    await myRepository.InsertAsync(entity);
                    // The save description uses entity.exec_table_seq as it stands after
                    // InsertAsync has run.
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_table_seq));
                }
                else
                {
                    // The repository's error fields hold the result, so the response is built in
                    // the same place for both null input and failed saves.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // ErrorMessage is cleared on success, and Message comes from the repository's
                    // save.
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
                response.Message = String.Format("新增失敗");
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
        /// Removes the row whose exec_table_seq equals id. The removed row is returned as the
        /// Model.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<ViewModel.date_sql_statementViewModel>> DeleteAsync(long id)
        {
            String action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new Repository.DateSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<ViewModel.date_sql_statementViewModel> response = new SingleModelResponse<ViewModel.date_sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var _Filter = LinqKit.PredicateBuilder.New<ViewModel.date_sql_statementViewModel>(true);
            _Filter = _Filter.And(p => p.exec_table_seq == id);

            try
            {
                //檢查權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is loaded first, because DeleteAsync takes the entity and not a key.
                ViewModel.date_sql_statementViewModel source = await myRepository.SingleOrDefaultAsync(_Filter);
                if (source != null)
                {
                    await myRepository.DeleteAsync(source);
                    await myRepository.SaveAsync(String.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is deliberately marked as not an error. The call succeeds with
                    // a null Model and a no-data message, so repeated deletes of the same id do
                    // not fail.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }



                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the Model is the entity as it was loaded before deletion, or null
                    // when nothing matched.
                    response.Model = source;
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
                response.Message = String.Format("刪除失敗");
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
        /// Returns a string produced by the repository for the given exec_table_seq, served on its
        /// own attribute route. It uses the read permission.
        /// </summary>
        [HttpGet]
        [Route("api/DateSqlstatement/get_insert_sql")]
        public async Task<SingleModelResponse<String>> getInsertSQLAsync(long exec_table_seq)
        {
            String action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new Repository.DateSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<String> response = new SingleModelResponse<String>();
            response.Controller = Controller;
            response.Action = action;
            //檢查權限
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The permission check sits outside any try block, and the result is returned as plain
            // text in Model. The repository's DidError flag decides success.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_table_seq);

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
            // On failure the repository was already closed above. This block closes it only when
            // the call succeeded.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }



        /// <summary>
        /// Mirrors getInsertSQLAsync, including the read permission and error handling, but asks
        /// the repository for the update form of the generated SQL text.
        /// </summary>
        [HttpGet]
        [Route("api/DateSqlstatement/get_update_sql")]
        public async Task<SingleModelResponse<String>> getUpdateSQLAsync(long exec_table_seq)
        {
            String action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new Repository.DateSqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<String> response = new SingleModelResponse<String>();
            response.Controller = Controller;
            response.Action = action;
            //檢查權限
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The generated update SQL text becomes the response Model. The error and message
            // fields are copied from the repository as in the insert variant.
            response.Model = await myRepository.Get_update_sqlAsync(exec_table_seq);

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
