/*
 * Exposes HTTP endpoints to list, read, update, patch, insert and delete
 * for_lastdata_sql_statement records keyed by exec_table_seq, and to fetch generated insert or
 * update SQL text for one key. Each action builds its own ForLastDataSqlStatementRepository over
 * the controller's shared CommSBPEntities context and checks an Auth permission: CanBatch for
 * reads and CanEditBatch for writes. It then calls the repository and copies the repository's
 * DidError, ErrorMessage and Message into a response envelope. Inside try blocks, exceptions
 * become DidError responses. Outcomes are serialized and logged through WriteNLog, at Warn for
 * successes and Error for failures, and the repository is closed on those paths.
 */
using System;
using System.Linq;
using System.Web.Http;
using SBPBatchSettingData.Repository;
using LandeTo.Responses;
using SBPUTIL;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http.OData;
using System.Web;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using LinqKit;
using System.Linq.Expressions;
using NLog;


namespace LandeTo.Controllers
{
    /// <summary>
    /// Class-level Authorize requires an authenticated caller for every action; the Auth.CanBatch
    /// and CanEditBatch checks inside each action run only after that.
    /// </summary>
    [Authorize]
    public class ForLastDataSqlStatementController : BaseApiController
    {

        /// <summary>
        /// Reassigned at the start of every action with that action's name, so it holds the
        /// repository for the current call only.
        /// </summary>
        private ForLastDataSqlStatementRepository myRepository;

        /// <summary>
        /// Passed to every repository this controller builds, so all repository work done by one
        /// controller instance shares this context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;

        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and handed to the repository
        /// constructor.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to the repository constructor alongside the user name and the action name.
        /// </summary>
        private string repository_name = "ForLastDataSqlStatement";

        /// <summary>
        /// Written into every response's Controller property and used as the controller label in
        /// each WriteNLog entry.
        /// </summary>
        private string Controller = "ForLastDataSqlStatement";

        public ForLastDataSqlStatementController()
        {
            // The context is created here rather than passed in; each action's repository wraps
            // this same instance.
            this.drarovioDbContext = new CommSBPEntities();
        }

        [HttpGet]

