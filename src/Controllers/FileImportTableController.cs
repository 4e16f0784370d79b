/*
 * Exposes Web API endpoints that list, read, update, patch, insert and delete rows of the
 * file_import_table, plus three endpoints that return values the repository builds for one row. A
 * single row is identified by five values: exec_file_seq, schemaname, tablename, db_conn_id and
 * parameter_column_group. Most actions follow the same sequence: read the login user name, create
 * a fresh FileImportTableRepository over the controller's shared context, and stamp the response
 * with Controller and Action. They then check the Auth permission, call the repository, and copy
 * its DidError, ErrorMessage and Message into the response. Finally they log the serialized
 * response through WriteNLog and close the repository. Reads require Auth.CanBatch and writes
 * require Auth.CanEditBatch.
 */
using System;
using System.CodeDom;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

using LinqKit;

using Newtonsoft.Json;

using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;


using SBPUTIL;

using LandeTo.Responses;

namespace LandeTo.Controllers
{
    /// <see cref="FileImportTableRepository"/>和 <see cref="CommSBPEntities"/>分別負責資料庫操作

    [Authorize]
    public class FileImportTableController : BaseApiController
    {
        #region 共用變數
        /// <summary>
        /// Replaced at the start of every action. Besides doing the data work, it carries the error
        /// state (DidError, ErrorMessage, Message) that each action reads after a repository call.
        /// Actions also set that state themselves to steer the shared success/error branch.
        /// </summary>
        private SBPBatchSettingData.Repository.FileImportTableRepository myRepository;
        /// <summary>
        /// Created once per controller instance in the constructor and handed to every repository
        /// this instance creates, so all actions on the instance work against the same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the repository
        /// constructor together with the action name.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed as the third repository constructor argument in every action.
        /// </summary>
        string repository_name = "FileImportTable";
        /// <summary>
        /// Copied into response.Controller and passed as the category argument of every WriteNLog
        /// call.
        /// </summary>
        string Controller = "FileImportTable";
        #endregion
        #region 共用函數
        //建構時，產生sbpDBContext
        public FileImportTableController()
        {
            // The context must exist before any action runs, because each action passes it to a
            // new repository without checking for null.
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }
        #endregion

        #region MyRegion
        /// <summary>
        /// 查詢輸入資料檔與資料表關係檔[file_import_table]並分頁
        /// </summary>
        /// <param name="exec_file_seq">資料來源Sequence，也是指[file_import_table].[exec_file_seq],型別：long</param>
        /// <param name="keyword">查詢條件(資料庫內所有欄位，不分欄位and or 查詢，即各欄位字串接起來查詢有符合即撈出該筆資料，型別：string
        ///  可為空白)。可為空白</param>
        /// <param name="pageSize">每頁顯示幾筆資料，型別：int</param>
        /// <param name="pageNumber">指定要看第幾頁，型別：int</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.file_import_tableViewModel>> GetListsAsync(long exec_file_seq, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = false)
        {
            // Used as response.Action, passed to the repository constructor and written with every
            // log entry, so the three stay consistent for this endpoint.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // Created before the try block, so the permission check, the error branches and the
            // catch block can all call Close on it.
            myRepository = new SBPBatchSettingData.Repository.FileImportTableRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<file_import_tableViewModel> response = new ListModelResponse<file_import_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Listing is a read, so CanBatch is enough. On refusal, the response is logged at
                // Error level and returned without querying.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // The requested paging values are echoed back unchanged; the repository decides
                // how a page size or number of 0 is handled.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both predicates start from LinqKit's "true" starter. When the first And or Or is
                // applied, the starter's default is replaced by that term, so the OR group below
                // is not OR-ed with true and the filter keeps its meaning.
                var filter = PredicateBuilder.New<file_import_tableViewModel>(true);
                var filterInOr = PredicateBuilder.New<file_import_tableViewModel>(true);

                // The list is always restricted to one exec_file_seq, whatever keyword is given.
                filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                
                // The keyword group is only added when a keyword is present; an empty or null
                // keyword returns every row of the exec_file_seq.
                if (!String.IsNullOrEmpty(keyword))
                {
                    // Matches the keyword as a substring in any of four text columns. For keyword
                    // "abc" and exec_file_seq 7, the final filter is exec_file_seq == 7 &&
                    // (schemaname contains "abc" || tablename contains "abc" || sheetname contains
                    // "abc" || sp_name contains "abc").
                    filterInOr = filterInOr.Or(p => p.schemaname.Contains(keyword));
                    filterInOr = filterInOr.Or(p => p.tablename.Contains(keyword));
                    filterInOr = filterInOr.Or(p => p.sheetname.Contains(keyword));
                    filterInOr = filterInOr.Or(p => p.sp_name.Contains(keyword));
                    filter = filter.And(filterInOr);
                }

                // order_type is passed through unchanged; the repository decides how it affects
                // sorting.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                // The repository reports failures through DidError rather than by throwing, so
                // this check is what turns a failed query into an error response. Close is called
                // here because the success-path Close at the end is skipped once DidError is set.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // TotalRows is read from the repository's counter, while PageRows counts the rows
                // actually returned. For example, 25 matching rows with 10 on this page give the
                // message "Total of records: 25,current of records:10".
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
                // Any exception thrown inside the try block becomes an error response with the
                // text from util.GetException. Because DidError is now true, the final success
                // block does not close the repository a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                // Successful calls are logged at Warn level with the full serialized response, and
                // the repository is closed here. Every path through the method therefore reaches
                // Close exactly once.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// 查詢輸入資料檔與資料表關係檔[file_import_table]
        /// </summary>
        /// <param name="exec_file_seq">資料來源Sequence，也是指[file_import_table].[exec_file_seq],型別：long</param>
        /// <param name="schemaname">Schemaname是指[file_import_table].[schemaname]之欄位內容,型別：string</param>
        /// <param name="tablename">Tablename是指[file_import_table].[tablename]之欄位內容,型別：string</param>
        /// <param name="db_conn_id">Db_conn_id是指[file_import_table].[db_conn_id]之欄位內容,型別：string</param>
        /// <param name="parameter_column_group">Parameter_column_group是指[file_import_table].[parameter_column_group]之欄位內容,型別：string</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_import_tableViewModel>> GetAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileImportTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_import_tableViewModel> response = new SingleModelResponse<file_import_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // All five key columns are compared by equality, so the filter matches at most the
            // single row named by the parameters.
            var filter = PredicateBuilder.New<file_import_tableViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);

