/*
 * Exposes HTTP endpoints that list, read, update, patch, insert and delete
 * file_ftp_down_extensionViewModel records keyed by exec_file_seq, plus two endpoints that return
 * insert and update SQL text for one record. Every action follows one path: it reads the login
 * user name, builds a fresh FileFtpDownExtensionRepository over the single CommSBPEntities context
 * the controller owns, stamps the response with controller and action names, checks a permission,
 * calls the repository, and copies the repository's DidError, ErrorMessage and Message into the
 * response. Reads are gated by Auth.CanBatch and writes by Auth.CanEditBatch. Handled failures are
 * logged at Error level with the serialized response and successes at Warn level, and the
 * repository is closed on each of these exit paths. Handled failures are reported inside the
 * response body through DidError rather than by throwing.
 */
using LinqKit;
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using Newtonsoft.Json;
using LandeTo.Responses;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using System.Linq;
using System.Security.Claims;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requires an authenticated caller for every action; the permission checks inside each action
    /// apply on top of this attribute.
    /// </summary>
    [Authorize]
    public class FileFtpDownExtensionController : BaseApiController
    {
        /// <summary>
        /// Replaced with a new repository at the start of every action, so repository state such as
        /// DidError and Message belongs to the current action only; it is null until an action
        /// runs.
        /// </summary>
        private FileFtpDownExtensionRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to each repository the controller
        /// builds, so all of them share one database context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Handed to each repository's constructor together with the user name and the action name.
        /// </summary>
        private string repository_name = "FileFtpDownExtension";
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of every action, before the repository is
        /// built, so the repository receives the current caller's name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Written into every response's Controller field and used as the controller name in each
        /// log entry.
        /// </summary>
        private string Controller = "FileFtpDownExtension";

        /// <summary>
        /// Only the context is created here; the repository is built later in each action because
        /// its constructor needs the caller's name and the action name.
        /// </summary>
        public FileFtpDownExtensionController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 取得資料(多筆)
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>> GetListsAsync(int pageSize = 0, int pageNumber = 0)
        {
            // Returns a page of all records; the action name is handed to the repository and also
            // placed in the response and in the log entries.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            this.myRepository = new FileFtpDownExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // A failed permission check returns early with an error response and closes the
                // repository itself, because the common close at the end of the method is never
                // reached on this path.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                    this.myRepository.Close();
                    return response;
                }

                // The paging values are echoed back exactly as received, and with the defaults of
                // 0 they reach QueryAsync unchanged, so how 0 is treated depends on the
                // repository.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // A predicate seeded with true matches every row, so the list is unfiltered;
                // GetAsync shows how further conditions are joined onto such a predicate with And.
                ExpressionStarter<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel> filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>(true);
                response.Model = await this.myRepository.QueryAsync(pageSize, pageNumber, filter);

                // QueryAsync reports failure through the repository's DidError flag instead of
                // throwing, so the flag has to be checked after the await.
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));; ;
                    this.myRepository.Close();
                }
                else
                {
                    // TotalRows comes from the repository's count of matching rows while PageRows
                    // counts only the rows returned; if the repository reports 25 rows and returns
                    // 10, the message reads Total of records: 25,current of records:10.
                    response.TotalRows = this.myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();
                    if (this.myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    }
                    else
                    {
                        response.Message = string.Format("查詢無資料");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response carrying the text from
                // SBPUTIL.util.GetException, so the caller still receives a response object
                // instead of an unhandled fault.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            // Only successful calls reach this close; every error path has already closed the
            // repository, so each path closes it exactly once.
            if (!response.DidError)
            {
                // Successful results are logged at Warn level with the full serialized response,
                // including the returned model.
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Fetches the single record whose exec_file_seq equals id; a missing record is not treated
        /// as an error and leaves Model unset.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            this.myRepository = new FileFtpDownExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel> filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>(true);

            // The predicate becomes true And exec_file_seq == id, narrowing the lookup to the
            // requested key.
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                    this.myRepository.Close();
                    return response;
                }

                response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                    this.myRepository.Close();
                }
                else
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // The success message is chosen from the repository's row count rather than by
                    // checking Model for null; for id 7 with a row found the message is 查詢7成功,
                    // otherwise 查詢7無資料.
                    if (this.myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("查詢{0}成功", id);
                    }
                    else
                    {
                        response.Message = string.Format("查詢{0}無資料", id);
                    }
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Overwrites the stored record for id with the full entity from the body and returns that
        /// entity as it was sent, not a copy re-read from the database.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>> UpdateAsync(long id, SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged at Info level before the permission check, so even
            // rejected requests leave their payload in the log.
            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity)); ;
            this.myRepository = new FileFtpDownExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id replaces any exec_file_seq in the body; a PUT with id 5 and a body key
            // of 9 updates record 5.
            entity.exec_file_seq = id;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                    this.myRepository.Close();
                    return response;
                }

                // Update is followed by SaveAsync with a label such as 更新5, and the outcome of
                // both is read from DidError and Message rather than from an exception.
                this.myRepository.Update(entity);
                await this.myRepository.SaveAsync(string.Format("更新{0}", id));

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // The failure message includes the route id, so id 5 yields 更新5失敗.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Applies a partial update: only the properties set in the Delta are copied onto the
        /// stored record, so fields the caller omitted keep their current values.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>> PatchAsync(long id, Delta<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity)); ;
            this.myRepository = new FileFtpDownExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
            ExpressionStarter<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel> filter = PredicateBuilder.New <SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel entityFound = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                    this.myRepository.Close();
                    return response;
                }

                // The record must be loaded first because Patch writes onto an existing instance;
                // that patched instance is then the one passed to Update and saved.
                entityFound = await this.myRepository.SingleOrDefaultAsync(filter);
                if (entityFound != null)
                {
                    entity.Patch(entityFound);
                    this.myRepository.Update(entityFound);
                    await this.myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is turned into a repository error so the shared error
                    // branch below handles it; Message is not set here, so the response carries
                    // whatever Message the repository already holds.
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料異常";
                }

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    // After saving, the record is queried again with the same filter, and that
                    // result becomes the response model.
                    response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Adds the entity from the request body and, on success, echoes that same entity back as
        /// the model.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>> InsertAsync(SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity)); ;
            this.myRepository = new FileFtpDownExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;
          
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                    this.myRepository.Close();
                    return response;
                }

                // A null body is reported as an error with the message 查無資料來源資料 instead of being
                // passed to Insert.
                if (entity != null)
                {
                    this.myRepository.Insert(entity);
                    // The save label is formatted from entity.exec_file_seq at call time, before
                    // the save runs.
                    await this.myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                // Unlike the other actions, this failure message carries no key.
                response.Message = string.Format("新增失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            
            return response;
        }

        /// <summary>
        /// Deletes the record whose exec_file_seq equals id and returns the record that was loaded
        /// before deletion as Model.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            this.myRepository = new FileFtpDownExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel> filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_ftp_down_extensionViewModel>(true);

            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                    this.myRepository.Close();
                    return response;
                }
                // The record is looked up first, and DeleteAsync is given the loaded entity rather
                // than the id.
                var entityFound = await this.myRepository.SingleOrDefaultAsync(filter);
                if (entityFound != null)
                {
                    await this.myRepository.DeleteAsync(entityFound);
                    await this.myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Deleting a record that does not exist counts as success: DidError is forced
                    // to false and the message 查無資料 is returned with a null Model, so repeating a
                    // delete does not produce an error.
                    this.myRepository.DidError = false;
                    this.myRepository.Message = "查無資料";
                }

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    // Unlike the other success branches, ErrorMessage is copied from the
                    // repository here instead of being cleared to an empty string.
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    response.Model = entityFound;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));; ;
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("刪除{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 取得欄位insert SQL指令
        /// </summary>
        /// <returns>insert字串库命令</returns>
        [HttpGet]
        [Route("api/tb_file_ext_set/get_insert_sql/{exec_file_seq}")]

        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            // Returns, as the string in Model, the insert SQL the repository builds for the record
            // with this exec_file_seq; the action is reached through the explicit route under
            // api/tb_file_ext_set.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            this.myRepository = new FileFtpDownExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Reading the generated SQL needs only the read permission CanBatch, not CanEditBatch.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
                return response;
            }

            // No try block surrounds this call, so only failures the repository reports through
            // DidError become error responses; a thrown exception propagates out of the action.
            response.Model = await this.myRepository.Get_insert_sqlAsync(exec_file_seq);
            if (this.myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = this.myRepository.ErrorMessage;
                response.Message = this.myRepository.Message;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = this.myRepository.Message;
            }
            // As in the other actions, success closes the repository here, while the failure
            // branch above has already closed it.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Mirrors getInsertSQLAsync but asks the repository for the update SQL of the record with
        /// this exec_file_seq, with the same CanBatch check and, as there, no try block.
        /// </summary>
        [HttpGet]
        [Route("api/tb_file_ext_set/get_update_sql/{exec_file_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            this.myRepository = new FileFtpDownExtensionRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
                return response;
            }

            // On success the repository's Message is passed through unchanged, so its wording
            // comes from Get_update_sqlAsync.
            response.Model = await this.myRepository.Get_update_sqlAsync(exec_file_seq);
            if (this.myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = this.myRepository.ErrorMessage;
                response.Message = this.myRepository.Message;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = this.myRepository.Message;
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); ;
                this.myRepository.Close();
            }
            return response;
        }
    }
}