        public async Task<ListModelResponse<for_lastdata_sql_statementViewModel>> GetListsAsync(long? exec_table_seq = null, string sql_statement = "", int pageSize = 0, int pageNumber = 0)
        {
            // The action name goes to the repository, the response and each log entry, so log
            // lines can be traced back to this method.
            string Action = "GetListsAsync";

            loginUserName = GetLoginUserName();

            this.myRepository = new ForLastDataSqlStatementRepository(this.drarovioDbContext, loginUserName, repository_name, Action);

            var response = new ListModelResponse<for_lastdata_sql_statementViewModel>();
            response.Controller = this.Controller;
            response.Action = Action;
            try
            {
                // Read access needs CanBatch. A denied caller gets the permission-denied message
                // at once; the response is logged at Error and the repository is closed before any
                // query runs.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // Both values are echoed back as received, and a value of 0 is passed to
                // QueryAsync unchanged; how 0 is treated is up to the repository.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting the predicate at true means no arguments match every row, and each
                // supplied argument narrows it with And. For example, exec_table_seq = 7 and
                // sql_statement = "SELECT" give p => true && p.exec_table_seq == 7 &&
                // p.sql_statement.Contains("SELECT").
                var filter = LinqKit.PredicateBuilder.New<for_lastdata_sql_statementViewModel>(true);
                if (exec_table_seq != null)
                    filter = filter.And(p => p.exec_table_seq == exec_table_seq);

                // Null or empty text adds no condition, so it only ever widens the search, never
                // restricts it to blank statements.
                if (!string.IsNullOrEmpty(sql_statement))
                    filter = filter.And(p => p.sql_statement.Contains(sql_statement));

                response.Model = await this.myRepository.QueryAsync(pageSize, pageNumber, filter);

                // The repository reports failures through its DidError flag, so this check must
                // follow the await. On failure the repository's own messages are copied out,
                // logged, and the method returns early.
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository, while PageRows counts the items actually
                // returned in Model. With 25 total rows and a page of 10, the message reads "Total
                // of records: 25,current of records:10".
                response.TotalRows = this.myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (this.myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",
                        response.TotalRows, response.PageRows);
                }
                else
                {
                    // Zero total rows still counts as success; only the message changes to the
                    // no-data text.
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // util.GetException turns the exception into the error text. Because DidError is
                // now true, the success block below is skipped, so the repository is closed only
                // here.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            // Reached with DidError false only when no earlier branch failed. Successes are logged
            // at Warn with the full serialized response, and the repository is closed.
            if (response.DidError == false)
            {
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<for_lastdata_sql_statementViewModel>> GetAsync(long id)
        {
            string Action = "GetAsync";
            loginUserName = GetLoginUserName();
            this.myRepository = new ForLastDataSqlStatementRepository(this.drarovioDbContext, loginUserName, repository_name, Action);
            var response = new SingleModelResponse<for_lastdata_sql_statementViewModel>();
            response.Controller = this.Controller;
            response.Action = Action;

            // The route id is compared with exec_table_seq, so this endpoint looks rows up by that
            // key. The filter needs no repository work, so it is built before the try.
            var filter = LinqKit.PredicateBuilder.New<for_lastdata_sql_statementViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);

            try
            {
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // Whether a row was found is read back below through GetTotalRows, which chooses
                // between the found and no-data messages; neither case sets DidError.
                response.Model = await this.myRepository.SingleOrDefaultAsync(filter);

                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // Set explicitly so a successful lookup always returns an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                // For example, id 12 gives "查詢12成功" when GetTotalRows is above zero and "查詢12無資料"
                // otherwise.
                if (this.myRepository.GetTotalRows() > 0) response.Message = string.Format("查詢{0}成功", id);
                else response.Message = string.Format("查詢{0}無資料", id);

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            if (response.DidError == false)
            {
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }

        [HttpPut]
        public async Task<SingleModelResponse<for_lastdata_sql_statementViewModel>> UpdateAsync(long id, for_lastdata_sql_statementViewModel entity)
        {
            string Action = "UpdateAsync";
            loginUserName = GetLoginUserName();

            // The incoming body is serialized and logged at Error level before the permission
            // check, so every attempt is recorded, including denied ones.
            WriteNLog(nlog_type.Error,Controller,Action, JsonConvert.SerializeObject(entity));

            this.myRepository = new ForLastDataSqlStatementRepository(this.drarovioDbContext, loginUserName, this.repository_name, Action);

            var response = new SingleModelResponse<for_lastdata_sql_statementViewModel>();
            response.Controller = this.Controller;
            response.Action = Action;
            // The route id overwrites any exec_table_seq in the body, so the URL alone decides
            // which row is updated.
            entity.exec_table_seq = id;
            try
            {
                // Writes need CanEditBatch rather than the CanBatch used by the read endpoints.
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // Update is followed by SaveAsync with a label such as "更新12" for id 12. Errors
                // from either call are read afterward from DidError rather than caught as
                // exceptions.
                this.myRepository.Update(entity);
                await this.myRepository.SaveAsync(string.Format("更新{0}", id));

                if (this.myRepository.DidError == false)
                {

                    response.DidError = false;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    // The response returns the posted entity, with the route id applied, rather
                    // than a fresh read of the stored row.
                    response.Model = entity;
                }
                else
                {

                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            if (response.DidError == false)
            {
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }

        [HttpPatch]
        public async Task<SingleModelResponse<for_lastdata_sql_statementViewModel>> PatchAsync(long id, Delta<for_lastdata_sql_statementViewModel> entity)
        {
            string Action = "PatchAsync";
            loginUserName = GetLoginUserName();

            // As in UpdateAsync, the incoming delta is logged at Error level before any permission
            // check.
            WriteNLog(nlog_type.Error,Controller,Action, JsonConvert.SerializeObject(entity));

            this.myRepository = new ForLastDataSqlStatementRepository(this.drarovioDbContext, loginUserName, this.repository_name, Action);

            var response = new SingleModelResponse<for_lastdata_sql_statementViewModel>();
            response.Controller = this.Controller;
            response.Action = Action;

            var filter = LinqKit.PredicateBuilder.New<for_lastdata_sql_statementViewModel>(true);
            // The row to patch is located by exec_table_seq equal to the route id, and the same
            // filter is reused after saving.
            filter = filter.And(p => p.exec_table_seq == id);

            // Declared outside the try so the loaded row is visible across the branches below.
            for_lastdata_sql_statementViewModel tmp = null;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // Loads the current row first. Delta.Patch then copies onto it only the properties
                // the request actually set, leaving every other property as loaded.
                tmp = await this.myRepository.SingleOrDefaultAsync(filter);
                if (tmp != null)
                {
                    entity.Patch(tmp);
                    this.myRepository.Update(tmp);
                    await this.myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is recorded as a repository-level error, so it flows through
                    // the same DidError check as a failed save.
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料異常";
                }

                if (this.myRepository.DidError == false)
                {

                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    // Re-reads the row with the same filter after saving, so the response shows
                    // what the repository returns now rather than the in-memory patched object.
                    response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            if (response.DidError == false)
            {
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }

        [HttpPost]

        public async Task<SingleModelResponse<for_lastdata_sql_statementViewModel>> InsertAsync(for_lastdata_sql_statementViewModel entity)
        {
            string Action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The posted body is logged at Error level before the permission check, as in the
            // other write actions.
            WriteNLog(nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(entity));

            this.myRepository = new ForLastDataSqlStatementRepository(this.drarovioDbContext, loginUserName, this.repository_name, Action);

            var response = new SingleModelResponse<for_lastdata_sql_statementViewModel>();
            response.Controller = this.Controller;
            response.Action = Action;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // A null body never reaches InsertAsync; it is recorded as a repository error with
                // the no-source-data message instead.
                if (entity != null)
                {
                    await this.myRepository.InsertAsync(entity);
                    // The save label is built from the entity's own exec_table_seq, giving "新增5"
                    // when the body carries 5.
                    await this.myRepository.SaveAsync(string.Format("新增{0}", entity.exec_table_seq));
                }
                else
                {
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (this.myRepository.DidError == false)
                {

                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    // Returns the same entity object that was passed to InsertAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            if (response.DidError == false)
            {
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }



        [HttpDelete]
        public async Task<SingleModelResponse<for_lastdata_sql_statementViewModel>> DeleteAsync(long id)
        {
            string Action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            this.myRepository = new ForLastDataSqlStatementRepository(this.drarovioDbContext, loginUserName, this.repository_name, Action);
            var response = new SingleModelResponse<for_lastdata_sql_statementViewModel>();
            response.Controller = this.Controller;
            response.Action = Action;

            var filter = LinqKit.PredicateBuilder.New<for_lastdata_sql_statementViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);

            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // Looks the row up first, so only a row that currently exists is passed to
                // DeleteAsync.
                var entity = await this.myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    await this.myRepository.DeleteAsync(entity);
                    await this.myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is treated as success: DidError stays false, Message becomes
                    // the no-data text and Model is null. Deleting id 99 twice therefore succeeds
                    // both times, the second time with no data.
                    this.myRepository.DidError = false;
                    this.myRepository.Message = "查無資料";
                }


                if (this.myRepository.DidError == false)
                {

                    response.DidError = false;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    // On success Model holds the row as it was loaded before deletion, or null
                    // when none was found.
                    response.Model = entity;
                }
                else
                {

                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            if (response.DidError == false)
            {
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }


        /// <summary>
        /// The attribute route binds exec_table_seq from the path, as in GET
        /// api/tb_for_lastdata_sql_statement/get_insert_sql/7.
        /// </summary>
        [HttpGet]
        [Route("api/tb_for_lastdata_sql_statement/get_insert_sql/{exec_table_seq}")]

        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_table_seq)
        {
            string Action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            this.myRepository = new ForLastDataSqlStatementRepository(this.drarovioDbContext, loginUserName, this.repository_name, Action);


            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = Action;

            // This method has no try block, so an exception from the permission check or the
            // repository call is not caught here and produces no logged response.
            if (Auth.CanBatch() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }

            // Model carries the SQL text the repository builds for this key. Only CanBatch is
            // required because nothing is written.
            response.Model = await this.myRepository.Get_insert_sqlAsync(exec_table_seq);

            if (this.myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = this.myRepository.ErrorMessage;
                response.Message = this.myRepository.Message;
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;



            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = this.myRepository.Message;
            }

            // Reached only from the else branch above, so DidError is false here and the Warn log
            // and Close always run.
            if (response.DidError == false)
            {
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;



        }


        /// <summary>
        /// Same shape as getInsertSQLAsync, but the path ends in get_update_sql/{exec_table_seq},
        /// for example get_update_sql/7.
        /// </summary>
        [HttpGet]
        [Route("api/tb_for_lastdata_sql_statement/get_update_sql/{exec_table_seq}")]

        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_table_seq)
        {
            string Action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            this.myRepository = new ForLastDataSqlStatementRepository(this.drarovioDbContext, loginUserName, this.repository_name, Action);

            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = Action;

            // Like the insert-SQL endpoint, this check and the repository call run without a try
            // block, so exceptions leave the method uncaught.
            if (Auth.CanBatch() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }

            // Model carries the update SQL text the repository builds for this key. Failure is
            // signalled through DidError, which is checked next.
            response.Model = await this.myRepository.Get_update_sqlAsync(exec_table_seq);

            if (this.myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = this.myRepository.ErrorMessage;
                response.Message = this.myRepository.Message;
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Error, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;



            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = this.myRepository.Message;
            }

            // Reached only after the else branch, so this success log and Close always run when
            // the method gets here.
            if (response.DidError == false)
            {
                this.WriteNLog(SBPBatchSettingData.Models.nlog_type.Warn, Controller, Action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }

            return response;
        }


    }
}
