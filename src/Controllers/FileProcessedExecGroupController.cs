/*
 * Exposes a Web API for rows keyed by exec_file_seq that link a batch number to an SSIS program
 * set and an exec group. It offers a paged, filtered list, a single read, a full update, a partial
 * patch, an insert, a delete, and two endpoints that return SQL text produced by the repository.
 * Each action gets the login name, builds a FileProcessedExecGroupRepository over the controller's
 * single CommSBPEntities context, checks an Auth permission, calls the repository, and copies the
 * repository's DidError, ErrorMessage and Message into a response envelope. Failures are logged at
 * Error level and successes at Warn level through WriteNLog, using the serialized response, and
 * each branch that builds a response also closes the repository.
 */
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
using LinqKit;
using Newtonsoft.Json;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 上傳檔案批號對應程式集
    /// </summary>
    [Authorize]
    public class FileProcessedExecGroupController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so the repository in use always belongs to the
        /// current action. Its DidError, ErrorMessage and Message properties are how it reports
        /// outcomes back to this controller, alongside any exceptions.
        /// </summary>
        private FileProcessedExecGroupRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller builds,
        /// so all repository work in one controller instance shares the same context object.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository
        /// together with the repository name and the action name.
        /// </summary>
        private string loginUserName;

        //控制器名
        private readonly string repository_name = "FileProcessedExecGroup";
        /// <summary>
        /// Written into every response's Controller field and passed as the controller tag to every
        /// WriteNLog call, so responses and log lines from this class carry the same label.
        /// </summary>
        private readonly string Controller = "FileProcessedExecGroup";

        /// <summary>
        /// 建構子
        /// </summary>
        public FileProcessedExecGroupController()
        {
            // Only the context is created here. The repository is built later because its
            // constructor also needs the login user name and the action name, which are known only
            // inside each action.
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 查詢
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<file_processed_exec_groupViewModel>> GetListsAsync(
            long? exec_file_seq = null,string ssis_program_set_no="",string exec_group="",
            string ssis_program_set_desc="",
            int pageSize = 0, int pageNumber = 0)
        {
            // The action name is reused for the repository, the response's Action field and every
            // log entry written during this call.
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // Built before the permission check so that the denied path can also call Close on it.
            myRepository = new FileProcessedExecGroupRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_processed_exec_groupViewModel> response = new ListModelResponse<file_processed_exec_groupViewModel>();

            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Listing needs only the read permission CanBatch, while the write actions below
                // check CanEditBatch. A denied call returns DidError true without running any
                // query.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");

                    // The denied response is serialized into the Error log. Close runs here
                    // because the early return skips the closing code at the end of the method.
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging values are echoed back unchanged and passed as-is to QueryAsync. This
                // method applies no bounds to them beyond the parameters' zero defaults.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                //處理查詢
                //ExpressionStarter物件
                ExpressionStarter<file_processed_exec_groupViewModel> predFilter = PredicateBuilder.New<file_processed_exec_groupViewModel>(true);
                //如果id有值
                if (exec_file_seq.HasValue)
                {
                    // The builder starts from an always-true predicate, so with no filters every
                    // row matches, and each supplied filter narrows the result with AND. For
                    // example, exec_file_seq 5 and exec_group "A" give p => true &&
                    // p.exec_file_seq == 5 && p.exec_group.Contains("A"). Empty strings and a null
                    // exec_file_seq add nothing.
                    predFilter = predFilter.And(p => p.exec_file_seq == exec_file_seq);
                }
                //如果name不為null或空值
                if (!String.IsNullOrEmpty(ssis_program_set_no))
                {
                    // The text filters use Contains, which is a substring match rather than
                    // equality, so ssis_program_set_no "01" also matches "A010".
                    predFilter = predFilter.And(p => p.ssis_program_set_no.Contains(ssis_program_set_no));
                }
                if (!String.IsNullOrEmpty(exec_group))
                {
                    predFilter = predFilter.And(p => p.exec_group.Contains(exec_group));
                }
                if (!String.IsNullOrEmpty(ssis_program_set_desc))
                {
                    predFilter = predFilter.And(p => p.ssis_program_set_desc.Contains(ssis_program_set_desc));
                }
                
                // Filtering and paging both happen in the repository. Its outcome is read from
                // myRepository.DidError, so that flag is checked before any counts are taken.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predFilter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count of matching rows, while PageRows counts only
                // the rows in the returned page. If the repository reports 25 and the page holds
                // 10, the message reads "Total of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }

            }
            catch (Exception exp)
            {
                // Any exception from building the filter, running the query or reading the counts
                // lands here. The catch closes the repository itself because the check below only
                // closes on success.
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }
            // Only a call that did not fail reaches this branch. Every error branch above has
            // already logged and closed, so Close runs once per call.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 查詢某一筆資料
        /// </summary>
        /// <param name="id">排程code</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_processed_exec_groupViewModel>> GetAsync(long id)
        {
            var action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileProcessedExecGroupRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_processed_exec_groupViewModel> response = new SingleModelResponse<file_processed_exec_groupViewModel>();

            response.Controller = Controller;
            response.Action = action;
            //ExpressionStarter物件
            ExpressionStarter<file_processed_exec_groupViewModel> predFilter = PredicateBuilder.New<file_processed_exec_groupViewModel>(true);
            // The id is matched against exec_file_seq, the same key used by update, patch and
            // delete.
            predFilter = predFilter.And(p => p.exec_file_seq == id);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // When no row matches, SingleOrDefaultAsync yields null. That case is not treated
                // as an error; it is reflected only in the message.
                response.Model = await myRepository.SingleOrDefaultAsync(predFilter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The flags are reset explicitly, so a successful read always returns DidError
                // false and an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                // The message is chosen from the repository's row count, not by testing Model for
                // null, so it relies on the repository updating that count during
                // SingleOrDefaultAsync.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢成功");
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }

            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                // The failure message includes the id; for id 42 it reads "查詢42失敗".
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
        /// 修改
        /// </summary>
        /// <param name="id">排程code</param>
        /// <param name="entity">資料模型</param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<file_processed_exec_groupViewModel>> UpdateAsync(long id, file_processed_exec_groupViewModel entity)
        {
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // Write actions log the incoming body at Info level before the permission check, so
            // denied attempts still leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileProcessedExecGroupRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_processed_exec_groupViewModel> response = new SingleModelResponse<file_processed_exec_groupViewModel>();

            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites the body's key, so the row updated is the one named in the
            // URL even if the body carries a different exec_file_seq.
            entity.exec_file_seq = id;

            try
            {
                // Writes require CanEditBatch, a separate permission from the CanBatch used by the
                // read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update stages the entity and SaveAsync commits it with the label "更新{id}", and
                // the result is read from the repository flags afterwards. Unlike PatchAsync, the
                // entity sent is used as-is, without loading the stored row first.
                myRepository.Update(entity);
                await myRepository.SaveAsync(String.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The returned model is the request entity with its key set, not a fresh read
                    // from the database.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Closing here on failure pairs with the !response.DidError check at the end,
                    // which then skips a second Close.
                    myRepository.Close();

                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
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
        /// 部份修改
        /// </summary>
        /// <param name="id">排程code</param>
        /// <param name="entity">資料模型</param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<file_processed_exec_groupViewModel>> PatchAsync(long id, Delta<file_processed_exec_groupViewModel> entity)
        {
            var action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileProcessedExecGroupRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_processed_exec_groupViewModel> response = new SingleModelResponse<file_processed_exec_groupViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //ExpressionStarter物件
            ExpressionStarter<file_processed_exec_groupViewModel> predFilter = PredicateBuilder.New<file_processed_exec_groupViewModel>(true);
            // The same key predicate is used twice: once to load the row before patching and once
            // to re-read it after saving.
            predFilter = predFilter.And(p => p.exec_file_seq == id);

            file_processed_exec_groupViewModel file_processed_exec_group = null;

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
                // The stored row is loaded first because the Delta holds only the properties the
                // request set. Patch copies those onto the loaded object and leaves every other
                // property at its stored value.
                file_processed_exec_group = await myRepository.SingleOrDefaultAsync(predFilter);
                if (file_processed_exec_group != null)
                {
                    entity.Patch(file_processed_exec_group);
                    myRepository.Update(file_processed_exec_group);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is turned into an error through the repository's own flags, so
                    // the shared failure branch below reports it with "查無資料異常" and no save is
                    // attempted.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving, so the response shows what the
                    // repository returns after the patch rather than the in-memory object.
                    response.Model = await myRepository.SingleOrDefaultAsync(predFilter);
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
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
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
        /// 異動一筆
        /// </summary>
        /// <param name="entity">資料模型</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<file_processed_exec_groupViewModel>> InsertAsync(file_processed_exec_groupViewModel entity)
        {
            var action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileProcessedExecGroupRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_processed_exec_groupViewModel> response = new SingleModelResponse<file_processed_exec_groupViewModel>();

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
                // A null body skips the insert and is reported as an error through the repository
                // flags, which leads into the failure branch below.
                if (entity != null)
                {
                    // InsertAsync stages the row and SaveAsync commits it. The save label uses
                    // entity.exec_file_seq as it stands after InsertAsync has run.
                    await myRepository.InsertAsync(entity);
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
                    // The response returns the same entity object that was passed to the
                    // repository.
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
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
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
        /// 刪除某一筆資料
        /// </summary>
        /// <param name="id">排程code</param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<file_processed_exec_groupViewModel>> DeleteAsync(long id)
        {
            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileProcessedExecGroupRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_processed_exec_groupViewModel> response = new SingleModelResponse<file_processed_exec_groupViewModel>();

            response.Controller = Controller;
            response.Action = action;
            //ExpressionStarter物件
            ExpressionStarter<file_processed_exec_groupViewModel> predFilter = PredicateBuilder.New<file_processed_exec_groupViewModel>(true);
            predFilter = predFilter.And(p => p.exec_file_seq == id);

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
                // The row must be loaded first because the repository's DeleteAsync takes the
                // entity, not the key.
                var file_processed_exec_group = await myRepository.SingleOrDefaultAsync(predFilter);
                if (file_processed_exec_group != null)
                {
                    
                    await myRepository.DeleteAsync(file_processed_exec_group);
                    await myRepository.SaveAsync(String.Format("刪除{0}", id));

                }
                else
                {
                    // Deleting a row that does not exist counts as success: DidError is false,
                    // Message becomes "查無資料" and Model stays null. Callers must check Model or
                    // Message to tell this case apart from a real deletion.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response carries the deleted row's data as it was loaded
                    // before removal.
                    response.Model = file_processed_exec_group;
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
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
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
        /// 取新增INSERT TSQL
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileProcessedExecGroup/get_insert_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            var action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileProcessedExecGroupRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;

            // Producing the SQL text needs only the read permission CanBatch. Unlike the actions
            // above, this method has no try/catch, so an exception from the repository leaves the
            // method without an error response being built here.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            //取得INSERT TSQL
                response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);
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
            // Only the else branch above leads here, and that branch has not closed the repository
            // yet, so this is the single Close for a successful call.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

        /// <summary>
        /// 取修改UPDATE TSQL
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileProcessedExecGroup/get_update_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            var action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileProcessedExecGroupRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;

            // Uses the same read permission and early-return pattern as the INSERT variant.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            //取得UPDATE TSQL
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
            // As in the other actions, the success log and Close run only when no error branch has
            // already closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

    }
}
