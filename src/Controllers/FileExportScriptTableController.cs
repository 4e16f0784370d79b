/*
 * Exposes create, read, update, patch and delete HTTP endpoints over file_export_script_table
 * records, each addressed by the five-part key exec_file_seq, schemaname, tablename, db_conn_id
 * and parameter_column_group. Every action runs the same sequence: read the login user name, build
 * a fresh FileExportScriptTableRepository over the controller's shared context, check batch
 * permission, call the repository, then copy its DidError, ErrorMessage and Message into a
 * response envelope. Failures are returned in that envelope and logged at Error level, while
 * successful responses are logged at Warn level. The repository is closed either in the branch
 * that reports a failure or in the closing success block.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using LinqKit;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authorize requires an authenticated caller before any action runs; the finer batch read and
    /// edit checks happen inside each action through Auth.
    /// </summary>
    [Authorize]
    public class FileExportScriptTableController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it refers to the repository built for the
        /// action currently running.
        /// </summary>
        private FileExportScriptTableRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to each repository built here, so those
        /// repositories share one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;

        /// <summary>
        /// Set from GetLoginUserName at the start of each action and passed to the repository
        /// together with the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor, while Controller below is written into every
        /// response and log entry; both hold the same text.
        /// </summary>
        private readonly string repository_name = "FileExportScriptTable";
        private readonly String Controller = "FileExportScriptTable";

        public FileExportScriptTableController()
        {
            // Only the context is created here; the repository is built per action because its
            // constructor also needs the user name and action name.
            drarovioDbContext = new CommSBPEntities();
        }

        // Get: api/FileExportScriptTable
        [HttpGet]
        public async Task<ListModelResponse<file_export_script_tableViewModel>> GetListsAsync(
             long? exec_file_seq = null
            ,string schemaname = ""
            ,string tablename = ""
            ,string filename = ""
            ,string src_export_type_key = ""
            ,int pageSize = 0
            ,int pageNumber = 0)
        {
            // Lists records, optionally filtered and paged, and reports both the total match count
            // and the size of the returned page.
            string action = "GetListsAsync";




            loginUserName = GetLoginUserName();
            myRepository = new FileExportScriptTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new ListModelResponse<file_export_script_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Reads need only CanBatch, while the write actions check CanEditBatch; a denied
                // call logs the permission-denied envelope, closes the repository and returns
                // without querying.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;


                // Starting from a predicate that is true lets each optional filter be ANDed in on
                // its own; with no filters supplied the predicate stays true and every record
                // matches.
                var filter = PredicateBuilder.New<file_export_script_tableViewModel>(true);

                // exec_file_seq, schemaname and src_export_type_key match exactly, while tablename
                // and filename match as substrings; an empty string is treated the same as an
                // omitted filter.
                if (exec_file_seq != null)
                {
                    filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                }

                if (!string.IsNullOrEmpty(schemaname))
                {
                    filter = filter.And(p => p.schemaname == schemaname);
                }

                if (!string.IsNullOrEmpty(tablename))
                {
                    // Contains gives a substring match, so tablename "ord" matches both "orders"
                    // and "order_items".
                    filter = filter.And(p => p.tablename.Contains(tablename));
                }

                if (!string.IsNullOrEmpty(filename))
                {
                    filter = filter.And(p => p.filename.Contains(filename));
                }

                if (!string.IsNullOrEmpty(src_export_type_key))
                {
                    filter = filter.And(p => p.src_export_type_key == src_export_type_key);
                }

                // The same pageSize and pageNumber are echoed into the response; how QueryAsync
                // treats their default of zero is decided by the repository.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, true);

                // Errors signalled through the repository's DidError flag become an error response
                // here; this branch logs, closes the repository and returns early.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count across all matches and PageRows only the
                // models returned; for example, 45 matches with 10 returned produce the message
                // "Total of records: 45,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();


                // A zero total selects the no-data message instead, but DidError stays false, so
                // an empty result is still reported as a success.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"Total of records: {response.TotalRows},current of records:{response.PageRows}");
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }

            }

            catch (Exception ex)
            {
                response.DidError = true;
                // The exception is turned into an error response with its formatted text, and the
                // repository is closed here because the success block below skips closing once
                // DidError is set.
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format($"查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                // Reached only when no earlier branch set DidError; each of those branches has
                // already closed the repository.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        /// <summary>
        /// Fetches one record by its full five-part key, requiring CanBatch; all five values are
        /// compared exactly, including db_conn_id and parameter_column_group.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_export_script_tableViewModel>> GetAsync(
             long exec_file_seq
            ,string schemaname
            ,string tablename
            ,string db_conn_id
            ,string parameter_column_group
            )
        {
            string action = "GetAsync";




            loginUserName = GetLoginUserName();
            myRepository = new FileExportScriptTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_script_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Each key part is ANDed as an exact equality, unlike the substring filters used by
            // the list action.
            var filter = PredicateBuilder.New<file_export_script_tableViewModel>(true);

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
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Any error the repository signals through DidError is read by the check below
                // rather than caught as an exception.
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

                // The found or no-data message follows the repository's row count, not whether
                // Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"查詢成功");
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }

            }

            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format($"查詢失敗");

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
        /// Replaces a whole record addressed by the key parameters, requiring CanEditBatch.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_export_script_tableViewModel>> UpdateAsync(
            long exec_file_seq
            ,string schemaname
            ,string tablename
            ,string db_conn_id
            ,string parameter_column_group
            , file_export_script_tableViewModel entity)
        {
            string action = "UpdateAsync";




            loginUserName = GetLoginUserName();
            // The body is logged before its key fields are overwritten, so the log shows what the
            // caller sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileExportScriptTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_script_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The key parameters overwrite any key values in the body; for example, a body
            // carrying exec_file_seq 7 sent with exec_file_seq=3 is saved with exec_file_seq 3.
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
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                myRepository.Update(entity);
                // SaveAsync receives a label built from all five key parts in the form
                // seq-schema.table-conn-group, and the catch below repeats the same text in its
                // failure message.
                await myRepository.SaveAsync($"更新{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}");

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the entity as received with its key overwritten, not a
                    // copy read back from the store.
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
                // Repeating the full key here lets a logged failure identify which record the
                // update targeted.
                response.Message = string.Format($"更新{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}失敗");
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
        /// Applies a partial update, requiring CanEditBatch: only properties present in the Delta
        /// body change and the rest keep their stored values.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_export_script_tableViewModel>> PatchAsync(
            long exec_file_seq
            ,string schemaname
            ,string tablename
            ,string db_conn_id
            ,string parameter_column_group
            , Delta<file_export_script_tableViewModel> entity)
        {
            string action = "PatchAsync";




            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileExportScriptTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_script_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;


            var filter = PredicateBuilder.New<file_export_script_tableViewModel>(true);

            filter = filter.And(p => p.exec_file_seq == exec_file_seq);

            filter = filter.And(p => p.schemaname == schemaname);

            filter = filter.And(p => p.tablename == tablename);

            filter = filter.And(p => p.db_conn_id == db_conn_id);

            filter = filter.And(p => p.parameter_column_group == parameter_column_group);

            file_export_script_tableViewModel current = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The stored record is loaded first because Delta.Patch copies the sent properties
                // onto an existing object.
                current = await myRepository.SingleOrDefaultAsync(filter);

                if (current != null)
                {
                    entity.Patch(current);
                    myRepository.Update(current);
                    await myRepository.SaveAsync($"更新{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}");
                }
                else
                {
                    // A missing record is flagged as a repository error, so the shared error
                    // branch below reports it with the not-found message and nothing is saved.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save the record is read again with the same key filter,
                    // so the response reflects the stored state rather than the in-memory patched
                    // object.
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
                response.Message = string.Format($"更新失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                // Every failure branch above has already closed the repository, so this close runs
                // only after a successful patch.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;


        }

        /// <summary>
        /// Creates a record from the request body, requiring CanEditBatch; the key comes entirely
        /// from the body.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_export_script_tableViewModel>> InsertAsync(file_export_script_tableViewModel entity)
        {
            string action = "InsertAsync";


            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileExportScriptTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_script_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // A null body skips the insert and is flagged as a repository error carrying the
                // no-source-data message, which the shared error branch then reports.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // Unlike the update, patch and delete labels, this save label carries only
                    // exec_file_seq, not the full key.
                    await myRepository.SaveAsync($"新增{entity.exec_file_seq}");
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
                    // The response returns the same entity object that was passed to InsertAsync.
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
                response.Message = string.Format($"新增失敗");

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
        /// Deletes the record with the given five-part key, requiring CanEditBatch; deleting a
        /// record that does not exist is not reported as an error.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_export_script_tableViewModel>> DeleteAsync(
             long exec_file_seq
            ,string schemaname
            ,string tablename
            ,string db_conn_id
            ,string parameter_column_group
            )
        {
            string action = "DeleteAsync";




            loginUserName = GetLoginUserName();
            myRepository = new FileExportScriptTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_export_script_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<file_export_script_tableViewModel>(true);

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
                    response.Message = string.Format($"執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The record is loaded first because DeleteAsync is given the entity rather than
                // its key.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync($"刪除{exec_file_seq}-{schemaname}.{tablename}-{db_conn_id}-{parameter_column_group}");
                }
                else
                {
                    // Not found is reported as success: DidError stays false, Model is null and
                    // the message is the no-data text, so the success block logs it at Warn and
                    // closes the repository.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On a successful delete the response carries the entity that was removed.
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
                response.Message = string.Format($"刪除失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            if (!response.DidError)
            {
                // Every failure branch in this action has already closed the repository, so this
                // close runs only for a completed delete or a not-found result.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

    }
}