            try
            {
                // Reading one row needs only CanBatch.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // SingleOrDefaultAsync leaves Model null when no row matches. That case is not
                // treated as an error; only the Message changes below.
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

                response.DidError = false;
                response.ErrorMessage = "";
                // Chooses between "查詢成功" and "查詢無資料" using the same GetTotalRows counter the list
                // action reads, not by testing whether Model is null.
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

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        /// <summary>
        /// 輸入[file_import_table]之資訊進行更新
        /// </summary>
        /// <param name="exec_file_seq">資料來源Sequence，也是指[file_import_table].[exec_file_seq],型別：long</param>
        /// <param name="schemaname">Schemaname是指[file_import_table].[schemaname]之欄位內容,型別：string</param>
        /// <param name="tablename">Tablename是指[file_import_table].[tablename]之欄位內容,型別：string</param>
        /// <param name="db_conn_id">Db_conn_id是指[file_import_table].[db_conn_id]之欄位內容,型別：string</param>
        /// <param name="parameter_column_group">Parameter_column_group是指[file_import_table].[parameter_column_group]之欄位內容,型別：string</param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<file_import_tableViewModel>> UpdateAsync(long exec_file_seq,
            string schemaname, string tablename, string db_conn_id, string parameter_column_group, file_import_tableViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the repository exists or permission
            // is checked, so refused requests are also recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileImportTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_import_tableViewModel> response = new SingleModelResponse<file_import_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Overwrites the body's key fields with the query values. The entity handed to Update
            // therefore carries the key named by the parameters, not whatever key values the body
            // contained.
            entity.exec_file_seq = exec_file_seq;
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.db_conn_id = db_conn_id;
            entity.parameter_column_group = parameter_column_group;

            try
            {
                // Updating is a write, so it requires CanEditBatch, which is a different check
                // from the one used by the read actions.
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
                // The save description joins the key values. For example, exec_file_seq 5, schema
                // "dbo", table "T", connection "c1" and group "g" give "更新5-dbo.T-c1-g".
                await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as sent (with its key fields replaced)
                    // rather than re-reading the stored row.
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
                response.Message = string.Format("更新{0}-{1}.{2}-{3}-{4}失敗", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group);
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
        /// Applies a partial update. Delta&lt;T&gt; from Web API OData records only the properties
        /// present in the request body, and Patch copies just those onto the stored row. Every
        /// other column keeps its current value.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_import_tableViewModel>> PatchAsync(long exec_file_seq,
            string schemaname, string tablename, string db_conn_id, string parameter_column_group, Delta<file_import_tableViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The delta object is serialized for the Info log before permission is checked, as in
            // the other write actions.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileImportTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_import_tableViewModel> response = new SingleModelResponse<file_import_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The five-column equality filter is used twice: to find the row to patch and, after
            // saving, to read it back for the response.
            var filter = PredicateBuilder.New<file_import_tableViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);

            file_import_tableViewModel dbi = null;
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

                // The current row must be loaded first, because Patch needs an existing object to
                // copy the changed properties onto.
                dbi = await myRepository.SingleOrDefaultAsync(filter);
                if (dbi != null)
                {
                    entity.Patch(dbi);
                    myRepository.Update(dbi);
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group));
                }
                else
                {
                    // A missing row is turned into an error on the repository itself, so the
                    // shared branch below reports it with "查無資料異常" just like a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is re-queried after the save, so the client receives the stored row
                    // with all columns rather than only the properties it sent.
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
                // On an exception the message is the generic "更新失敗" rather than the key-specific
                // text used by UpdateAsync.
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
        /// 輸入[file_import_table]之資訊進行新增
        /// </summary>
        /// <param name="entity">[file_import_table]，型別[file_import_tableViewModel]，輸入格式Refreence範例</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<file_import_tableViewModel>> InsertAsync(file_import_tableViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileImportTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_import_tableViewModel> response = new SingleModelResponse<file_import_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Inserting requires CanEditBatch.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // A request whose body cannot be bound arrives as null. That case is reported as
                // an error with "查無資料來源資料" instead of reaching InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save description contains only exec_file_seq, for example "新增5", unlike
                    // update and delete, which use all five key values.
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
                    // The posted entity object itself is returned as the Model; no re-read is done
                    // after the insert.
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
                response.DidError =true;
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
        /// 輸入[file_import_table]之部分資訊執行刪除，如果找到進行刪除，如果沒找到顯示查無資料
        /// </summary>
        /// <param name="exec_file_seq">資料來源Sequence，也是指[file_import_table].[exec_file_seq],型別：long</param>
        /// <param name="schemaname">Schemaname是指[file_import_table].[schemaname]之欄位內容,型別：string</param>
        /// <param name="tablename">Tablename是指[file_import_table].[tablename]之欄位內容,型別：string</param>
        /// <param name="db_conn_id">Db_conn_id是指[file_import_table].[db_conn_id]之欄位內容,型別：string</param>
        /// <param name="parameter_column_group">Parameter_column_group是指[file_import_table].[parameter_column_group]之欄位內容,型別：string</param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<file_import_tableViewModel>> DeleteAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileImportTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_import_tableViewModel> response = new SingleModelResponse<file_import_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Deletion targets only the one row matched on all five key columns.
            var filter = PredicateBuilder.New<file_import_tableViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);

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

