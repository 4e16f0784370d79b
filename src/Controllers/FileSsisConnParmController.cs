/*
 * Exposes HTTP endpoints to list, read, create, replace, partially update and delete
 * file_ssis_conn_parm records, which are keyed by exec_file_seq plus ssis_parm_name, and two
 * endpoints that return a string from the repository for a key. Each action reads the login name,
 * builds a fresh FileSsisConnParmRepository on the shared context, labels the response with
 * controller and action names, checks Auth, calls the repository, and copies its DidError,
 * ErrorMessage and Message onto the response. Reads require Auth.CanBatch and writes require
 * Auth.CanEditBatch. Errors are logged at Error level and successes at Warn, and each path closes
 * the repository once.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.OData;
using LinqKit;
using LandeTo.Responses;
using SBPUTIL;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Callers must be authenticated before any action runs. The Auth.CanBatch and
    /// Auth.CanEditBatch checks inside each action then decide what that caller may read or change.
    /// </summary>
    [Authorize]
    public class FileSsisConnParmController : BaseApiController
    {
        /// <summary>
        /// Each action replaces this with a new repository named after that action. The repository
        /// also holds the DidError, ErrorMessage and Message state that the actions copy into their
        /// responses, so it must exist before any of those fields are read.
        /// </summary>
        private FileSsisConnParmRepository myRepository;
        /// <summary>
        /// Created once in the constructor and shared by every repository the actions build on this
        /// controller instance.
        /// </summary>
        CommSBPEntities sbpDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the
        /// repository.
        /// </summary>
        string loginUserName;

        /// <summary>
        /// Passed to the repository constructor. Controller below labels responses and log entries;
        /// both fields hold the same text.
        /// </summary>
        string repository_name = "FileSsisConnParm";
        string Controller = "FileSsisConnParm";

        public FileSsisConnParmController()
        { 
            sbpDbContext = new CommSBPEntities();
        }


        /// <summary>
        /// Lists the records for one exec_file_seq, optionally narrowed by keyword, and passes the
        /// paging values through. Reading needs Auth.CanBatch.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_ssis_conn_parmViewModel>> GetListsAsync(long exec_file_seq, string keyword = "", int pageSize = 0, int pageNumber = 0, Boolean order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileSsisConnParmRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_ssis_conn_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                //驗證使用者編修權限
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    // Each early return closes the repository here because the closing block at
                    // the end of the method is skipped.
                    myRepository.Close();
                    return response;
                }

                // The requested page size and page number are echoed back as given, including the
                // default 0, and are passed unchanged to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                //查詢條件

                var predicate = PredicateBuilder.New<file_ssis_conn_parmViewModel>(true);
                // Both builders are LinqKit expression starters that default to true. The first
                // And or Or on an unstarted builder replaces that default, so the Or chain below
                // gives only the two Contains tests and not "true OR ...".
                var predicateInner = PredicateBuilder.New<file_ssis_conn_parmViewModel>(true);

                // The exec_file_seq filter always applies, whatever the keyword is.
                predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Example: with exec_file_seq 7 and keyword "abc", the final predicate is
                    // exec_file_seq == 7 AND (ssis_parm_name contains "abc" OR remote_conn_id
                    // contains "abc"). A null or empty keyword leaves only the exec_file_seq test.
                    predicateInner = predicateInner.Or(p => p.ssis_parm_name.Contains(keyword));
                    predicateInner = predicateInner.Or(p => p.remote_conn_id.Contains(keyword));
                    predicate = predicate.And(predicateInner);
                }

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                // QueryAsync reports failure through the repository's flags, so the flags are
                // checked right after the call.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // TotalRows is whatever GetTotalRows reports after the query, and PageRows is the
                // number of items in Model. For example, 25 and 10 give the message "Total of
                // records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // Zero rows is not an error: DidError stays false and only the message changes.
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
                // Exceptions inside the try become an error response instead of propagating, with
                // the text from util.GetException(ex) as ErrorMessage.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                // DidError is now true, so the final block is skipped and this is the only Close
                // on this path.
                myRepository.Close();
            }


            // Only successful paths reach this block. They are logged at Warn with the full
            // serialized response, and then the repository is closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Reads one record by the composite key. Reading needs Auth.CanBatch.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_ssis_conn_parmViewModel>> GetAsync(long exec_file_seq, string ssis_parm_name)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileSsisConnParmRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_ssis_conn_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Both key parts must match exactly. The predicate is built before the try, so it is
            // ready for the single repository call.
            var predicate = PredicateBuilder.New<file_ssis_conn_parmViewModel>(true);
            predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);
            predicate = predicate.And(p => p.ssis_parm_name == ssis_parm_name);
            try
            {
                //驗證使用者編修權限
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // When nothing matches, Model is null, and this still does not count as an error.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";

                // The message is chosen from GetTotalRows, not from whether Model is null.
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format($"查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Replaces the record named by the URL key with the request body. Writing needs
        /// Auth.CanEditBatch.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_ssis_conn_parmViewModel>> UpdateAsync(long exec_file_seq, string ssis_parm_name, file_ssis_conn_parmViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            //輸出Client端傳來的參數
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileSsisConnParmRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_ssis_conn_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Key values from the URL overwrite any key in the body. For example, a body with
            // exec_file_seq 9 sent to the URL for 7 updates record 7.
            entity.exec_file_seq = exec_file_seq;
            entity.ssis_parm_name = ssis_parm_name;
            try
            {
                //驗證使用者編修權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Update only stages the change. SaveAsync commits it and gets a description built
                // from the key, for example "更新7-P1" for exec_file_seq 7 and ssis_parm_name "P1".
                myRepository.Update(entity);
                await myRepository.SaveAsync(String.Format("更新{0}-{1}", exec_file_seq, ssis_parm_name));

                // The returned Model is the submitted entity with the URL key applied, not a fresh
                // read from the store.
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

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新{0}-{1}失敗", exec_file_seq, ssis_parm_name);

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Loads the stored record, applies only the properties the client sent, saves it, and
        /// returns a fresh read. Writing needs Auth.CanEditBatch.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_ssis_conn_parmViewModel>> PatchAsync(long exec_file_seq, string ssis_parm_name, Delta<file_ssis_conn_parmViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            //輸出Client端傳來的參數
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileSsisConnParmRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_ssis_conn_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // This filter is used twice: once to load the record before patching and once to
            // reload it after saving.
            var filter = PredicateBuilder.New<file_ssis_conn_parmViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.ssis_parm_name == ssis_parm_name);
            file_ssis_conn_parmViewModel entity2 = null;
            try
            {
                //驗證使用者編修權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                entity2 = await myRepository.SingleOrDefaultAsync(filter);
                if (entity2 != null)
                {
                    // Delta.Patch copies only the properties set in the request onto entity2. All
                    // other properties keep their stored values.
                    entity.Patch(entity2);
                    myRepository.Update(entity2);
                    await myRepository.SaveAsync(String.Format("更新{0}-{1}", exec_file_seq, ssis_parm_name));
                }
                else
                {
                    // A missing record is flagged on the repository itself, so the shared check
                    // below sends it to the error branch. The response Message then takes whatever
                    // the repository's Message holds.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Reads the record again through the same filter, so the response shows the
                    // state after saving rather than the patched object in memory.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Creates a record from the request body. Writing needs Auth.CanEditBatch.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_ssis_conn_parmViewModel>> InsertAsync(file_ssis_conn_parmViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            //輸出Client端傳來的參數
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileSsisConnParmRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_ssis_conn_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                //驗證使用者編修權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                if (entity != null)
                {
                    //主鍵值由前端運算取值
                    await myRepository.InsertAsync(entity);
                    // The save description uses only exec_file_seq, for example "新增7".
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    // A null body is flagged as a repository error, so it falls into the error
                    // branch below.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The returned Model is the entity as submitted.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Deletes by composite key. The record is loaded first so it can be returned in the
        /// response. Writing needs Auth.CanEditBatch.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_ssis_conn_parmViewModel>> DeleteAsync(long exec_file_seq, string ssis_parm_name)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileSsisConnParmRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_ssis_conn_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<file_ssis_conn_parmViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.ssis_parm_name == ssis_parm_name);

            try
            {
                //驗證使用者編修權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if ((entity != null))
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(String.Format("刪除{0}-{1}", exec_file_seq, ssis_parm_name));
                }
                else
                {
                    // A missing record is not an error. The response reports success with a null
                    // Model and the repository Message, so deleting the same key again also
                    // reports success.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model holds the entity as it was loaded before the delete.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Returns, for one key, the string produced by the repository's Get_insert_sqlAsync. It
        /// has its own route and needs only Auth.CanBatch.
        /// </summary>
        [HttpGet()]
        [Route("api/FileSsisConnParm/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq, string ssis_parm_name)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileSsisConnParmRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //驗證使用者編修權限
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            // The repository's string goes straight into Model, and failure is read from the
            // repository's flags.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, ssis_parm_name);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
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
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Follows the same flow as getInsertSQLAsync but calls Get_update_sqlAsync. It uses its
        /// own route and needs Auth.CanBatch.
        /// </summary>
        [HttpGet()]
        [Route("api/FileSsisConnParm/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq, string ssis_parm_name)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileSsisConnParmRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //驗證使用者編修權限
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            // The result goes straight into Model, and DidError decides which branch below logs
            // and closes.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, ssis_parm_name);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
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
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
