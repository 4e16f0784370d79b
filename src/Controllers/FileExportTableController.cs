/*
 * Web API controller that lists, reads, inserts, updates, patches and deletes
 * file_export_tableViewModel rows, and returns generated insert/update SQL text and a maximum exec
 * sequence for them. Single rows are identified by six values together: exec_file_seq, schemaname,
 * tablename, db_conn_id, parameter_column_group and src_export_type_key. Each action reads the
 * login user, builds a new FileExportTableRepository on the context the constructor created, and
 * checks permission (CanBatch for reads, CanEditBatch for writes). It then calls the repository
 * and copies the repository's DidError, ErrorMessage and Message into the response envelope.
 * Failures are reported in the response body with DidError set rather than as HTTP errors, and
 * most actions log the serialized response and close the repository before returning.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using System;
using System.Linq;
using LinqKit;
using System.Web.Http;
using System.Threading.Tasks;
using System.Web.Http.OData;
using System.Web.Http.Description;
using Newtonsoft.Json;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 檔案匯出指定來源設定
    /// </summary>
    [Authorize]
    public class FileExportTableController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it always holds the repository built for the
        /// current action, with that action's name passed in.
        /// </summary>
        private SBPBatchSettingData.Repository.FileExportTableRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds, so all of them share one context.
        /// </summary>
        private SBPBatchSettingData.Models.CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the top of each action before the repository is built,
        /// because the repository receives it in its constructor.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to every repository constructor together with the action name.
        /// </summary>
        private string repository_name = "FileExportTable";
        /// <summary>
        /// Copied into each response's Controller property and used as the controller name in every
        /// log entry.
        /// </summary>
        private string Controller = "FileExportTable";

        /// <summary>
        /// The only setup is creating the shared context; repositories are not built here because
        /// each one needs the action name and the login user.
        /// </summary>
        public FileExportTableController()
        {
            drarovioDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// 讀取清單
        /// </summary>
        /// <param name="keyword">關鍵字查詢</param>
        /// <param name="pageSize">每頁比數</param>
        /// <param name="pageNumber">第幾頁</param>
        /// <param name="order_type">排序</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<file_export_tableViewModel>> GetListsAsync(long exec_file_seq, 
            string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = false)
        {
            // Stamped into the response, the repository and every log entry for this call.
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExportTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new ListModelResponse<file_export_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Reading the list needs only CanBatch, while the write actions below ask for
                // CanEditBatch; on refusal the response is returned with DidError set and no query
                // is run.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging values are echoed back unchanged; the repository receives them as
                // they are and decides what zero means.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Two LinqKit builders are used: predicate holds the mandatory filter, and
                // predicate_search collects the keyword alternatives so they can be ORed together
                // and then ANDed in as one group.
                var predicate = PredicateBuilder.New<file_export_tableViewModel>(true);
                var predicate_search = PredicateBuilder.New<file_export_tableViewModel>(true);

                // The parent exec_file_seq filter is always applied, so a list never mixes rows
                // from different parent files.
                predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);
                // An empty or null keyword skips the search group entirely. For example, with
                // exec_file_seq 5 and keyword "abc" the filter becomes exec_file_seq == 5 AND
                // (schemaname, tablename, filename or src_export_type_key contains "abc").
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Because predicate_search was created by PredicateBuilder.New and not yet
                    // started, LinqKit makes this first Or replace the starting true value instead
                    // of ORing with it; otherwise the search group would match every row.
                    predicate_search = predicate_search.Or(p => p.schemaname.Contains(keyword));
                    predicate_search = predicate_search.Or(p => p.tablename.Contains(keyword));
                    predicate_search = predicate_search.Or(p => p.filename.Contains(keyword));
                    predicate_search = predicate_search.Or(p => p.src_export_type_key.Contains(keyword));
                    predicate = predicate.And(predicate_search);
                }

                // order_type is passed straight through; this controller does not say which
                // direction true means.
                response.Model = await myRepository.QueryAsync(pageSize,
                    pageNumber,
                    predicate,
                    order_type);

                // The repository reports failures through its DidError flag rather than by
                // throwing, so the flag has to be checked after every call.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count for the whole filter, while PageRows
                // counts only the rows in the returned page. For example, 25 matches with a page
                // size of 10 give "Total of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The total row count, not the page count, decides between the count message and
                // the no-data message, so a page past the end still reports the totals.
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
                // util.GetException turns the exception into the text sent back in ErrorMessage.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Successful calls are logged at Warn level with the full serialized response; error
            // paths have already logged at Error and closed the repository, so this block runs
            // once per call.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        /// <summary>
        /// 讀取單一筆資料
        /// </summary>
        /// <returns>Response</returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_export_tableViewModel>> GetAsync(long exec_file_seq, 
            string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExportTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // All six key values must match exactly; a null argument compares against null in the
            // expression. This predicate is built before the try block, ahead of the permission
            // check.
            var predicate = PredicateBuilder.New<file_export_tableViewModel>(true);
            predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            predicate = predicate.And(p => p.db_conn_id == db_conn_id);
            predicate = predicate.And(p => p.parameter_column_group == parameter_column_group);
            predicate = predicate.And(p => p.src_export_type_key == src_export_type_key);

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


                // SingleOrDefaultAsync yields null when nothing matches, and null is placed in
                // Model without raising an error.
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

                // The message depends on the repository's row count after the lookup rather than
                // on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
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

            // Same closing step as the list action: log at Warn and close only when no error path
            // has already done so.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Put修改
        /// </summary>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<file_export_tableViewModel>> UpdateAsync(long exec_file_seq, 
            string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key, file_export_tableViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before the permission check, so refused requests
            // are recorded as well.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileExportTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;



            // The key values from the request arguments overwrite whatever the body carried, so an
            // update always targets the addressed row and the body cannot move a row to a
            // different key.
            entity.exec_file_seq = exec_file_seq;
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.db_conn_id = db_conn_id;
            entity.parameter_column_group = parameter_column_group;
            entity.src_export_type_key = src_export_type_key;

            try
            {
                // Update, patch, insert and delete all require CanEditBatch, a separate permission
                // from the CanBatch used by the read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The whole entity is handed to the repository, so every field in the body
                // replaces the stored value, including fields the client left at their defaults;
                // PatchAsync is the variant that changes only the fields that were sent.
                myRepository.Update(entity);
                // The text passed to SaveAsync names the affected row. For example, exec_file_seq
                // 7, schema dbo, table orders, connection c1, group g1 and type k1 give
                // "更新7-dbo.orders-c1-g1-k1".
                await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key));

                // On success the response returns the entity as sent, with the route key values
                // applied, not a fresh read from the database.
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
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // The failure message repeats the six key values in the same layout as the save
                // text, followed by 失敗.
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
        /// Patch更新
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<file_export_tableViewModel>> PatchAsync(long exec_file_seq, 
            string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key, Delta<file_export_tableViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            // The Delta is serialized for the Info log before anything else happens, including the
            // permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileExportTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same six-part key filter is used twice: once to load the row to patch and again
            // to reread it for the response.
            var filter = PredicateBuilder.New<file_export_tableViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);
            filter = filter.And(p => p.src_export_type_key == src_export_type_key);

            file_export_tableViewModel item = null;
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

                // The row is loaded first because Delta can only apply its changed properties onto
                // an existing object.
                item = await myRepository.SingleOrDefaultAsync(filter);

                //資料存在
                if (item != null)
                {
                    // 逐筆更新異動
                    entity.Patch(item);
                    // After entity.Patch has copied only the properties present in the request
                    // onto the loaded item, the repository stores the merged item, so fields
                    // absent from the request keep their stored values.
                    myRepository.Update(item);
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key));
                }
                else
                {
                    // A missing row is turned into a repository error here so that the shared
                    // DidError check below reports it; Message keeps whatever value the repository
                    // already held.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response model is read again after saving instead of reusing item, so
                    // the client sees the row as it was stored.
                    response.Model =  await myRepository.SingleOrDefaultAsync(filter);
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
        /// 新增
        /// </summary>
        /// <param name="entity">新增資料</param>
        /// <returns>回傳Post新增資料</returns>
        [HttpPost]
        public async Task<SingleModelResponse<file_export_tableViewModel>> InsertAsync(file_export_tableViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            // The posted entity is logged before the permission check and before the null check
            // below.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileExportTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_tableViewModel>();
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

                // A null body, for example one that could not be bound to
                // file_export_tableViewModel, is reported as an error and nothing is inserted.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save text carries only exec_file_seq. For example, a row with
                    // exec_file_seq 7 saves as "新增7", regardless of its other key fields.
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
                    response.Message = myRepository.Message;
                    // The posted entity is returned as the model, so any values set while saving
                    // appear only if the repository writes them back onto this same object.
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
        /// 刪除
        /// </summary>
        /// <returns>回傳Response status</returns>
        [HttpDelete]
        public async Task<SingleModelResponse<file_export_tableViewModel>> DeleteAsync(long exec_file_seq, 
            string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExportTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var predicate = PredicateBuilder.New<file_export_tableViewModel>(true);
            predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            predicate = predicate.And(p => p.db_conn_id == db_conn_id);
            predicate = predicate.And(p => p.parameter_column_group == parameter_column_group);
            predicate = predicate.And(p => p.src_export_type_key == src_export_type_key);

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

                // The row is looked up first so that only an existing row is deleted and the
                // deleted row can be returned.
                file_export_tableViewModel model = await myRepository.SingleOrDefaultAsync(predicate);

                //延續下個動作
                if (model != null)
                {
                    await myRepository.DeleteAsync(model);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}.{2}-{3}-{4}-{5}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key));
                }
                else
                {
                    // Deleting a row that does not exist is treated as success: DidError stays
                    // false, Message becomes 查無資料 and Model is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success Model holds the row as it was read before deletion, or null when
                    // nothing matched.
                    response.Model = model;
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
        /// 取得insert sql
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="db_conn_id"></param>
        /// <param name="parameter_column_group"></param>
        /// <param name="src_export_type_key"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileExportTable/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq, 
            string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            string action = "getInsertSQLAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileExportTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // This action and getUpdateSQLAsync have no try/catch, so an exception thrown by the
            // repository leaves through the Web API pipeline instead of being wrapped in the
            // response.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository builds the SQL text from the six key values, and the text is returned
            // in Model.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key);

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

            // This block closes the repository only on success, because the error branch above has
            // already logged and closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 回傳Update資訊
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="db_conn_id"></param>
        /// <param name="parameter_column_group"></param>
        /// <param name="src_export_type_key"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileExportTable/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq, 
            string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportTableRepository(drarovioDbContext, loginUserName, repository_name, action);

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

            // Same flow as getInsertSQLAsync, but the repository produces the update statement for
            // the row with these six key values.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group, src_export_type_key);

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

        /// <summary>
        /// 取得max_exec_seq
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileExportTable/get_max_exec_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_seq(long exec_file_seq)
        {

            loginUserName = GetLoginUserName();
            // The action name is passed as a literal here because this method has no action
            // variable.
            myRepository = new FileExportTableRepository(drarovioDbContext, loginUserName, repository_name, "get_max_exec_seq");

            // Unlike the other actions, this response does not have its Controller and Action set.
            var response = new SingleModelResponse<long>();

            // On refusal the response is returned without a log entry and without calling Close.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }

            // The repository works out the maximum exec sequence for this exec_file_seq and
            // returns it as a long; on failure Model keeps whatever value the repository returned.
            response.Model = await myRepository.Get_max_exec_seq(exec_file_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On error the repository's ErrorMessage is used for both ErrorMessage and
                // Message, where the other actions use the repository's Message.
                response.Message = myRepository.ErrorMessage;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            return response;
        }

    }
}
