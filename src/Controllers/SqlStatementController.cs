/*
 * Exposes Web API endpoints that list, read, update, patch, insert and delete
 * sql_statementViewModel records, and return INSERT and UPDATE SQL text for a given
 * exec_table_seq, all through SqlStatementRepository. Each action takes the login name, builds a
 * new repository over the one shared CommSBPEntities context, and fills in the Controller and
 * Action fields of its response. Each action then checks a role through Auth, calls the repository
 * and copies the repository's DidError, ErrorMessage and Message into the response. Failures are
 * logged at Error level and successes at Warn level with the whole response serialized. Each path
 * calls Close on the repository once before returning.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;
using SBPBatchSettingData;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using LandeTo.Responses;

using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The Web API Authorize filter rejects unauthenticated callers before any action runs; the
    /// Auth.CanBatch or Auth.CanEditBatch checks inside each action then add a role gate on top of
    /// that.
    /// </summary>
    [Authorize]
    public class SqlStatementController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it refers only to the repository of the action
        /// currently running; all later calls in that action, including Close, go through this
        /// field.
        /// </summary>
        private SqlStatementRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository the actions create,
        /// so all repositories in one instance work on the same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action, before the repository is built,
        /// because the repository constructor receives it.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to each SqlStatementRepository as its repository name, along with the current
        /// action name.
        /// </summary>
        private string repository_name = "SqlStatement";
        /// <summary>
        /// Copied into every response's Controller field and passed to every WriteNLog call; the
        /// leading space is part of the value and appears wherever it is written.
        /// </summary>
        private String Controller = " SqlStatement";

        public SqlStatementController()
        {
            // The context is created here, not per action, which is why every repository built
            // later shares it.
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns a filtered page of statements: filters that are left out do not narrow the
        /// query, the paging values go straight to QueryAsync, and the response carries both the
        /// total count and the count of rows on this page.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<sql_statementViewModel>> GetListsAsync(long? exec_table_seq = null,string sql_statement = "", int pageSize = 0, int pageNumber = 0)
        {
            String action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The action name is passed in so the repository gets the same label that the response
            // and the log entries use.
            myRepository = new SqlStatementRepository(sbpDbContext,loginUserName, repository_name, action);
            var response = new ListModelResponse<sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //Role管理員 (可執行Batch) OR Role   整批寫入 (可執行Batch)  
                if (!Auth.CanBatch())
                {
                    // Without the batch role, the method returns this error response at once,
                    // logging it and closing the repository, and no query is made.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging arguments are echoed back unchanged; a default of 0 is forwarded to
                // QueryAsync as is.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // PredicateBuilder.New(true) starts from an always-true expression, so with no
                // filters every row matches and each And narrows it; with exec_table_seq=5 and
                // sql_statement="SELECT" the result is p.exec_table_seq == 5 &&
                // p.sql_statement.Contains("SELECT").
                ExpressionStarter<sql_statementViewModel> predicate = PredicateBuilder.New<sql_statementViewModel>(true);
                if (exec_table_seq != null)
                    predicate = predicate.And(p => p.exec_table_seq == exec_table_seq);
                // An empty or null filter string adds no condition, rather than matching every row
                // through Contains("").
                if (!string.IsNullOrEmpty(sql_statement))
                    predicate = predicate.And(p => p.sql_statement.Contains(sql_statement));

                // The repository reports errors through its DidError flag instead of throwing, so
                // the flag has to be checked right after this call.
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
                // TotalRows comes from the repository's count of all matching rows, while PageRows
                // counts what came back; for example, 45 matches with pageSize 20 and pageNumber 3
                // could give TotalRows 45 and PageRows 5.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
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
                // Any exception from the repository or the serializer ends up here; the exception
                // text goes into ErrorMessage, and Close is called now because DidError keeps the
                // block at the end from calling it again.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches Close here; every error path has already closed the
            // repository, so Close runs once per request.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Reads a single statement by matching id against exec_table_seq and returns it as Model,
        /// or returns a null Model when nothing matches.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<sql_statementViewModel>> GetAsync(long id)
        {
            String action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<sql_statementViewModel> predicate = PredicateBuilder.New<sql_statementViewModel>(true);
            // The id parameter is compared with exec_table_seq, so this lookup uses the same key
            // that UpdateAsync, PatchAsync and DeleteAsync use.
            predicate = predicate.And(p => p.exec_table_seq == id);

            try
            {
                //Role管理員 (可執行Batch) OR Role   整批寫入 (可執行Batch)  
                if (!Auth.CanBatch())
                {
                    // Reading a single record needs the batch role, the same check that
                    // GetListsAsync makes.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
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
                // The found or not-found message is chosen from the repository's GetTotalRows
                // count, not from whether Model is null; for id 7 it yields "查詢7成功" or "查詢7無資料".
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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
        /// Replaces a whole record from the request body, with the id in the route fixed as its
        /// exec_table_seq, and returns the submitted entity as Model when the save succeeds.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<sql_statementViewModel>> UpdateAsync(long id, sql_statementViewModel entity)
        {
            String action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the permission check, so denied
            // attempts are recorded as well.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Overwriting exec_table_seq with the route id means the URL decides which record is
            // updated; a different value in the body is ignored.
            entity.exec_table_seq = id;
            try
            {
                //Role管理員(可寫入) OR Role  一般寫入(可寫入)  OR Role 整批寫入(可執行Batch )  
                if (!Auth.CanEditBatch())
                {
                    // Writes need CanEditBatch, which the comment above lists as covering more
                    // roles than the CanBatch check on the read actions.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only marks the entity on the repository; nothing reaches the database
                // until SaveAsync runs, and its message text such as "更新7" is what the repository
                // uses for its own result reporting.
                myRepository.Update(entity);

                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the request entity as sent, with the route id applied, and not a
                    // fresh read from the database.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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
        /// Applies a partial update: it loads the current record, copies onto it only the
        /// properties present in the Delta, saves it, and then reads the record again to return
        /// what was stored.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<sql_statementViewModel>> PatchAsync(long id, Delta<sql_statementViewModel> entity)
        {
            String action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<sql_statementViewModel> filter = PredicateBuilder.New<sql_statementViewModel>(true);
            // The same filter is used twice, once to load the record before patching and once to
            // reload it after saving.
            filter = filter.And(p => p.exec_table_seq == id);
            sql_statementViewModel sql_statement = null;
            try
            {
                //Role管理員(可寫入) OR Role  一般寫入(可寫入)  OR Role 整批寫入(可執行Batch )  
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                sql_statement = await myRepository.SingleOrDefaultAsync(filter);
                if (sql_statement != null)
                {
                    // Delta.Patch copies only the properties that were set in the request body
                    // onto the loaded record, so fields left out keep their stored values.
                    entity.Patch(sql_statement);

                    myRepository.Update(sql_statement);

                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is turned into a repository error, so the shared DidError
                    // check below builds the failure response; Message keeps whatever value the
                    // repository already had.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Reloading after SaveAsync returns the record as stored, not the in-memory
                    // patched copy.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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
        /// Inserts the posted statement and returns the same entity as Model; a null body becomes
        /// an error response with nothing saved.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<sql_statementViewModel>> InsertAsync(sql_statementViewModel entity)
        {
            String action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //Role管理員(可寫入) OR Role  一般寫入(可寫入)  OR Role 整批寫入(可執行Batch )  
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
                    // InsertAsync stages the entity and SaveAsync then commits it, so both have to
                    // run for the row to be written.
                    await myRepository.InsertAsync(entity);

                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_table_seq));
                }
                else
                {
                    // A null body is reported through the repository's error fields, so the
                    // DidError branch below logs it and closes the repository.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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
        /// Deletes the record whose exec_table_seq equals id and returns the deleted entity as
        /// Model.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<sql_statementViewModel>> DeleteAsync(long id)
        {
            String action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sql_statementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<sql_statementViewModel> predicate = PredicateBuilder.New<sql_statementViewModel>(true);
            predicate = predicate.And(p => p.exec_table_seq == id);


            try
            {
                //Role管理員(可寫入) OR Role  一般寫入(可寫入)  OR Role 整批寫入(可執行Batch )  
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The record is loaded first because DeleteAsync takes the entity itself, not its
                // key.
                var sql_statement = await myRepository.SingleOrDefaultAsync(predicate);
                if (sql_statement != null)
                {
                    await myRepository.DeleteAsync(sql_statement);

                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing record is treated as success: DidError stays false, Message is set
                    // to "查無資料" and Model comes back null, so deleting the same id twice does not
                    // produce an error.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On a real delete this is the entity as it was loaded before removal.
                    response.Model = sql_statement;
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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
        /// INSERT SQL使用範例
        /// </summary>
        /// <param name="exec_table_seq">執行資料表序號</param>
        /// <returns></returns>
        [HttpGet, Route("api/SqlStatement/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_table_seq)
        {
           
            // Reached through the explicit route api/SqlStatement/get_insert_sql; the whole
            // response, including the generated text, comes from Get_insert_sqlAsync.
            String action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //Role管理員 (可執行Batch) OR Role   整批寫入 (可執行Batch)  
            if (!Auth.CanBatch())
            {
                // As on the other read actions, only the batch role may get the generated SQL.
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // There is no try block here, so the response is built only from the repository's
            // DidError flag and messages after this call.
            response.Model = await myRepository.Get_insert_sqlAsync( exec_table_seq);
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
                // On success the SQL text stays in Model and Message is taken from the repository.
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

        /// <summary>
        /// UPDATE SQL使用範例
        /// </summary>
        /// <param name="exec_table_seq">執行資料表序號</param>
        /// <returns></returns>
        [HttpGet, Route("api/SqlStatement/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_table_seq)
        {
            // Served at api/SqlStatement/get_update_sql and shaped like getInsertSQLAsync, but it
            // asks the repository for UPDATE text.
            String action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SqlStatementRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //Role管理員 (可執行Batch) OR Role   整批寫入 (可執行Batch)  
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // As in getInsertSQLAsync, the result and any error come only from the repository call
            // and its DidError flag.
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
