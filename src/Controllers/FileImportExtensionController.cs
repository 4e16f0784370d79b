/*
 * Serves create, read, update, patch and delete endpoints for file_import_extensionViewModel
 * records keyed by exec_file_seq. It also has two GET routes that return the string the repository
 * builds as insert or update SQL for one key. Every action follows the same sequence: record the
 * action name and the login user, build a fresh FileImportExtensionRepository on the controller's
 * shared CommSBPEntities context, check permission, call the repository, then copy the
 * repository's DidError, ErrorMessage and Message into the response envelope. Reads need
 * Auth.CanBatch and writes need Auth.CanEditBatch. Failures are logged to NLog at Error level and
 * successes at Warn level, and the repository is closed on whichever path builds the response.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using LinqKit;
using NLog;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 批次設定-轉置檔匯入追蹤檔設定  
    /// </summary>
    [Authorize]
    public class FileImportExtensionController : BaseApiController
    {

        /// <summary>
        /// Repository for the action in progress. Each action reassigns it at its start, so it only
        /// holds the instance created by the latest call, and that action closes it before
        /// returning.
        /// </summary>
        private FileImportExtensionRepository myRepository;
        /// <summary>
        /// Data context created once in the constructor and handed to every repository this
        /// controller instance builds, so all of them share one context.
        /// </summary>
        private CommSBPEntities sbpDbContext;

        /// <summary>
        /// Refreshed from GetLoginUserName at the top of each action and passed into the repository
        /// constructor.
        /// </summary>
        private String loginUserName;
        /// <summary>
        /// Passed as the third repository constructor argument in every action.
        /// </summary>
        private String repository_name = "FileImportExtension";
        /// <summary>
        /// Stamped onto each response's Controller property and used as the controller name in
        /// every NLog entry.
        /// </summary>
        private String Controller = "FileImportExtension";

        /// <summary>
        /// The context is opened per controller instance, not per action; each action's repository
        /// reuses it.
        /// </summary>
        public FileImportExtensionController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 取list
        /// </summary>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>> GetListsAsync(int pageSize = 0, int pageNumber = 0)
        {

            // The action string goes to the repository, to every log call and to response.Action,
            // so log entries and responses can be matched to the endpoint.
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportExtensionRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>();

            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Listing needs only the batch read permission. On denial the response carries
                // DidError with the no-permission message, is logged at Error level, and the
                // repository is closed before the early return, so the success block at the end is
                // never reached.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // The paging inputs are echoed back unchanged. Both default to 0 when the query
                // string omits them, and those zeros are passed to QueryAsync as they are.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // A predicate seeded with true matches every row, so no filtering is applied here
                // and only the paging that QueryAsync applies limits the result.
                var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>(true);

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);

                // The repository reports failures through its DidError flag rather than by
                // throwing, so the flag is checked after the await. On failure the repository's
                // messages are copied, logged, and the repository is closed before returning.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count across all pages, while PageRows counts what
                // this page returned. For example, 25 total rows with a page of 10 gives the
                // message "Total of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    // A zero total is still a success (DidError stays false); only the message
                    // changes.
                    response.Message = String.Format("查詢無資料");
                }

            }
            catch (Exception e)
            {
                // Any exception becomes a DidError response carrying the text from
                // util.GetException. The repository is closed here, and because DidError is now
                // true the success block below does not close it a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            // Only a successful run reaches here with DidError false. It is logged at Warn level
            // and closes the repository, which every failure branch above has already done for
            // itself.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            return response;
        }


        /// <summary>
        /// 取單筆
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>> GetAsync(long id)
        {

            var action = "GetAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileImportExtensionRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel> response =
                new SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>();

            response.Controller = Controller;
            response.Action = action;

            // Built before the try: matches the one record whose exec_file_seq equals the
            // requested id.
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {

                // Reading a single record also needs only CanBatch.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // SingleOrDefaultAsync yields null when no record matches. Model then stays null,
                // and this is still reported as success unless the repository flagged an error.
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
                // The message depends on the repository's row count after the lookup. Above zero
                // gives the found message; otherwise the no-data message is used. For example, id
                // 7 with no record gives "查詢7無資料" with DidError false.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", id);
                }



            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("查詢{0}失敗", id);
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
        /// 單筆更新
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>> UpdatAsynce(long id, file_import_extensionViewModel entity)
        {

            var action = "UpdatAsynce";
            loginUserName = GetLoginUserName();

            // The raw request body is logged at Info level before the permission check, so even a
            // rejected update leaves a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportExtensionRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel> response =
                new SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>();

            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites any exec_file_seq the body carried, so the record updated is
            // always the one named in the URL.
            entity.exec_file_seq = id;

            try
            {
                // Writes need the stronger CanEditBatch permission, not CanBatch.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // Update only stages the entity; nothing is stored until SaveAsync, which is given
                // a description such as "更新12" for id 12 and reports failure through DidError.
                myRepository.Update(entity);
                await myRepository.SaveAsync(String.Format("更新{0}", id));

                if (!myRepository.DidError)
                {

                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is the entity as received from the caller, with the key taken from the
                    // route, not a record read back after saving.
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
                response.ErrorMessage = util.GetException(e);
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

        /// <summary>
        /// 單筆更新
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>> PatchAsync(long id, [FromBody] Delta<SBPBatchSettingData.ViewModel.file_import_extensionViewModel> entity)
        {

            var action = "PatchAsync";
            loginUserName = GetLoginUserName();

            // The incoming Delta is serialized and logged at Info level before the permission
            // check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportExtensionRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel> response =
                new SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>();

            response.Controller = Controller;
            response.Action = action;


            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            SBPBatchSettingData.ViewModel.file_import_extensionViewModel dbEntity = null;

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

                // The stored row is loaded first because the Delta carries only the properties the
                // client sent. Patch copies just those onto the loaded entity, every other field
                // keeps its stored value, and the merged entity is then staged and saved.
                dbEntity = await myRepository.SingleOrDefaultAsync(filter);

                if (dbEntity != null)
                {
                    entity.Patch(dbEntity);
                    myRepository.Update(dbEntity);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }
                else
                { 
                    // A missing row is reported by setting the repository's error state directly,
                    // so the shared DidError check below handles it like a save failure. Message
                    // is not set here, so the response takes whatever Message the repository
                    // already holds.
                    myRepository.DidError = true; 
                    myRepository.ErrorMessage = "查無資料異常";
                }
                

                if (!myRepository.DidError)
                {

                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save the record is read again with the same filter, so
                    // the response shows the stored state after patching rather than the in-memory
                    // merge.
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
                response.ErrorMessage = util.GetException(e);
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


        /// <summary>
        /// 單筆新增
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>> InsertAsync(file_import_extensionViewModel entity)
        {

            var action = "InsertAsync";
            loginUserName = GetLoginUserName();

            // The request body is logged at Info level before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileImportExtensionRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel> response =
                new SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>();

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

                // A null body, meaning nothing was bound from the request, is turned into an error
                // through the repository's flags instead of reaching Insert.
                if (entity != null)
                { 
                    myRepository.Insert(entity);
                    // The save description uses exec_file_seq as it stands on the entity before
                    // the save runs.
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_file_seq));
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
                    // Model is the same object passed to Insert, returned as it stands after
                    // SaveAsync.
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
                response.ErrorMessage = util.GetException(e);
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
        /// 單筆刪除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>> DeleteAsync(long id)
        {

            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileImportExtensionRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel> response =
                new SingleModelResponse<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>();

            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_import_extensionViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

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

                // The row is looked up first so that a missing id is handled without calling
                // DeleteAsync.
                var entity = await myRepository.SingleOrDefaultAsync(filter);

                if (entity != null)
                {
                    // DeleteAsync and SaveAsync run in this order; the removal is stored by the
                    // save, whose DidError is checked below.
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(String.Format("刪除{0}", id));
                }else
                {
                    // A missing row counts as success: DidError is false, Message becomes "查無資料"
                    // and Model is null. Deleting the same id twice therefore returns a non-error
                    // response both times.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";

                }

                if (!myRepository.DidError)
                {

                    response.DidError = false;
                    // ErrorMessage is copied from the repository rather than cleared, so it
                    // carries whatever that repository instance holds.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("刪除{0}失敗", id);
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
        /// Attribute route GET api/tb_file_ext_set/get_insert_sql/{exec_file_seq}; Model is set to
        /// the string Get_insert_sqlAsync produces for that key.
        /// </summary>
        [HttpGet]
        [Route("api/tb_file_ext_set/get_insert_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            var action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileImportExtensionRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response =
                new SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;

            // This check and the repository call are not inside a try block, so an exception from
            // them propagates to the Web API pipeline instead of becoming a DidError response.
            // Reading the generated string needs only CanBatch.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

                return response;
            }


            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);
            // As in the other actions, failure is read from the repository's DidError flag after
            // the await; on failure the messages are copied and logged, and the repository is
            // closed.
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
                // On success Model keeps the string returned by the repository, and Message is
                // taken from the repository.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // The failure branch has already set DidError and closed the repository, so this block
            // runs only on success and closes it there.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }



        /// <summary>
        /// Attribute route GET api/tb_file_ext_set/get_update_sql/{exec_file_seq}. It mirrors the
        /// insert route, but Model is set from Get_update_sqlAsync, and the same CanBatch check
        /// applies.
        /// </summary>
        [HttpGet]
        [Route("api/tb_file_ext_set/get_update_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            var action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileImportExtensionRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response =
                new SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;

            // Like the insert route, the permission check and the call that follows run without a
            // try block.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

                return response;
            }

            // On failure the repository's messages are copied and logged at Error level, and the
            // repository is closed there.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);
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

            // Runs only on success, logs at Warn level and closes the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
      


    }
}
