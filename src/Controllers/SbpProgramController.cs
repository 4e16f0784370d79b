/*
 * Exposes Web API endpoints that create, list, fetch, replace, partially update and delete program
 * records keyed by ssis_program_set_no, plus two endpoints that return insert or update SQL text
 * the repository generates for one record. Each action reads the login user name, builds a new
 * SbpProgramRepository over the context created in the constructor, checks Auth (CanBatch for
 * reads, CanEditBatch for writes), calls the repository, and copies its DidError, ErrorMessage and
 * Message into a response envelope stamped with controller and action names. Write actions log the
 * request body at Info, failures are logged at Error and successes at Warn. The repository is
 * closed either in the branch that reports a failure or in the shared success check just before
 * returning.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using LinqKit;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using Newtonsoft.Json;
using SBPUTIL;

namespace LandeTo.Controllers
{
    [Authorize]
    public class SbpProgramController : BaseApiController
    {
        /// <summary>
        /// Replaced by a new repository at the start of each action; after every repository call
        /// the action reads its DidError, ErrorMessage and Message to decide what to return.
        /// </summary>
        private SbpProgramRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to each repository the actions build, so
        /// every repository made by this instance works on the same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor together with the user name and action name.
        /// </summary>
        private string repository_name = "SbpProgram";
        /// <summary>
        /// Stamped on every response and passed to every log call so entries can be traced to this
        /// controller.
        /// </summary>
        private string Controller = "SbpProgram";

        public SbpProgramController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        #region InsertApi
        /// <summary>
        /// Requires CanEditBatch. The body is logged before the permission check, so denied
        /// attempts are recorded too. On success the posted entity itself is returned as Model, not
        /// a copy read back from the store.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<sbp_programViewModel>> InsertAsync(sbp_programViewModel entity)
        {
            string action = "InsertAsync";
            
            this.loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            this.myRepository = new SbpProgramRepository(sbpDbContext, this.loginUserName, this.repository_name, action);

            SingleModelResponse<sbp_programViewModel> response = new SingleModelResponse<sbp_programViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // The repository already exists at this point, so the denied branch closes it
                // before returning.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                if (entity != null)
                {
                    // The key is captured so the save description names the record: a key of P001
                    // gives the insert label followed by P001.
                    string ssis_program_set_no = entity.ssis_program_set_no;
                    await this.myRepository.InsertAsync(entity);
                    await this.myRepository.SaveAsync(string.Format("新增{0}", ssis_program_set_no));
                }
                else
                {
                    // A missing body is recorded on the repository rather than thrown, so it
                    // reaches the client through the same DidError branch below as a failed save.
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
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the permission check, insert or save ends up here; the
                // exception text goes to ErrorMessage and a generic insert-failed message to
                // Message.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            // Only runs when no branch above set DidError; the error branches have already closed
            // the repository, so Close happens once per request.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
        #endregion

        #region GetApi   
        /// <summary>
        /// Requires CanBatch. keyword filters by substring on two columns; pageSize, pageNumber and
        /// order_type are passed unchanged to QueryAsync and echoed in the response.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<sbp_programViewModel>> GetListsAsync(String keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            this.loginUserName = GetLoginUserName();
            this.myRepository = new SbpProgramRepository(sbpDbContext, this.loginUserName, this.repository_name, action);

            ListModelResponse<sbp_programViewModel> response = new ListModelResponse<sbp_programViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting with a true default means an empty or null keyword leaves the filter
                // matching all rows.
                var filter = PredicateBuilder.New<sbp_programViewModel>(true);
                var filterOr = PredicateBuilder.New<sbp_programViewModel>(true);
                if (!string.IsNullOrEmpty(keyword))
                {
                    // LinqKit's starter uses its true default only while no condition has been
                    // added, so the first Or replaces it rather than ORing with true, which would
                    // match every row. With keyword ETL, a row matches when either its set number
                    // or its description contains ETL.
                    filterOr = filterOr.Or(p => p.ssis_program_set_no.Contains(keyword));
                    filterOr = filterOr.Or(p => p.program_desc.Contains(keyword));

                    //將filterOr附加0filter
                    filter = filter.And(filterOr);
                }
                // GetTotalRows is read after this call, so the query must run first for the totals
                // to describe this request.
                response.Model = await this.myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository while PageRows counts the rows actually
                // returned; with 45 matches and 20 returned the message reads "Total of records:
                // 45,current of records:20".
                response.TotalRows = this.myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // Zero matches is still a success; only the message changes to the no-data text.
                if (this.myRepository.GetTotalRows() > 0)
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
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
        #endregion

        #region GetApi

        /// <summary>
        /// Requires CanBatch. Looks up one record by exact key match on ssis_program_set_no.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<sbp_programViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";

            this.loginUserName = GetLoginUserName();
            this.myRepository = new SbpProgramRepository(sbpDbContext, this.loginUserName, this.repository_name, action);

            SingleModelResponse<sbp_programViewModel> response = new SingleModelResponse<sbp_programViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try block; only the lookup itself runs inside it.
            var filter = PredicateBuilder.New<sbp_programViewModel>(true);
            filter = filter.And(p => p.ssis_program_set_no == id);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // Found versus not found is decided by the repository's row count, not by testing
                // Model, and not found is reported as success with the no-data message.
                if (this.myRepository.GetTotalRows() > 0)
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
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
        #endregion

        #region UpdateApi
        /// <summary>
        /// Requires CanEditBatch. Replaces the whole record with the request body and returns the
        /// body as Model.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<sbp_programViewModel>> UpdateAsync(string id, sbp_programViewModel entity)
        {
            string action = "UpdateAsync";

            this.loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            this.myRepository = new SbpProgramRepository(sbpDbContext, this.loginUserName, this.repository_name, action);
            SingleModelResponse<sbp_programViewModel> response = new SingleModelResponse<sbp_programViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites whatever key the body carries, so the URL decides which
            // record is updated. This runs before the try block and the permission check.
            entity.ssis_program_set_no = id;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // Update marks the entity and SaveAsync writes it; the save description is the
                // update label followed by the id.
                this.myRepository.Update(entity);
                await this.myRepository.SaveAsync(string.Format("更新{0}", id));

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    // The repository's ErrorMessage is passed through even on success, whereas
                    // InsertAsync and PatchAsync clear it to an empty string.
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // Unlike the other actions, the failure message here includes the id.
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
        #endregion
        #region PatchApi
        /// <summary>
        /// Requires CanEditBatch. The Delta carries only the properties the client sent; the
        /// current record is loaded, those properties are applied to it, it is saved, and the
        /// stored record is read again for the response.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<sbp_programViewModel>> PatchAsync(string id, Delta<sbp_programViewModel> entity)
        {
            string action = "PatchAsync";

            this.loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            this.myRepository = new SbpProgramRepository(sbpDbContext, this.loginUserName, this.repository_name, action);

            SingleModelResponse<sbp_programViewModel> response = new SingleModelResponse<sbp_programViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same key filter is used twice, once to load the record before patching and once
            // to re-read it after saving.
            var filter = PredicateBuilder.New<sbp_programViewModel>(true);
            filter = filter.And(p => p.ssis_program_set_no == id);

            sbp_programViewModel item = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // A record is needed before anything can be patched, so a missing id becomes an
                // error here, unlike DeleteAsync, which treats a missing id as success.
                item = await this.myRepository.SingleOrDefaultAsync(filter);
                if (item != null)
                {
                    // Only the properties present in the request are copied onto the loaded item;
                    // a body containing just program_desc changes only that column and leaves the
                    // rest as loaded.
                    entity.Patch(item);
                    this.myRepository.Update(item);
                    await this.myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料異常";
                }

                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    // Re-querying after the save lets Model reflect what the store now holds
                    // rather than the in-memory patched item.
                    response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
        #endregion
        #region DeleteApi
        /// <summary>
        /// Requires CanEditBatch. Loads the record by key, deletes it if it exists, and returns the
        /// loaded record as Model.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<sbp_programViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";

            this.loginUserName = GetLoginUserName();
            this.myRepository = new SbpProgramRepository(sbpDbContext, this.loginUserName, this.repository_name, action);
            SingleModelResponse<sbp_programViewModel> response = new SingleModelResponse<sbp_programViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<sbp_programViewModel>(true);
            filter = filter.And(p => p.ssis_program_set_no == id);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                // The record is loaded before deletion so it can be returned in the response after
                // it has been removed.
                var model = await this.myRepository.SingleOrDefaultAsync(filter);
                if (model != null)
                {
                    await this.myRepository.DeleteAsync(model);
                    await this.myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Deleting an id that does not exist is reported as success with a no-data
                    // message and DidError explicitly false, so repeating a delete gives the same
                    // non-error result.
                    this.myRepository.DidError = false;
                    this.myRepository.Message = "查無資料";
                }
                if (!this.myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    // model was captured before DeleteAsync, so the client receives the deleted
                    // record's values, or the lookup's result when nothing matched.
                    response.Model = model;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
        #endregion

        #region sql語法自動組合API

        /// <summary>
        /// Requires CanBatch and is served on the explicit route api/SbpProgram/get_insert_sql.
        /// Returns as Model the insert SQL text the repository builds for the given id. This action
        /// has no try/catch, so an exception from the repository leaves the action instead of
        /// becoming an error envelope.
        /// </summary>
        [HttpGet]
        [Route("api/SbpProgram/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string id)
        {
            string action = "getInsertSQLAsync";

            this.loginUserName = GetLoginUserName();
            this.myRepository = new SbpProgramRepository(sbpDbContext, this.loginUserName, this.repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // The permission check sits outside any try block here, and the denied branch still
            // closes the repository before returning.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }

            // The generated SQL string is placed in Model unchanged; whether generation succeeded
            // is read from the repository's DidError right after.
            response.Model = await this.myRepository.Get_insert_sqlAsync(id);          
            if (this.myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = this.myRepository.ErrorMessage;
                response.Message = this.myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = this.myRepository.Message;
            }

            // Mirrors the other actions: on success the Warn log and Close happen here, while the
            // error branch above has already closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
        #endregion

        #region sql語法自動組合API

        /// <summary>
        /// Requires CanBatch and is served on api/SbpProgram/get_update_sql. Same flow as
        /// getInsertSQLAsync, but the repository builds update SQL for the given id, and exceptions
        /// likewise are not caught inside the action.
        /// </summary>
        [HttpGet]
        [Route("api/SbpProgram/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string id)
        {
            string action = "getUpdateSQLAsync";

            this.loginUserName = GetLoginUserName();
            this.myRepository = new SbpProgramRepository(sbpDbContext, this.loginUserName, this.repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }

            // The returned string goes to Model as-is; DidError on the repository, not the
            // string's content, decides whether the response reports failure.
            response.Model = await this.myRepository.Get_update_sqlAsync(id);           
            if (this.myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = this.myRepository.ErrorMessage;
                response.Message = this.myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = this.myRepository.Message;
            }

            // Reached only when the repository reported no error; the failure branch has already
            // logged and closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }
        #endregion

    }
}
