/*
 * Exposes a Web API controller that lists, reads, updates, patches, inserts and deletes export
 * table settings, each row identified by five key values: exec_file_seq, schemaname, tablename,
 * db_conn_id and parameter_column_group. Every action follows the same path. It stores the
 * caller's login name and builds a fresh FileExportTsqlTableRepository over the instance's shared
 * database context. It then checks a permission from Auth, calls the repository, and copies the
 * repository's DidError, ErrorMessage and Message into a response tagged with the controller and
 * action names. Reads require Auth.CanBatch and writes require Auth.CanEditBatch. Error responses
 * are logged at Error level and successful ones at Warn level, and the permission, error and
 * success branches each close the repository once.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using SBPUTIL;

using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;

using NLog;
using System.Threading.Tasks;
using System.Web.Http.OData;
using LinqKit;
using Newtonsoft.Json;
using LandeTo.Responses;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Callers must be authenticated to reach any action; the finer permission checks inside each
    /// action come from Auth.
    /// </summary>
    [Authorize]
    public class FileExportTsqlTableController : BaseApiController
    {
        /// <summary>
        /// Replaced by a new repository at the start of every action, so it only holds the
        /// repository for the request in progress; each one receives the action name in its
        /// constructor.
        /// </summary>
        FileExportTsqlTableRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository the actions build,
        /// so all repositories of one instance share this context.
        /// </summary>
        SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;

        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to that action's
        /// repository.
        /// </summary>
        string loginUserName;

        /// <summary>
        /// Given to each repository as its name, while Controller below is copied into every
        /// response and log entry.
        /// </summary>
        private string repository_name = "FileExportTsqlTable";
        private string Controller = "FileExportTsqlTable";

        /// <summary>
        /// Only the database context is created here; the repository needs the user name and
        /// action, so it is built inside each action.
        /// </summary>
        public FileExportTsqlTableController()
        {
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of rows matching the optional filters, together with the total row
        /// count. Parameters left at their defaults add no condition, so a call with none set asks
        /// the repository for every row. pageSize and pageNumber are passed through unchanged.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_export_tsql_tableViewModel>> GetListsAsync(
            long? exec_file_seq = null,
            string schemaname = "",
            string tablename = "",
            string filename = "",
            int pageSize = 0,
            int pageNumber = 0)
        {
            // The action name goes into the repository, the response and every log entry for this
            // call.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportTsqlTableRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_export_tsql_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                #region 檢查權限
                // Listing needs only the batch permission; a denied request is logged, the
                // repository closed and the response returned without querying.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion 檢查權限

                #region 查詢條件
                // Echoes the requested paging back so the client sees which page the rows belong
                // to.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Starts as an always-true predicate so And can append any subset of the
                // conditions below; with none appended every row matches.
                var filter = PredicateBuilder.New<file_export_tsql_tableViewModel>(true);

                // A null sequence means no restriction on exec_file_seq.
                if (exec_file_seq != null)
                {
                    filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                }
                // Schema name must match exactly, while table and file names below match as
                // substrings: tablename "ord" keeps a row whose tablename is "orders".
                if (!string.IsNullOrEmpty(schemaname))
                {
                    filter = filter.And(p => p.schemaname == schemaname);
                }
                if (!string.IsNullOrEmpty(tablename))
                {
                    filter = filter.And(p => p.tablename.Contains(tablename));
                }
                if (!string.IsNullOrEmpty(filename))
                {
                    filter = filter.And(p => p.filename.Contains(filename));
                }


                // The repository runs the combined predicate and applies paging; failures surface
                // through its DidError flag, checked next, rather than as exceptions.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, true);
                #endregion 查詢條件

                #region 回應值
                // A repository failure is copied into the response, logged as an error and
                // returned early with the repository closed.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count of all matching rows, PageRows the rows on
                // this page; a total of 45 with 20 rows returned gives "Total of records:
                // 45,current of records:20".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A zero total only switches the message to the no-data text; the response still
                // counts as success.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"Total of records: {response.TotalRows},current of records:{response.PageRows}");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }

                #endregion 回應值
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response carrying the text from GetException; the
                // repository is closed here, and the DidError check after the block keeps Close
                // from running again.
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only successful responses reach this branch, so Close is not repeated after the
            // error branches; success is logged at Warn level with the full serialized response.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

        /// <summary>
        /// Fetches the single row identified by all five key values; every key must match exactly,
        /// with none of the substring matching used by the list action.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_export_tsql_tableViewModel>> GetAsync(
            long exec_file_seq,
            string schemaname,
            string tablename,
            string db_conn_id,
            string parameter_column_group)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportTsqlTableRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_export_tsql_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The key filter is built before the try block; building it only captures the
            // parameters into the predicate.
            var filter = PredicateBuilder.New<file_export_tsql_tableViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);

            try
            {
                #region 檢查權限
                // Reading one row needs the same batch permission as listing.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion 檢查權限

                #region 查詢條件

                // SingleOrDefaultAsync yields null when nothing matches, in which case Model stays
                // null.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                #endregion 查詢條件

                #region 回應值
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Clears any error state explicitly; the message then depends on the repository's
                // row count rather than on whether Model is null.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
                #endregion 回應值
            }
            catch (Exception ex)
            {
                // Exceptions become a failed query response, and the repository is closed here
                // rather than in the success branch.
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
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
        /// Replaces the row named by the five key parameters with the body sent by the caller; the
        /// whole body is passed to Update, whereas PatchAsync copies only changed properties onto
        /// the stored row.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_export_tsql_tableViewModel>> UpdateAsync(
            long exec_file_seq,
            string schemaname,
            string tablename,
            string db_conn_id,
            string parameter_column_group,
            file_export_tsql_tableViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before any check, so even rejected requests
            // leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportTsqlTableRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_export_tsql_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The key parameters overwrite the key fields in the body, so the row updated is the
            // one named by the parameters whatever key values the body carries.
            entity.exec_file_seq = exec_file_seq;
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.db_conn_id = db_conn_id;
            entity.parameter_column_group = parameter_column_group;


            try
            {
                #region 檢查權限
                // Writes need the edit permission, which is stricter than the one checked by the
                // read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion 檢查權限


                //修改
                myRepository.Update(entity);
                // The save description joins the five keys: 12, dbo, orders, c1 and g1 give
                // 更新12-dbo.orders-c1-g1.
                await myRepository.SaveAsync($"更新{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}");

                //回應結果
                if (!myRepository.DidError)
                {
                    // On success the response echoes the submitted entity instead of re-reading
                    // the stored row.
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    // The error branch closes the repository itself; the DidError check at the end
                    // then skips the success logging and second Close.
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
                response.ErrorMessage = ex.GetException();
                // The failure message names the same five keys as the save description.
                response.Message = $"更新{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}失敗";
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
        /// Applies a partial update: the Delta holds only the properties the caller sent, which are
        /// copied onto the stored row before it is saved.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_export_tsql_tableViewModel>> PatchAsync(
            long exec_file_seq,
            string schemaname,
            string tablename,
            string db_conn_id,
            string parameter_column_group,
            Delta<file_export_tsql_tableViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // Logs the Delta as received, before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportTsqlTableRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_export_tsql_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Same five-key exact-match filter as GetAsync, reused for both the load and the
            // re-read after saving.
            var filter = PredicateBuilder.New<file_export_tsql_tableViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);

            // Declared outside the try block, although it is only used inside it.
            file_export_tsql_tableViewModel vm = null;
            try
            {
                #region 檢查權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion 檢查權限
                // Loads the current row first, because the patch needs an existing object to copy
                // the changed properties onto.
                vm = await myRepository.SingleOrDefaultAsync(filter);
                if (vm != null)
                {
                    // Delta.Patch copies only the properties present in the request onto vm; the
                    // others keep their stored values.
                    entity.Patch(vm);
                    myRepository.Update(vm);
                    await myRepository.SaveAsync($"更新{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}");
                }
                else
                {
                    // A missing row is recorded on the repository itself so the shared reporting
                    // branch below turns it into an error response, unlike DeleteAsync, which
                    // treats a missing row as success.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                //回應結果
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = string.Empty;
                    response.Message = myRepository.Message;
                    // Re-reads the row with the same key filter so the response shows the stored
                    // values after the save rather than the in-memory object.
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
                // Any exception during load, patch or save ends as a generic update-failed
                // response.
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = $"更新失敗";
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
        /// Adds a new row from the request body; a null body is turned into an error through the
        /// repository flags instead of reaching InsertAsync.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_export_tsql_tableViewModel>> InsertAsync(
            file_export_tsql_tableViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportTsqlTableRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_export_tsql_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                #region 檢查權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion 檢查權限

                //新增
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save description names only exec_file_seq, for example 新增12, not the
                    // other four keys.
                    await myRepository.SaveAsync($"新增{entity.exec_file_seq}");
                }
                else
                {
                    // Setting the repository flag routes the null body through the same error
                    // branch as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                //回應結果
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = string.Empty;
                    response.Message = myRepository.Message;
                    // The response returns the entity object that was passed to InsertAsync.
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
                // Exceptions from the insert or save become a generic insert-failed response with
                // the exception text.
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = $"新增失敗";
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
        /// Removes the row matching all five keys. A missing row is not an error: the repository
        /// flag is set to false with a no-data message, and the response reports success with a
        /// null Model, so deleting the same keys twice succeeds both times.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_export_tsql_tableViewModel>> DeleteAsync(
            long exec_file_seq,
            string schemaname,
            string tablename,
            string db_conn_id,
            string parameter_column_group)
        {
            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportTsqlTableRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_export_tsql_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Same five-key exact-match filter as GetAsync and PatchAsync.
            var filter = PredicateBuilder.New<file_export_tsql_tableViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);
            try
            {
                #region 檢查權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion 檢查權限

                // The row is loaded first because the repository's DeleteAsync takes the loaded
                // object, not the keys.
                var _file_export_tsql_table = await myRepository.SingleOrDefaultAsync(filter);
                if (_file_export_tsql_table != null)
                {
                    await myRepository.DeleteAsync(_file_export_tsql_table);
                    // The save description joins the five keys in the same layout as the update
                    // description.
                    await myRepository.SaveAsync($"刪除{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}");
                }
                else
                {
                    // Forces success for a missing row, so only a failure in the delete or save
                    // reaches the error branch.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                //回應結果
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model carries the deleted row, or null when nothing matched.
                    response.Model = _file_export_tsql_table;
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
                // Exceptions become a generic delete-failed response, and the repository is closed
                // here.
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = $"刪除失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                // Successful deletes, including the no-data case, are logged at Warn level before
                // the repository is closed.
                myRepository.Close();
            }
            return response;
        }
    }
}
