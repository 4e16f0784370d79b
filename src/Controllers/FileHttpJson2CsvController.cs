/*
 * Web API controller for reading, changing and scripting file_http_json2csv records. Each action
 * reads the login name, builds a new FileHttpJson2CsvRepository over the shared context, and
 * checks permission: CanBatch for reads and SQL generation, CanEditBatch for writes. It then calls
 * the repository and copies the repository's DidError, ErrorMessage and Message into a response
 * that also records the controller and action names. Failed responses are logged at Error level
 * and successful ones at Warn level through WriteNLog. The two SQL endpoints have no try/catch, so
 * exceptions from their repository calls leave the action.
 */
using LinqKit;
using Newtonsoft.Json;
using LandeTo.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API's Authorize attribute rejects unauthenticated callers before any action runs; the
    /// Auth.CanBatch and Auth.CanEditBatch checks inside each action then decide which
    /// authenticated users may proceed.
    /// </summary>
    [Authorize]
    public class FileHttpJson2CsvController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it only holds the repository for the request
        /// being served; each action calls Close on it before returning on its normal, denied and
        /// caught-exception paths.
        /// </summary>
        private SBPBatchSettingData.Repository.FileHttpJson2CsvRepository myRepository;
        /// <summary>
        /// Created once per controller instance in the constructor and handed to every repository
        /// that instance builds.
        /// </summary>
        private SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor together with the action name.
        /// </summary>
        private string repository_name = "FileHttpJson2Csv";
        /// <summary>
        /// Written into each response's Controller property and used as the controller name in
        /// every log entry.
        /// </summary>
        private string Controller = "FileHttpJson2Csv";

        public FileHttpJson2CsvController()
        {
            this.sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }

        /// <summary>
        /// 依條件查詢 List
        /// </summary>
        /// <param name="exec_file_seq">執行檔案設定檔代號</param>
        /// <param name="keyword">關鍵字</param>
        /// <param name="pageSize">
        /// The size of the current page, or -1 to ignore paging; see Remarks.
        /// </param>
        /// <param name="pageNumber">The zero-based page number.</param>
        /// <param name="order_type">true : chronological order; false : Sort by numbe</param>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>> GetListsAsync(long exec_file_seq, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {

            // The action name is passed both to the repository and to WriteNLog, and it is set on
            // the response.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The repository is given the shared context, the current user, the repository name
            // and this action name.
            myRepository = new SBPBatchSettingData.Repository.FileHttpJson2CsvRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Read permission is checked before any query runs. If it is denied, the response
                // is flagged, logged and returned with no Model and no row counts.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Echoing the paging inputs lets the caller match the returned slice to its
                // request.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both predicates start from PredicateBuilder.New(true). In LinqKit that true is
                // only the fallback while no condition has been added, so the first And or Or
                // replaces it instead of being combined with it.
                var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>(true);
                var keywordPredicate = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>(true);
                // Every list query is limited to one exec_file_seq, whatever keyword is given.
                filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                #region 關鍵字條件查詢


                // A null or empty keyword skips the keyword group, so only the exec_file_seq
                // filter applies.
                if (!String.IsNullOrEmpty(keyword))
                {
                    // Three text fields match by substring, but field_terminator must equal the
                    // keyword exactly. For example, keyword "," matches a row whose
                    // field_terminator is "," and also any row whose function_parameter,
                    // function_name or filename contains a comma.
                    keywordPredicate = keywordPredicate.Or(p => p.function_parameter.Contains(keyword));
                    keywordPredicate = keywordPredicate.Or(p => p.function_name.Contains(keyword));
                    keywordPredicate = keywordPredicate.Or(p => p.filename.Contains(keyword));
                    keywordPredicate = keywordPredicate.Or(p => p.field_terminator == keyword);
                    // The OR group is ANDed onto the base filter, giving exec_file_seq == X AND
                    // (any one of the four keyword tests).
                    filter = filter.And(keywordPredicate);
                }

                #endregion
                // The filter is passed unevaluated to the repository, which applies it along with
                // paging and the order_type flag.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                // The repository signals failure through its DidError flag rather than by
                // throwing, so the flag must be checked before the row counts are read.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count, while PageRows is the size of the
                // returned Model. A large result can therefore report a total far above the rows
                // actually returned in this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // Zero rows is not an error. The response stays successful and only its message
                // changes.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                // Any exception becomes an error response whose ErrorMessage is built by
                // SBPUTIL.util.GetException. The repository is closed here because the closing
                // block below runs only on success.
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Each error path above has already logged and closed, so this block only handles the
            // success case and keeps Close from running twice.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }



        /// <summary>
        /// get
        /// </summary>
        /// <param name="id">輸出代號</param>
        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileHttpJson2CsvRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>(true);
            // The lookup is by export_seq, not by exec_file_seq as in the list action.
            filter = filter.And(p => p.export_seq == id);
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

                // SingleOrDefaultAsync leaves Model null when no row matches.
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
                // Clears any error state left on the response before the success message is set.
                response.DidError = false;
                response.ErrorMessage = "";

                // The message is chosen from the repository's GetTotalRows, not from whether Model
                // is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);

                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }

            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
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
        /// put
        /// </summary>
        /// <param name="id">輸出代號</param>
        [HttpPut]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>> UpdateAsync(long id, SBPBatchSettingData.ViewModel.file_http_json2csvViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The raw request body is logged at Info level before the permission check, so denied
            // attempts also appear in the log.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileHttpJson2CsvRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any export_seq in the body. For example, PUT id 7 with a
            // body whose export_seq is 9 updates record 7.
            entity.export_seq = id;
            try
            {
                // Writes need CanEditBatch, a separate permission from the CanBatch used by reads.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update only stages the change; nothing is stored until SaveAsync runs, and the
                // text passed to it carries the id.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the submitted entity as sent, not a copy re-read from
                    // storage.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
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
        /// Patch
        /// </summary>
        /// <param name="id">輸出代號</param>

        [HttpPatch]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>> PatchAsync(long id, Delta<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            // The Delta is logged as received, before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileHttpJson2CsvRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>(true);
            // This filter is used twice: once to load the current row and once to re-read it after
            // saving.
            filter = filter.And(p => p.export_seq == id);

            SBPBatchSettingData.ViewModel.file_http_json2csvViewModel item = null;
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

                // The stored row must be loaded first, because a Delta only holds the properties
                // the caller sent.
                item = await myRepository.SingleOrDefaultAsync(filter);

                if (item != null)
                {
                    // Patch copies only the properties present in the request onto the loaded row;
                    // every other field keeps its stored value.
                    entity.Patch(item);
                    myRepository.Update(item);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is recorded on the repository's own error flag, so the shared
                    // check below reports it like any repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";

                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is queried again after saving, so the response shows what the
                    // repository returns rather than the patched object in memory.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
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
        /// post
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>> InsertAsync(SBPBatchSettingData.ViewModel.file_http_json2csvViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileHttpJson2CsvRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>();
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
                // A null body, for example one that could not be bound to the view model, is
                // reported as an error instead of reaching the repository.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses entity.export_seq as it stands after InsertAsync.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.export_seq));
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
                    // The response returns the same entity instance that was passed to
                    // InsertAsync.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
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
        /// <param name="id">輸出代號</param>
        [HttpDelete]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new SBPBatchSettingData.Repository.FileHttpJson2CsvRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_http_json2csvViewModel>(true);
            filter = filter.And(p => p.export_seq == id);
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

                // The row is fetched first so it can be handed to DeleteAsync and echoed back to
                // the caller.
                var item = await myRepository.SingleOrDefaultAsync(filter);

                if (item != null)
                {
                    await myRepository.DeleteAsync(item);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Deleting an id that does not exist is not an error. The response succeeds
                    // with a "no data" message and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";

                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success, Model holds the row that was deleted, or null when nothing
                    // matched.
                    response.Model = item;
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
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
        /// 產生insert sql
        /// </summary>
        [HttpGet, Route("api/FileHttpJson2Csv/get_insert_sql/{export_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long export_seq)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileHttpJson2CsvRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // The permission check runs outside any try block, as does the rest of this action.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository builds the SQL text for the given export_seq, and the response
            // returns it as the Model string.
            response.Model = await myRepository.Get_insert_sqlAsync(export_seq);

            // A repository-reported failure is logged and closed here, and the success block below
            // is then skipped.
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
                // On success, Message is taken from the repository and ErrorMessage is cleared.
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
        /// 產生update sql
        /// </summary>
        [HttpGet, Route("api/FileHttpJson2Csv/get_update_sql/{export_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long export_seq)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileHttpJson2CsvRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Generating SQL requires only the read permission CanBatch, not CanEditBatch.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Model is the update statement text the repository produces for export_seq.
            response.Model = await myRepository.Get_update_sqlAsync(export_seq);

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
                // On success, Message is taken from the repository and ErrorMessage is cleared.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // Only the success path reaches this logging and Close; the failure branch above has
            // already done both.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
