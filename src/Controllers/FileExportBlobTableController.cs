/*
 * Exposes create, read, update, patch and delete web API actions for rows of the export-to-blob
 * table settings, where a row is identified by the composite key exec_file_seq, schemaname,
 * tablename, db_conn_id and parameter_column_group. Each action follows the same sequence: read
 * the login user, build a fresh repository over the shared context, check the batch permission,
 * optionally narrow to rows the user created, call the repository, then copy its error flags and
 * messages into a response envelope. Every exit path logs the serialized response and closes the
 * repository exactly once before returning.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

using Newtonsoft.Json;
using LinqKit;

using LandeTo.Responses;

using SBPUTIL;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表
    ///
    /// 說明:批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表
    /// </summary>
    [Authorize]
    public class FileExportBlobTableController : BaseApiController
    {
        /// <summary>
        /// 批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表Repository
        #region myRepository
        private FileExportBlobTableRepository myRepository;
        #endregion

        /// <summary>
        /// SBP分行服務平台資料實體
        #region sbpDbContext
        private CommSBPEntities sbpDbContext;
        #endregion

        #region loginUserName
        /// <summary>
        /// Set at the start of every action from GetLoginUserName(). The owner predicates capture
        /// this field rather than a local copy, so its value is read when the repository evaluates
        /// the query.
        /// </summary>
        private string loginUserName;
        #endregion

        #region controller Init
        /// <summary>
        /// Passed to every repository instance, while the Controller string below is stamped into
        /// each response and each log entry.
        /// </summary>
        private string repository_name = "FileExportBlobTable";
        private string Controller = "FileExportBlobTable";
        /// <summary>
        /// One context is created per controller instance, and each action builds its own
        /// repository over it, so a repository never outlives the request that made it.
        /// </summary>
        public FileExportBlobTableController()
        {
            // Init SBP DbContext
            sbpDbContext = new CommSBPEntities();
        }
        #endregion

        #region GET
        /// <summary>
        /// 批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表列表
        ///
        /// 說明:批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表列表
        /// </summary>
        /// <returns>批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表列表資料</returns>
        [HttpGet]
        public async Task<ListModelResponse<file_export_blob_tableViewModel>> GetListsAsync(long? exec_file_seq = null, string schemaname = "", string tablename = "", string filename = "", Int32 pageSize = 0, Int32 pageNumber = 0)
        {
            // The action name goes into the repository, the response and every log line for this
            // call.
            string action = "GetListsAsync";

            // Token
            loginUserName = GetLoginUserName();

            // Init Repository
            myRepository = new FileExportBlobTableRepository(sbpDbContext, loginUserName, repository_name, action);

            // The response starts with default values. Early returns and failed branches fill in
            // only the error fields, so Model stays unset on those paths.
            ListModelResponse<file_export_blob_tableViewModel> response = new ListModelResponse<file_export_blob_tableViewModel>();

            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Reading needs only CanBatch, while the update, patch, insert and delete actions
                // require CanEditBatch.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Paging values are echoed back unchanged. Their meaning, including what 0 does,
                // is decided by QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // LinqKit
                ExpressionStarter<file_export_blob_tableViewModel> predicate = PredicateBuilder.New<file_export_blob_tableViewModel>(true);
                
                // Starting from a true predicate means that with no arguments and no owner
                // restriction every row matches. Each condition below is ANDed on, and a user in
                // the owner role only ever sees rows whose creator is their own login name.
                if(Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                
                // A null exec_file_seq and empty strings mean "no filter". schemaname must match
                // exactly, while tablename and filename match by substring. Example: schemaname
                // "dbo" with tablename "ORD" returns dbo rows whose table name contains "ORD".
                if (exec_file_seq != null)
                {
                    predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);
                }         
                if (!String.IsNullOrEmpty(schemaname))
                {
                    predicate = predicate.And(p => p.schemaname == schemaname);
                }
                if (!String.IsNullOrEmpty(tablename))
                {
                    predicate = predicate.And(p => p.tablename.Contains(tablename));
                }
                if (!String.IsNullOrEmpty(filename))
                {
                    predicate = predicate.And(p => p.filename.Contains(filename));
                }
                
                // The paged query runs with the combined predicate. The repository reports failure
                // through DidError rather than by throwing, so its flag is checked right after.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, true);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count for the whole query, and PageRows is the
                // size of the returned page. Example: 45 matches with a page of 20 gives "Total of
                // records: 45,current of records:20".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    // An empty result is still a success (DidError stays false), with only a "no
                    // data" message.
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response. Closing here is needed because DidError
                // is now true, so the block below will not close again.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            // Only successful calls reach this close. Every error path has already closed the
            // repository and set DidError, which keeps Close to a single call per request. Success
            // is logged at Warn level.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表查詢(get by key)
        /// </summary>
        /// <returns>批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表單筆資料</returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_export_blob_tableViewModel>> GetAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            // Looks up a single row by the full five-part key.
            string action = "GetAsync";

            // Token
            loginUserName = GetLoginUserName();

            // Init Repository
            myRepository = new FileExportBlobTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_export_blob_tableViewModel> response = new SingleModelResponse<file_export_blob_tableViewModel>();

            response.Controller = Controller;
            response.Action = action;

            // The key filter is built before the permission check. Every part is an exact match,
            // so a null or mismatched part finds nothing.
            ExpressionStarter<file_export_blob_tableViewModel> filter = PredicateBuilder.New<file_export_blob_tableViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);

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

                // For owner-role users the lookup also requires creator to equal the login name,
                // so another user's row reads as not found.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // Model may be null when no row matches. The repository's DidError flag, not a
                // null Model, decides whether this is an error.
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
                    response.DidError = false;
                    response.ErrorMessage = "";
                }

                // The message is chosen from the repository's row count, not from whether Model is
                // null.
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
        #endregion

        #region PUT
        /// <summary>
        /// 批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表更新
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_export_blob_tableViewModel>> UpdateAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key, file_export_blob_tableViewModel entity)
        {
            // Replaces a whole row with the request body at the key given in the route.
            string action = "UpdateAsync";

            // Token
            loginUserName = GetLoginUserName();

            // The raw request body is logged before the repository is built or any permission is
            // checked.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            // Init Repository
            myRepository = new FileExportBlobTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_export_blob_tableViewModel> response = new SingleModelResponse<file_export_blob_tableViewModel>();

            response.Controller = Controller;
            response.Action = action;

            // The route key values overwrite whatever key the body carried, so the URL alone
            // decides which row Update targets.
            entity.exec_file_seq = exec_file_seq;
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.db_conn_id = db_conn_id;
            entity.parameter_column_group = parameter_column_group;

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

                // For owner-role users the row is fetched first with the key plus a creator match.
                // If nothing comes back, the request is refused as unauthorized rather than
                // reported as missing.
                if (Auth.IsOwner())
                {
                    ExpressionStarter<file_export_blob_tableViewModel> filter = PredicateBuilder.New<file_export_blob_tableViewModel>(true);
                    filter = filter.And(p => p.exec_file_seq == exec_file_seq && p.schemaname == schemaname && p.tablename == tablename && p.db_conn_id == db_conn_id && p.parameter_column_group == parameter_column_group && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                        myRepository.Close();
                        return response;
                    }
                }

                // Update stages the full entity, and SaveAsync commits it with a description built
                // from the key. Example: key 12, dbo, ORDERS, DB1, G1 gives
                // "更新12-dbo.ORDERS-DB1-G1".
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response model is the submitted entity with the route key applied, not a
                    // re-read of the saved row.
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
                // The failure message repeats the same key description used for the save.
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
        #endregion

        #region PATCH
        /// <summary>
        /// 批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表修改
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_export_blob_tableViewModel>> PatchAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, Delta<file_export_blob_tableViewModel> entity)
        {
            // Applies a partial change: only properties present in the Delta are copied onto the
            // stored row.
            string action = "PatchAsync";

            // Token
            loginUserName = GetLoginUserName();

            // Serializes the Delta wrapper as received, before any permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            // Init Repository
            myRepository = new FileExportBlobTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_export_blob_tableViewModel> response = new SingleModelResponse<file_export_blob_tableViewModel>();

            response.Controller = Controller;
            response.Action = action;

            // The same exact five-part key filter is used for both the lookup and the final
            // re-read, including the owner clause if it gets added.
            ExpressionStarter<file_export_blob_tableViewModel> filter = PredicateBuilder.New<file_export_blob_tableViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.db_conn_id == db_conn_id);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);

            file_export_blob_tableViewModel exist_entity = null;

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

                // Adding the creator condition here makes another user's row indistinguishable
                // from a missing one for owner-role users.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // The stored row has to be loaded first because Delta.Patch needs an existing
                // instance to copy the changed properties onto.
                exist_entity = await myRepository.SingleOrDefaultAsync(filter);

                if (exist_entity != null)
                {
                    // 資料庫異動
                    entity.Patch(exist_entity);

                    // The patched instance, not the Delta, is passed to Update, so properties
                    // absent from the request keep their stored values.
                    myRepository.Update(exist_entity);

                    await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group));
                }
                else
                {
                    // 加入錯誤
                    myRepository.DidError = true;
                    // Unlike DeleteAsync, a missing row is treated as an error here. It is flagged
                    // on the repository so the shared result branch below reports it.
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is re-queried with the same filter so the response reflects the
                    // state after saving.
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
        #endregion

        #region POST
        /// <summary>
        /// 批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表新增
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_export_blob_tableViewModel>> InsertAsync([FromBody]file_export_blob_tableViewModel entity)
        {
            // Creates a row from the request body. Unlike the other write actions, there is no
            // owner-role lookup.
            string action = "InsertAsync";

            // Token
            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            // Init Repository
            myRepository = new FileExportBlobTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_export_blob_tableViewModel> response = new SingleModelResponse<file_export_blob_tableViewModel>();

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


                // A body that fails to bind arrives as null. It is turned into a repository error
                // instead of being passed to InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);

                    // The save description includes only exec_file_seq, not the rest of the
                    // composite key.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    // 加入錯誤
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The submitted entity is echoed back as the model after a successful save.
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
        #endregion

        #region DELETE
        /// <summary>
        /// 批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表刪除
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_export_blob_tableViewModel>> DeleteAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            // Removes the single row matching the full key, restricted to the user's own rows for
            // owner-role users.
            string action = "DeleteAsync";

            // Token
            loginUserName = GetLoginUserName();

            // Init Repository
            myRepository = new FileExportBlobTableRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_export_blob_tableViewModel> response = new SingleModelResponse<file_export_blob_tableViewModel>();

            response.Controller = Controller;
            response.Action = action;

            // Exact match on all five key parts. The owner clause is added after the permission
            // check inside the try block.
            ExpressionStarter<file_export_blob_tableViewModel> filter = PredicateBuilder.New<file_export_blob_tableViewModel>(true);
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

                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // The row is fetched first because DeleteAsync takes an entity, not a key.
                file_export_blob_tableViewModel entity = await myRepository.SingleOrDefaultAsync(filter);

                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);

                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}.{2}-{3}-{4}", exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group));
                }
                else
                {
                    // A missing row counts as success (DidError false, message "查無資料"). Model is
                    // then null, so callers must check Model to tell "deleted" from "not found".
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // On success ErrorMessage is copied from the repository rather than cleared,
                    // as UpdateAsync also does.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    // Returns the entity as it was loaded before deletion, or null when nothing
                    // matched.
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
        #endregion
    }
}
