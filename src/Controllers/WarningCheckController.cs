/*
 * Exposes CRUD and script endpoints over warning_check rows, each identified by the four-part key
 * schemaname, tablename, columnname and check_key. Every action follows the same sequence: read
 * the login user, build a fresh WarningCheckRepository over the controller's shared
 * CommSBPEntities context, check the caller's rights through Auth, call the repository, then copy
 * its DidError, ErrorMessage and Message into a response envelope. Reads and script generation
 * require Auth.CanBatch. Insert, update, patch and delete require Auth.CanEditBatch. Failures are
 * logged at Error level and successes at Warn level, and the repository is closed on each handled
 * path before the response returns.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// [Authorize] limits all actions to authenticated callers. The finer batch rights are checked
    /// inside each action through Auth.
    /// </summary>
    [Authorize]
    public class WarningCheckController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it refers to the repository built for the
        /// action currently running. The Close calls below act on that instance.
        /// </summary>
        private WarningCheckRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to every repository the actions build,
        /// so those repositories share one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed into the
        /// repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each repository constructor together with the current action name.
        /// </summary>
        private string repository_name = "WarningCheck";
        /// <summary>
        /// Copied into every response's Controller field and used as the controller name in log
        /// entries. The leading space is part of the value as written.
        /// </summary>
        private string Controller = " WarningCheck";

        /// <summary>
        /// Only the database context is created here. Repositories are built per action because
        /// their constructor takes the action name and the current login user.
        /// </summary>
        public WarningCheckController()
            : base()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns a page of warning_check rows filtered by exact schema, table and column values
        /// plus an optional keyword, and reports total and page row counts. The paging values are
        /// echoed into the response and passed unchanged to QueryAsync, and order_type is forwarded
        /// there as well.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<warning_checkViewModel>> GetListsAsync(string schemaname = "", string tablename = "", string columnname = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new WarningCheckRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<warning_checkViewModel> response = new ListModelResponse<warning_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Read access needs CanBatch. Without it, the response carries an error, the
                // repository is closed and no query runs.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;


                // Both predicates start as always-true, so with no filters QueryAsync receives a
                // predicate that matches every row.
                ExpressionStarter<warning_checkViewModel> predTotalRow = PredicateBuilder.New<warning_checkViewModel>(true);

                // In LinqKit's ExpressionStarter, the first Or replaces the true default instead
                // of being OR-ed with it. The keyword clause therefore becomes tablename OR
                // columnname OR check_key containing the keyword.
                ExpressionStarter<warning_checkViewModel> predKeyWord = PredicateBuilder.New<warning_checkViewModel>(true);

                if (!string.IsNullOrEmpty(keyword))
                {
                    // A keyword of exactly two dot-separated parts is read as schema.table. For
                    // "dbo.orders", schemaname becomes "dbo", tablename becomes "orders" and the
                    // keyword is cleared, overriding any schemaname or tablename arguments.
                    // "a.b.c" splits into three parts and stays a plain substring keyword.
                    string[] keywords = keyword.Split('.');
                    if (keywords.Length == 2)
                    {
                        schemaname = keywords[0];
                        tablename = keywords[1];
                        keyword = "";
                    }
                }
                if (!string.IsNullOrEmpty(schemaname))
                {
                    // Each non-empty filter is AND-ed on as an exact match. Empty or null
                    // arguments add no condition.
                    predTotalRow = predTotalRow.And(p => p.schemaname == schemaname);
                }

                if (!string.IsNullOrEmpty(tablename))
                {
                    predTotalRow = predTotalRow.And(p => p.tablename == tablename);
                }

                if (!string.IsNullOrEmpty(columnname))
                {
                    predTotalRow = predTotalRow.And(p => p.columnname == columnname);
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    // The keyword search covers tablename, columnname and check_key but not
                    // schemaname. The whole OR group is AND-ed onto the exact-match filters.
                    predKeyWord = predKeyWord.Or(p => p.tablename.Contains(keyword));
                    predKeyWord = predKeyWord.Or(p => p.columnname.Contains(keyword));
                    predKeyWord = predKeyWord.Or(p => p.check_key.Contains(keyword));
                    predTotalRow = predTotalRow.And(predKeyWord);
                }
                // The repository reports failure through its DidError, ErrorMessage and Message
                // properties, so these are checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predTotalRow, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count for the whole filter, and PageRows
                // from the rows actually returned. If the repository reports 25 and returns 10
                // rows, the message reads "Total of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count<warning_checkViewModel>();
                // When nothing matches, the no-data message is set but DidError stays false.
                // Control falls through to APIEnd, where it is logged and closed like the success
                // branch.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    goto APIEnd;
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response carrying the text from
                // util.GetException. The repository is closed here because DidError now keeps the
                // APIEnd block from closing it.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

        // Shared exit: only responses without an error reach this log and Close, so paths that
        // already closed the repository do not close it again.
        APIEnd:
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Fetches one row by its full four-part key and reports through the message whether it was
        /// found.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<warning_checkViewModel>> GetAsync(string schemaname, string tablename, string columnname, string check_key)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new WarningCheckRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<warning_checkViewModel> response = new SingleModelResponse<warning_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The predicate is built before the try block and AND-s equality on all four key
            // columns.
            var pred = PredicateBuilder.New<warning_checkViewModel>(true);
            pred = pred.And(p => p.schemaname == schemaname);
            pred = pred.And(p => p.tablename == tablename);
            pred = pred.And(p => p.columnname == columnname);
            pred = pred.And(p => p.check_key == check_key);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing row is reported through the message below, not by setting DidError.
                response.Model = await myRepository.SingleOrDefaultAsync(pred);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";
                // Whether a row was found is read from the repository's GetTotalRows after the
                // call, not from Model. For the key dbo, orders, amount, k1, the message embeds
                // "dbo.orders.amount-k1".
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}.{1}.{2}-{3}成功", schemaname, tablename, columnname, check_key);
                    goto APIEnd;
                }
                else
                {
                    response.Message = string.Format("查詢{0}.{1}.{2}-{3}無資料", schemaname, tablename, columnname, check_key);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

        APIEnd:
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Replaces a row with the request body, using the four key arguments as the row's key.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<warning_checkViewModel>> UpdateAsync(string schemaname, string tablename, string columnname, string check_key, [FromBody] warning_checkViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the repository is built or rights
            // are checked.
            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new WarningCheckRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<warning_checkViewModel> response = new SingleModelResponse<warning_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The key arguments overwrite the key fields of the body, so the row updated is the
            // one named by the arguments, whatever key the body carried.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;
            entity.check_key = check_key;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update marks the entity in the repository and SaveAsync writes it. The formatted
                // text passed to SaveAsync names the operation and the key in
                // schema.table.column-check_key form.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}-{3}", schemaname, tablename, columnname, check_key));

                // On success, the response returns the request body as sent, not a re-read of the
                // row, along with the repository's messages.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                    goto APIEnd;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }


            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}.{1}.{2}-{3}失敗", schemaname, tablename, columnname, check_key);
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

        APIEnd:
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Applies a partial update in which only the properties carried by the OData Delta are
        /// copied onto the stored row.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<warning_checkViewModel>> PatchAsync(string schemaname, string tablename, string columnname, string check_key, Delta<warning_checkViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new WarningCheckRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<warning_checkViewModel> response = new SingleModelResponse<warning_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same four-column key filter as GetAsync, used twice: once to load the row to
            // patch and once to re-read it after saving.
            var filter = PredicateBuilder.New<warning_checkViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);
            filter = filter.And(p => p.check_key == check_key);
            warning_checkViewModel recordToPatch = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is loaded first so that properties absent from the request keep their
                // stored values.
                recordToPatch = await myRepository.SingleOrDefaultAsync(filter);
                if (recordToPatch != null)
                {
                    // Delta.Patch copies the changed properties onto the loaded row. The whole row
                    // is then marked for update and saved.
                    entity.Patch(recordToPatch);
                    myRepository.Update(recordToPatch);
                    await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}-{3}", schemaname, tablename, columnname, check_key));
                }
                else
                {
                    // A missing row is flagged on the repository itself, so the shared DidError
                    // check below handles it like a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The model returned is read back through the repository after the save
                    // instead of being taken from the patched object.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                    goto APIEnd;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

        APIEnd:
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Adds a new row from the request body, which supplies all four key values.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<warning_checkViewModel>> InsertAsync([FromBody] warning_checkViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new WarningCheckRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<warning_checkViewModel> response = new SingleModelResponse<warning_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is recorded as a repository error. The shared DidError check then
                // turns it into an error response without calling InsertAsync or SaveAsync.
                if (entity != null)
                {
                    // The key values are read into locals to build the description passed to
                    // SaveAsync.
                    string schemaname = entity.schemaname;
                    string tablename = entity.tablename;
                    string columnname = entity.columnname;
                    string check_key = entity.check_key;
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}.{1}.{2}-{3}", schemaname, tablename, columnname, check_key));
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
                    // The response echoes the entity that was passed to InsertAsync.
                    response.Model = entity;
                    goto APIEnd;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
               
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

        APIEnd:
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Removes a row by its four-part key. A key with no matching row still yields a non-error
        /// response.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<warning_checkViewModel>> DeleteAsync(string schemaname, string tablename, string columnname, string check_key)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new WarningCheckRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<warning_checkViewModel> response = new SingleModelResponse<warning_checkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var pred = PredicateBuilder.New<warning_checkViewModel>(true);
            pred = pred.And(p => p.schemaname == schemaname);
            pred = pred.And(p => p.tablename == tablename);
            pred = pred.And(p => p.columnname == columnname);
            pred = pred.And(p => p.check_key == check_key);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The row must be loaded first, because DeleteAsync takes the entity rather than
                // the key.
                var entity = await myRepository.SingleOrDefaultAsync(pred);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}.{1}.{2}-{3}", schemaname, tablename, columnname, check_key));
                }
                else
                {
                    // A missing row sets only a message and keeps DidError false. The response
                    // then reports success with a null Model, and no delete or save runs.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                    goto APIEnd;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

        APIEnd:
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Returns the string built by Get_insert_sqlAsync for the given key under a fixed route.
        /// Only the read right CanBatch is needed.
        /// </summary>
        [HttpGet]
        [Route("api/WarningCheck/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string schemaname, string tablename, string columnname, string check_key)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new WarningCheckRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Model is filled before the repository's error flag is read, and the DidError check
            // then decides how the response is flagged.
            response.Model = await myRepository.Get_insert_sqlAsync(schemaname,tablename, columnname, check_key);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                // On success, ErrorMessage is cleared and the repository's Message is passed
                // through.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;

            }

            // Error paths have already closed the repository, so this block runs only for success.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Mirrors getInsertSQLAsync, returning the string from Get_update_sqlAsync under its own
        /// fixed route.
        /// </summary>
        [HttpGet]
        [Route("api/WarningCheck/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string schemaname, string tablename, string columnname, string check_key)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new WarningCheckRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The string is placed into the response as the repository returns it, and the
            // repository's DidError decides between the error and success branches below.
            response.Model = await myRepository.Get_update_sqlAsync(schemaname, tablename, columnname, check_key);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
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
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }

}
