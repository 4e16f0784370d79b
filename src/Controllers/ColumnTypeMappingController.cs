/*
 * Exposes HTTP endpoints over column_type_mapping rows: a paged keyword search, a lookup by
 * columnname, full update, partial patch, insert, delete, and two endpoints that return SQL text
 * built by the repository. Each action reads the login user name, builds a new
 * ColumnTypeMappingRepository on the context shared by the controller instance, and checks a
 * permission (CanTable for reads, CanEditTable for writes). It then calls the repository and
 * copies its DidError, ErrorMessage and Message into a response envelope. Failures are logged at
 * Error level and successes at Warn level. On the paths shown, the repository is closed once
 * before the action returns.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using LinqKit;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using Newtonsoft.Json;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// column_type_mapping 資料表 api
    /// </summary>
    [Authorize]
    public class ColumnTypeMappingController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of each action. It is built with that action's name, so its
        /// messages and state belong to the current call only. The permission, error and success
        /// paths each close it once.
        /// </summary>
        private ColumnTypeMappingRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this instance builds, so
        /// all actions of one controller instance share the same context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from the base controller at the start of each action, then handed to the
        /// repository constructor.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to each repository constructor as its repository name.
        /// </summary>
        private string repository_name = "ColumnTypeMapping";

        /// <summary>
        /// Copied into each response's Controller property and passed to every WriteNLog call, so
        /// log entries and responses name the same controller.
        /// </summary>
        private string Controller = "ColumnTypeMapping";

        /// <summary>
        /// Only the context is created here. The repository is built inside each action because it
        /// needs the login user name and the action name.
        /// </summary>
        public ColumnTypeMappingController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 分頁查詢
        /// </summary>
        /// <param name="keyword">欄位名稱</param>
        /// <param name="pageSize">每頁顯示数量</param>
        /// <param name="pageNumber">頁码</param>
        /// <param name="order_type">排序方式 true->asc,flalse->desc.</param>
        /// <returns></returns>


        [HttpGet]
        public async Task<ListModelResponse<column_type_mappingViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // Used for response.Action, the repository constructor and every log entry, so all
            // three can be matched to this endpoint.
            string action = "GetListsAsync";
            loginUserName = base.GetLoginUserName();
            myRepository = new ColumnTypeMappingRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new ListModelResponse<column_type_mappingViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {

                // The read permission is checked before any query. On refusal, the error response
                // is logged and the repository closed before the early return, so the success
                // block at the end is never reached.
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }




                // The paging values are echoed back unchanged. With the zero defaults, QueryAsync
                // decides how a page size or page number of 0 is treated.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                //查詢條件設定
                var filter = PredicateBuilder.New<column_type_mappingViewModel>(true);

                var filter_orders = PredicateBuilder.New<column_type_mappingViewModel>(true);

                //依關鍵字查詢
                if (!string.IsNullOrEmpty(keyword))
                {
                    // With LinqKit, the first Or on a predicate started with true replaces that
                    // starter instead of OR-ing with it. For keyword "int", a row matches if
                    // columnname, column_type_key or column_type contains "int". With an empty
                    // keyword, the filter stays true and every row matches.
                    filter = filter.Or(p => p.columnname.Contains(keyword));
                    filter = filter.Or(p => p.column_type_key.Contains(keyword));
                    filter = filter.Or(p => p.column_type.Contains(keyword));

                }

                // order_type is passed straight through; by the parameter docs, true sorts
                // ascending and false descending. The repository reports failure through its
                // DidError flag rather than by throwing, so the flag is checked right after the
                // call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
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
                // the rows returned for this page. For example, 23 matches with 3 rows on the page
                // give the message "Total of records: 23,current of records:3".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // Reads the count from the repository again instead of using response.TotalRows. A
                // count of zero only changes the message; DidError stays false, so an empty search
                // is still a success.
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
                // Any exception becomes an error response with the text from util.GetException,
                // and the repository is closed here. Because DidError is now true, the final block
                // is skipped and Close is not repeated.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            // Only a response without error reaches this point. The whole serialized response is
            // logged at Warn level and the repository closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }
            return response;
        }

        /// <summary>
        /// 依欄位取得查詢
        /// </summary>
        /// <param name="id">欄位名稱</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<column_type_mappingViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";
            loginUserName = base.GetLoginUserName();
            myRepository = new ColumnTypeMappingRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<column_type_mappingViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // Built before the try block. The predicate is an exact match of columnname against
            // the route id, with no partial matching.
            var filter = PredicateBuilder.New<column_type_mappingViewModel>(true);
            filter = filter.And(p => p.columnname == id);
            try
            {

                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Model is null when no row matches. The status message below is chosen from the
                // repository's row count, not from whether Model is null.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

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
                    // Set explicitly so a successful lookup always reports no error and an empty
                    // error message.
                    response.DidError = false;
                    response.ErrorMessage = "";
                }

                // A positive count gives the success message with the id; otherwise the no-data
                // message with the id is used. Both keep DidError false.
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
        /// 更新資料集
        /// </summary>
        /// <param name="id">欄位名稱</param> 
        /// <param name="entity"></param>
        /// <returns></returns>
        /// Put /api/ColumnTypeMapping/TestId
        [HttpPut]
        public async Task<SingleModelResponse<column_type_mappingViewModel>> UpdateAsync(string id, column_type_mappingViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = base.GetLoginUserName();

            // The request body is logged at Info level before the permission check, so bodies of
            // refused requests also appear in the log.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ColumnTypeMappingRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<column_type_mappingViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The route id overwrites columnname in the body, so the URL decides which row is
            // updated. For example, PUT /api/ColumnTypeMapping/TestId with a body columnname of
            // "Other" updates TestId. A null body throws here, before the try block.
            entity.columnname = id;
            try
            {
                // Write actions need the edit permission rather than the read permission used by
                // the query endpoints.
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                // Update marks the entity and SaveAsync commits it, with the save message naming
                // the id. Errors from either step surface only through myRepository.DidError,
                // which is checked next.
                myRepository.Update(entity);
                await myRepository.SaveAsync(String.Format("更新{0}", id));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response returns the entity as it was sent (with the route id applied);
                    // it is not read back from the database.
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
        /// 部分更新資料集
        /// </summary>
        /// <param name="id">欄位名稱</param>
        /// <param name="entity"></param> 
        /// <returns></returns>
        /// PATCH /api/ColumnTypeMapping/TestId
        [HttpPatch]
        public async Task<SingleModelResponse<column_type_mappingViewModel>> PatchAsync(string id, System.Web.Http.OData.Delta<column_type_mappingViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = base.GetLoginUserName();

            // The Delta is logged before the permission check, so refused patch requests are
            // logged too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ColumnTypeMappingRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<column_type_mappingViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            
            var filter = PredicateBuilder.New<column_type_mappingViewModel>(true);

            // This same predicate is used twice: to load the row before patching and to read it
            // back after saving.
            filter = filter.And(p => p.columnname == id);
            // Declared outside the try so the loaded row stays in scope across the patch, update
            // and save steps.
            column_type_mappingViewModel p_object = null;
            try
            {

                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // The current row is loaded first. Delta.Patch then copies onto it only the
                // properties the client actually sent, and the whole merged object is passed to
                // Update. A PATCH that sends only column_type therefore leaves the other fields as
                // stored.
                p_object = await myRepository.SingleOrDefaultAsync(filter);
                if (p_object != null)
                {
                    entity.Patch(p_object);
                    myRepository.Update(p_object);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is recorded on the repository's own error fields. The shared
                    // DidError check below then builds the error response the same way as for a
                    // failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving, so the returned Model reflects what the
                    // repository now holds rather than the in-memory merged object.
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
        /// 新增資料
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        /// POST /api/ColumnTypeMapping
        [HttpPost]
        public async Task<SingleModelResponse<column_type_mappingViewModel>> InsertAsync(column_type_mappingViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = base.GetLoginUserName();

            // The incoming entity is logged at Info level before any check, including for requests
            // that are later refused.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ColumnTypeMappingRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<column_type_mappingViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // A null body skips the insert and is turned into an error through the
                // repository's flags, so the shared branch below returns it as a failed request.
                if (entity != null)
                {

                    myRepository.Insert(entity);
                    // The save message includes the new row's columnname, which is reported back
                    // as response.Message on success.
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.columnname));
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
                    // The posted entity is returned as the Model; it is not reloaded after saving.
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
        /// 刪除資料
        /// </summary>
        /// <param name="id">欄位名稱</param> 
        /// <returns></returns>
        /// DELETE /api/ColumnTypeMapping/TestId
        [HttpDelete]
        public async Task<SingleModelResponse<column_type_mappingViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";
            loginUserName = base.GetLoginUserName();
            // The repository is created before the permission check, so it has to be closed on the
            // refusal path as well.
            myRepository = new ColumnTypeMappingRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<column_type_mappingViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<column_type_mappingViewModel>(true);
            filter = filter.And(p => p.columnname == id);
            try
            {

                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                // The row is looked up first, so deletion acts on the loaded entity. That same
                // entity is returned as the response Model.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(String.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is not treated as an error. DidError stays false with a
                    // no-data message, so deleting the same id twice returns success both times,
                    // the second time with a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // Unlike the other actions, the success path copies the repository's
                    // ErrorMessage instead of clearing it.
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

        #region 其他自訂 action

        #region 產生 insert sql
        /// <summary>
        /// 依 欄位名稱 產出 insert sql
        /// </summary>
        /// <param name="columnname">欄位名稱</param> 
        /// <returns></returns>
        [HttpGet]
        [Route("api/ColumnTypeMapping/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string columnname)
        {
            // Reached through the attribute route api/ColumnTypeMapping/get_insert_sql, with
            // columnname taken from the query string.
            string action = "getInsertSQLAsync";
            loginUserName = base.GetLoginUserName();
            myRepository = new ColumnTypeMappingRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;

            // The permission check here sits outside any try block. Generating SQL text needs only
            // the read permission, not the edit permission.
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            // The repository returns the SQL text for the given columnname as the Model. No try
            // block surrounds this call, so an exception leaves the action without being placed in
            // the response.
            response.Model = await myRepository.Get_insert_sqlAsync(columnname);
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
                // On success, the repository's message is passed through and the error fields are
                // cleared explicitly.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }


            // This is reached only after the else branch above, so the success path logs at Warn
            // level and closes the repository exactly once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }


            return response;

        }
        #endregion

        #region 產生 update sql
        /// <summary>
        /// 依 欄位名稱 產出 update sql
        /// </summary>
        /// <param name="columnname">欄位名稱</param> 
        /// <returns></returns>
        [HttpGet]
        [Route("api/ColumnTypeMapping/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string columnname)
        {
            // Reached through the attribute route api/ColumnTypeMapping/get_update_sql; it follows
            // the same steps as the insert-SQL endpoint, only with Get_update_sqlAsync.
            string action = "getUpdateSQLAsync";
            loginUserName = base.GetLoginUserName();
            myRepository = new ColumnTypeMappingRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;

            // The read permission is enough here, the same as for the insert-SQL endpoint.
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            // The update SQL text for columnname comes from the repository. As with the insert
            // variant, an exception thrown here propagates out of the action instead of becoming
            // an error response.
            response.Model = await myRepository.Get_update_sqlAsync(columnname);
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


            // Error responses have already closed the repository in the branch above, so only the
            // success path logs and closes here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }


            return response;
        }
        #endregion


        #endregion
    }
}