                // The row is read first so that only an existing row is passed to DeleteAsync, and
                // so it can be returned in the response.
                var dbi = await myRepository.SingleOrDefaultAsync(filter);
                if (dbi != null)
                {
                    await myRepository.DeleteAsync(dbi);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}.{2}-{3}-{4}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group));
                }
                else
                {
                    // A missing row is not an error here. The response reports success with the
                    // message "查無資料" and a null Model. This differs from PatchAsync, which treats
                    // a missing row as an error.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the Model is the row as it was read before deletion.
                    response.Model = dbi;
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
        #endregion

        //取得insert SQL
        [HttpGet]
        [Route("api/FileImportTable/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileImportTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;



            // This action has no try/catch. Exceptions from the permission check or the repository
            // call propagate out of the action instead of becoming an error response.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

                return response;
            }

            // The repository builds the string from the five key values; its error state is
            // checked immediately after the call.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // On success, Message is whatever the repository set during Get_insert_sqlAsync.
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

        //取得update SQL
        [HttpGet]
        [Route("api/FileImportTable/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileImportTableRepository(sbpDbContext, loginUserName, repository_name, action);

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



            // Any exception from this call leaves the action, because there is no try/catch around
            // it.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group);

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
            // On success, Message is whatever the repository set during Get_update_sqlAsync.
            response.Message = myRepository.Message;

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }



        [HttpGet]
        [Route("api/FileImportTable/get_max_exec_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_seq(long exec_file_seq)
        {
            loginUserName = GetLoginUserName();
            // The action name is passed as a literal, because this method has no local action
            // variable.
            myRepository = new SBPBatchSettingData.Repository.FileImportTableRepository(sbpDbContext, loginUserName, repository_name, "get_max_exec_seq");

            SingleModelResponse<long> response = new SingleModelResponse<long>();
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                // When permission is refused, Model keeps the default long value of 0, so callers
                // must check DidError before using it.
                return response;
            }

            // The returned value is assigned before the error check, so on failure Model holds
            // whatever the repository returned.
            response.Model = await myRepository.Get_max_exec_seq(exec_file_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure, both ErrorMessage and Message carry the repository's ErrorMessage,
                // unlike the other actions, which copy the repository's Message into Message.
                response.Message = myRepository.ErrorMessage;
                return response;
            }

            response.DidError = false;
            response.ErrorMessage = "";
            // On success, Message is whatever the repository set during Get_max_exec_seq.
            response.Message = myRepository.Message;


            return response;
        }
    }

}
