/*
 * Serves a Web API over stored SQL job records. It can list them with paging and keyword search,
 * and it can fetch, fully update, partially patch, insert and delete a record by exec_table_seq.
 * It also has endpoints that reformat a SQL string and that run one against the database. Each
 * action builds a new SqlRepository over the single CommSBPEntities context made in the
 * constructor, and most actions first check a permission from Auth; for owners, lookups are
 * narrowed to rows whose creator is the login user. Outcomes go back inside ListModelResponse or
 * SingleModelResponse objects rather than as HTTP error codes, and the repository's DidError,
 * ErrorMessage and Message are copied onto them. Actions log the serialized response at Error
 * level on failure or Warn level on success, calling Close on the repository alongside those logs.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData;
using System.Linq.Expressions;
using LinqKit;
using LandeTo.Responses;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using System.Threading.Tasks;
using System.Web.Http.Description;

using SBPBatchSettingData.Repository;
using SBPUTIL;
using Newtonsoft.Json;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requests must carry an authenticated identity before any action runs; the finer permission
    /// checks happen inside most actions through Auth.
    /// </summary>
    [Authorize]
    public class SqlController : TableSetController
    {
        /// <summary>
        /// Replaced at the start of every action, so each call reads the flags of the repository it
        /// just made rather than those of one left from an earlier action.
        /// </summary>
        private SqlRepository myRepository = null;
        /// <summary>
        /// Made once per controller instance and handed to every SqlRepository the actions create,
        /// so all repository work goes through this one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;

        /// <summary>
        /// Set from GetLoginUserName at the top of each action; the owner filters capture this
        /// field, so it must be assigned before those filters are built and run.
        /// </summary>
        private string loginUserName;
        /// <summary>
		/// Repository名稱
		/// </summary>
		/// <remarks>記錄 write DB 時要使用</remarks>
        private string repository_name = "Sql";

        /// <summary>
        /// Stamped onto every response's Controller property and passed to WriteNLog as the
        /// controller label for log entries.
        /// </summary>
        private string Controller = " Sql";

        public SqlController()
        {
            drarovioDbContext = new CommSBPEntities();
        }
        // GET: api/Sql
        [HttpGet]
        public async Task<ListModelResponse<sqlViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0,bool order_type=true)
        {
            // The action name is passed to the repository constructor, stamped on the response and
            // used as the log label.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();

            myRepository = new SqlRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // A denied caller gets a response with DidError set instead of an HTTP error
                // status; the repository is closed here because this early return skips the
                // closing code after the try.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                String schemaname = "";
                String tablename = "";


                // Echoes the requested paging back unchanged; zero values go straight to
                // QueryAsync, which decides what they mean.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;


                // filter holds conditions that must all hold, and with none added it matches every
                // row; filter2 gathers alternatives that are ORed together and then ANDed into
                // filter as one group.
                ExpressionStarter<sqlViewModel> filter = PredicateBuilder.New<sqlViewModel>(true);

                ExpressionStarter<sqlViewModel> filter2 = PredicateBuilder.New<sqlViewModel>(true);

                // Owners see only rows they created; this condition is ANDed with whatever the
                // keyword adds, so the search cannot widen it.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                if (!string.IsNullOrEmpty(keyword))
                {

                    // A keyword with exactly one dot is read as schema.table. For example,
                    // "dbo.orders" yields schemaname "dbo" and tablename "orders", while "orders"
                    // or "a.b.c" split into one or three parts and leave both names empty.
                    var arrays = keyword.Split('.');
                    if (arrays.Length == 2)
                    {
                        schemaname = arrays[0];
                        tablename = arrays[1];
                    }

                    if (!string.IsNullOrEmpty(schemaname))
                    {
                        // The schema must match exactly, against either the target schema or the
                        // source schema.
                        filter = filter.And(p => p.schemaname == schemaname || p.src_schema == schemaname);

                    }

                    if (!string.IsNullOrEmpty(tablename))
                    {
                        // The target table name matches by substring, but the source table name
                        // must match exactly, so "orders" finds tablename "daily_orders" but not
                        // src_tablename "daily_orders".
                        filter = filter.And(p => p.tablename.Contains(tablename) || p.src_tablename == tablename);
                    }


                    // Any keyword without a usable schema part falls back to a free search across
                    // six columns, any one of which may match. A keyword like ".x" splits into ""
                    // and "x", so the tablename condition on "x" above is added and this block
                    // also runs, meaning rows must also match the full string ".x".
                    if (string.IsNullOrEmpty(schemaname))
                    {
                        //依關鍵字搜尋
                        filter2 = filter2.Or(p => p.src_schema == keyword);
                        // src_tablename, tablename and exec_group match by substring, while
                        // src_schema, schemaname and sql_statement must equal the whole keyword.
                        filter2 = filter2.Or(p => p.src_tablename.Contains(keyword));
                        filter2 = filter2.Or(p => p.schemaname == keyword);
                        filter2 = filter2.Or(p => p.tablename.Contains(keyword));
                        filter2 = filter2.Or(p => p.sql_statement == keyword);
                        filter2 = filter2.Or(p => p.exec_group.Contains(keyword));
                        // The six alternatives become one grouped condition, so the owner
                        // condition still applies to all of them.
                        filter = filter.And(filter2);

                    }
                }

                // order_type is passed through untouched; QueryAsync decides how it affects the
                // ordering.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter,order_type);
                // The repository reports query failures through its flags rather than by throwing,
                // so they are checked here and copied into the response.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count of all matches, while PageRows
                // counts only the rows actually in Model for this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message only tells a populated result from an empty one; an empty result is
                // still a success with DidError unset.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}",
                    response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // Any exception thrown while building or running the query becomes an error
                // response, with its text taken from util.GetException.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only a successful run reaches this log and close; the failure paths above have
            // already logged and closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }

        // GET: api/Sql/5
        [HttpGet]
        public async Task<SingleModelResponse<sqlViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SqlRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try and before the permission check; for owners it
            // also requires creator to match, so another user's row looks the same as a missing
            // one.
            var filter = PredicateBuilder.New<sqlViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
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
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // When no row matches the id and owner filter, Model is left as whatever
                // SingleOrDefaultAsync returns, and this is not treated as an error.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError == true)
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
                    // The message is chosen from GetTotalRows, not from whether Model is null.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = String.Format("查詢{0}成功", id);
                    }
                    else
                    {
                        response.Message = String.Format("查詢{0}無資料", id);
                        
                    }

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

        // PUT: api/Sql/5
        [HttpPut]
        public async Task<SingleModelResponse<sqlViewModel>> UpdateAsync(long id,[FromBody] sqlViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before any permission check, so a denied
            // request still leaves a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new SqlRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overrides any exec_table_seq in the body, so the update targets the row
            // named in the URL.
            entity.exec_table_seq = id;
            try
            {
                // Writes need CanEditBatch, a separate permission from the CanBatch used by the
                // read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // For owners, the row is looked up first by both id and creator. If none is found,
                // the update is refused with the same message as a permission failure, so a
                // foreign row and a missing row look alike to the caller.
                if (Auth.IsOwner())
                {
                    var ownerFilter = PredicateBuilder.New<sqlViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_table_seq == id && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = String.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // The whole body entity is handed to Update, unlike PatchAsync, which first loads
                // the stored row and applies only the fields that were sent.
                myRepository.Update(entity);
                // SaveAsync takes a description such as "更新42" for id 42; its outcome is read back
                // through DidError rather than a return value.
                await myRepository.SaveAsync(String.Format("更新{0}", id));

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the entity as sent, with the route id filled in, not a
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
                    return response;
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

        // PATCH: api/Sql/5
        [HttpPatch]
        public async Task<SingleModelResponse<sqlViewModel>> PatchAsync(long id, [FromBody] Delta<sqlViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is serialized for the log as received, before any checks.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new SqlRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The same id and owner filter is used to load the row before patching and to read it
            // again after saving.
            ExpressionStarter<sqlViewModel> filter = PredicateBuilder.New<sqlViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            sqlViewModel data = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                data = await myRepository.SingleOrDefaultAsync(filter);
                if (data != null)
                {
                    // Delta.Patch copies only the properties present in the request onto the
                    // loaded row, and absent properties keep their loaded values. For example, a
                    // body holding only sql_statement changes that column and leaves exec_group as
                    // it was.
                    entity.Patch(data);
                    myRepository.Update(data);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                   
                }
                else
                {
                    // A missing row, or one owned by someone else, is marked as an error on the
                    // repository so the shared check below reports it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is fetched again with the same filter after saving, rather than
                    // returning data directly.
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

        // POST: api/Sql
        [HttpPost]
        public async Task<SingleModelResponse<sqlViewModel>> InsertAsync ([FromBody] sqlViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The body is logged before the permission check, as in the other write actions.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new SqlRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing body arrives as null; that is reported as an error through the
                // repository flags instead of throwing.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses exec_table_seq as it stands after InsertAsync; for
                    // example, it reads "新增0" if nothing has set that value.
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_table_seq));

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
                    // The response returns the same entity object passed to InsertAsync and
                    // SaveAsync, so any values those calls set on it show up here.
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
        /// 格式化Sql
        /// </summary>
        /// <param name="sql">SQL指令</param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/Sql/Format")]
        public SingleModelResponse<String> Format(stringViewModel sql)
        {

            // The repository plays no part in the formatting; it is created and closed around the
            // logging as in the other actions.
            String action = "Format";
            loginUserName = GetLoginUserName();
            myRepository = new SqlRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<String> response = new SingleModelResponse<String>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                // Formatting is done entirely by util.format_sql on the given text, and nothing
                // touches the database.
                if (sql != null && !string.IsNullOrEmpty(sql.sql_statement))
                {
                    response.Model = util.format_sql(sql.sql_statement);
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = "格式化成功";

                }
                else
                {
                    // An empty or missing statement is reported with ErrorMessage only; Message
                    // stays unset.
                    response.DidError = true;
                    response.ErrorMessage = "查無SQL指令";
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                // The single placeholder just yields the text from util.GetException.
                response.ErrorMessage = string.Format("{0}",util.GetException(ex));
                response.Message = String.Format("格式化失敗");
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
        /// 執行Sql
        /// </summary>
        /// <param name="sql">SQL指令</param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/Sql/Execute")]
        public async Task<SingleModelResponse<stringViewModel>> ExecuteAsync(stringViewModel sql)
        {

            String action = "ExecuteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SqlRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<stringViewModel> response = new SingleModelResponse<stringViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                // Running SQL text is gated by its own permission, CanExecSql, rather than by the
                // batch permissions used elsewhere.
                if (!Auth.CanExecSql())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (sql != null && !string.IsNullOrEmpty(sql.sql_statement))
                {
                    // The statement text is passed as given to the repository, which reports
                    // failures through DidError; any value the call returns is not used.
                    await myRepository.ExecuteAsync(sql.sql_statement);

                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無SQL指令";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response echoes the submitted statement back as its model.
                    response.Model = sql;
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("執行失敗");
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


        // DELETE: api/Sql/5
        [HttpDelete]
        public async Task<SingleModelResponse<sqlViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SqlRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sqlViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<sqlViewModel>(true);
            // Unlike GetAsync and PatchAsync, this action adds the owner condition after the
            // permission check, inside the try.
            filter = filter.And(p => p.exec_table_seq == id);
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // An owner who names another user's row gets the same result here as for a missing
                // id.
                var model = await myRepository.SingleOrDefaultAsync(filter);

                if (model != null)
                {
                    await myRepository.DeleteAsync(model);
                    await myRepository.SaveAsync(String.Format("刪除{0}", id));
                    
                }
                else
                {
                    // A row that is not found counts as success with the message "查無資料" and a null
                    // Model, so deleting the same id twice gives two successful responses.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response carries the entity as it was loaded before deletion.
                    response.Model = model;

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
    }
}
