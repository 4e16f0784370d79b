/*
 * Serves a Web API for parameter group records keyed by parameter_column_group: a keyword-filtered
 * paged list, lookup by key, full update, partial patch, insert, delete, and three read endpoints
 * that return strings built by the repository. Every action follows one pattern: read the login
 * user name, build a new ParameterGroupRepository over the controller's single CommSBPEntities
 * context, check an Auth permission (CanBatch for reads, CanEditBatch for writes), call the
 * repository, then copy its DidError, ErrorMessage and Message into a response envelope. Failures
 * are logged at Error level as the serialized response, successes at Warn level, and each path
 * that writes a log entry also calls Close on the repository.
 */
using Newtonsoft.Json;
using NLog;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using LinqKit;
using SBPUTIL;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The attribute only requires an authenticated caller; which operations that caller may run is
    /// decided inside each action by Auth.CanBatch or Auth.CanEditBatch.
    /// </summary>
    [Authorize]
    public class ParameterGroupController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so its DidError, ErrorMessage and Message state
        /// belongs to the current call; later steps in the same action read that state back to fill
        /// the response.
        /// </summary>
        private ParameterGroupRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository built by this
        /// instance, so all repository calls in a request share one context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action and passed to the repository,
        /// which receives it along with repository_name and the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed as the repository name to every ParameterGroupRepository this controller creates.
        /// </summary>
        private string repository_name = "ParameterGroup";

        /// <summary>
        /// Stamped on each response's Controller property and passed as the controller name to
        /// every WriteNLog call.
        /// </summary>
        string Controller = "ParameterGroup";
        public ParameterGroupController()
        {
            // The context is built here rather than in each action so that the repositories
            // created later in the request all share it.
            sbpDbContext = new CommSBPEntities();     
        }

#region ViewModel
        /// <summary>
        /// Builds a predicate from the optional keyword, asks the repository for one page of view
        /// models in the order chosen by order_type, and reports total rows alongside the rows in
        /// this page; pageSize and pageNumber are passed unchanged to QueryAsync and echoed on the
        /// response.
        /// </summary>
        [HttpGet]
        // GET api/ParameterGroup
        public async Task<ListModelResponse<parameter_groupViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0,bool order_type=true)
        {
            // The action name is used three ways: it is passed to the repository, set on the
            // response and written to the log.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();  
            myRepository = new ParameterGroupRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<parameter_groupViewModel> response = new ListModelResponse<parameter_groupViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Listing needs only read permission; a denied caller gets DidError with no Model,
                // and the repository is closed before the early return.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging inputs are echoed back before the query runs, so the caller sees them
                // even when the query fails.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

              
                // Starting the predicate at true means an empty or null keyword leaves it
                // unchanged, so every row qualifies.
                var filter = PredicateBuilder.New<parameter_groupViewModel>(true);

                // Keyword
                var inner_filter = PredicateBuilder.New<parameter_groupViewModel>(true);
                // The keyword is matched with Contains against two columns; for example keyword
                // "AB" keeps rows whose parameter_column_group or parameter_group_desc contains
                // "AB".
                if (!String.IsNullOrEmpty(keyword))
                {
                    // inner_filter has not been started, so in LinqKit this first Or replaces its
                    // default true instead of OR-ing with it; without that the keyword test would
                    // always pass.
                    inner_filter = inner_filter.Or(p => p.parameter_column_group.Contains(keyword));
                    inner_filter = inner_filter.Or(p => p.parameter_group_desc.Contains(keyword));

                    // The OR of the two columns is ANDed onto the outer filter, which keeps room
                    // to AND further conditions beside the keyword.
                    filter = filter.And(inner_filter);
                }


                // QueryAsync reports failure through the repository's DidError rather than by
                // throwing, which is why the flag is checked right after.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

              
                // TotalRows comes from the repository's count across all matches, while PageRows
                // counts only the items in the returned page, and the message below reports both.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message is chosen by the repository's total row count: any match gives the
                // count message, zero matches gives the no-data message, and both are successes.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format($"Total of records: {response.TotalRows},current of records:{response.PageRows}");
                }
                else
                {
                    response.Message = String.Format($"查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // An exception becomes a DidError response holding the exception text from
                // util.GetException, so the caller never gets an unhandled fault from the query.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format($"查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only a successful call reaches this point with DidError false, so the Warn entry and
            // Close here never repeat the ones on error paths.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); //最後成功
                myRepository.Close();
            }

            return response;
        }
        #endregion

        #region Basic Entity
        // GET api/ParameterGroup/5
        [HttpGet]
        public async Task<SingleModelResponse<parameter_groupViewModel>> GetAsync(string id)
        {
            //parameter_column_group 當KEY
            string action = "GetAsync";
            // Looks up one record by exact key match; a missing record is still a success with a
            // null Model.
            loginUserName = GetLoginUserName();  
            myRepository = new ParameterGroupRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<parameter_groupViewModel> response = new SingleModelResponse<parameter_groupViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id is compared for equality with parameter_column_group, so lookups are
            // exact rather than partial matches.
            var filter = PredicateBuilder.New<parameter_groupViewModel>(true);
            filter = filter.And(p => p.parameter_column_group == id);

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

                // Any repository failure surfaces through DidError instead of an exception, so
                // that flag is checked first.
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

                // Whether a row was found is judged by GetTotalRows and not by testing Model for
                // null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format($"查詢成功");
                }
                else
                {
                    response.Message = String.Format($"查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The failing id is put into the message so the log shows which key the lookup was
                // for.
                response.Message = String.Format($"查詢{id}失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); //最後成功
                myRepository.Close();
            }

            return response;
        }

        // PUT api/ParameterGroup/5
        [HttpPut]
        public async Task<SingleModelResponse<parameter_groupViewModel>> UpdateAsync(string id, parameter_groupViewModel entity)
        {
            //parameter_column_group 當KEY
            string action = "UpdateAsync";
            // Replaces the stored record keyed by the route id with the request body, using write
            // permission.
            loginUserName = GetLoginUserName();          
            myRepository = new ParameterGroupRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<parameter_groupViewModel> response = new SingleModelResponse<parameter_groupViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites whatever key the body carries, so the path decides which
            // record is updated.
            entity.parameter_column_group = id;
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

                // Update only stages the change; SaveAsync commits it and sets DidError and
                // Message on the repository, and the label passed to it names the key.
                myRepository.Update(entity);
                await myRepository.SaveAsync($"更新{id}");

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the request body as sent, not a copy re-read from the
                    // database.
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
            catch (Exception ext)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ext);
                response.Message = String.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); //最後成功
                myRepository.Close();
            }

            return response;
        }

        // PATCH api/ParameterGroup/5
        [HttpPatch]
        public async Task<SingleModelResponse<parameter_groupViewModel>> PatchAsync(string id, Delta<parameter_groupViewModel> entity)
        {
            string action = "PatchAsync";
            // Applies only the properties present in the request to the stored record: load it,
            // patch it, save it, then re-read it for the response.
            loginUserName = GetLoginUserName();      
            myRepository = new ParameterGroupRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<parameter_groupViewModel> response = new SingleModelResponse<parameter_groupViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try so the same key match serves both the load before
            // the patch and the re-read after saving.
            var filter = PredicateBuilder.New<parameter_groupViewModel>(true);
            //parameter_column_group 當KEY
            filter = filter.And(p => p.parameter_column_group == id);
            parameter_groupViewModel targetEntity = null;

            try
            {

                // Patching needs write permission, the same check as update, insert and delete.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Loading the current record first means properties absent from the Delta keep
                // their stored values.
                targetEntity = await myRepository.SingleOrDefaultAsync(filter);

                if (targetEntity != null)
                {
                    // Delta.Patch copies only the properties that were set in the request body
                    // onto the loaded record, which is then staged and saved.
                    entity.Patch(targetEntity);
                    myRepository.Update(targetEntity);
                    await myRepository.SaveAsync($"更新{id}");
                }
                else
                {
                    // A missing record is marked as an error on the repository itself, so the
                    // shared DidError check below handles it like a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                //有異常不可 再進資料庫找
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again after saving, so the response shows what the
                    // repository now returns for this key instead of the patched object in memory.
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
            catch (Exception ext)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ext);
                response.Message = String.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); //最後成功
                myRepository.Close();
            }

            return response;
        }

        // POST api/ParameterGroup
        [HttpPost]
        public async Task<SingleModelResponse<parameter_groupViewModel>> InsertAsync(parameter_groupViewModel entity)
        {
            //parameter_column_group 當KEY
            string action = "InsertAsync";
            // Adds the request body as a new record, using write permission; the body carries its
            // own key.
            loginUserName = GetLoginUserName();      
            myRepository = new ParameterGroupRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<parameter_groupViewModel> response = new SingleModelResponse<parameter_groupViewModel>();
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

                // A null body, as when nothing could be bound from the request, is marked as an
                // error on the repository instead of calling Insert.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save label includes the new record's key, so any message SaveAsync
                    // builds from it identifies the record.
                    await myRepository.SaveAsync($"新增{entity.parameter_column_group}");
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
                    // The response returns the body as sent, without re-reading the stored row.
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
            catch (Exception ext)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ext);
                response.Message = String.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); //最後成功
                myRepository.Close();
            }

            return response;
        }

        // DELETE api/ParameterGroup/5
        [HttpDelete]
        public async Task<SingleModelResponse<parameter_groupViewModel>> DeleteAsync(string id)
        {
            //parameter_column_group 當KEY
            string action = "DeleteAsync";
            // Deletes the record whose key equals the route id, after loading it so it can be
            // returned in the response.
            loginUserName = GetLoginUserName();
            myRepository = new ParameterGroupRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<parameter_groupViewModel> response = new SingleModelResponse<parameter_groupViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<parameter_groupViewModel>(true);
            filter = filter.And(p => p.parameter_column_group == id);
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

                // The record is loaded first because DeleteAsync takes the entity, not the key.
                var entity = await myRepository.SingleOrDefaultAsync(filter);

                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync($"刪除{id}");
                }
                else
                {
                    // A missing record is not treated as an error: DidError is set to false and
                    // only the message changes, so the caller gets a success with a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The entity loaded before deletion is returned, so the caller sees the values
                    // of the removed row.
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
            catch (Exception exf)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exf);
                response.Message = String.Format("刪除{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); //最後成功
                myRepository.Close();
            }

            return response;
        }
        #endregion


        #region additional
        [HttpGet]
        [Route("api/ParameterGroup/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string parameter_column_group)
        {
            // Returns a string built by the repository's Get_insert_sqlAsync for the given key,
            // using read permission; no try/catch wraps these steps, so an exception from the
            // repository leaves this method instead of becoming a DidError response.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new ParameterGroupRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
      
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Whatever Get_insert_sqlAsync returns is put directly into Model; its failure is read
            // from DidError afterwards.
            response.Model = await myRepository.Get_insert_sqlAsync(parameter_column_group);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure both ErrorMessage and Message carry the repository's ErrorMessage.
                response.Message = myRepository.ErrorMessage;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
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
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); //最後成功
                myRepository.Close();
            }

            return response;
        }

        [HttpGet]
        [Route("api/ParameterGroup/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string parameter_column_group)
        {
            // Returns a string built by the repository's Get_update_sqlAsync for the given key,
            // using read permission and the same envelope and logging as the insert variant.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new ParameterGroupRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The key comes from the query string, because the route template has no segment for
            // it.
            response.Model = await myRepository.Get_update_sqlAsync(parameter_column_group);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // Message repeats the repository's ErrorMessage, the same as the insert variant.
                response.Message = myRepository.ErrorMessage;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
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
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response)); //最後成功
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Synchronous lookup of a string from Get_max_parameter_group, with the key taken from the
        /// last route segment; this action sets neither Controller nor Action on the response,
        /// writes no log entries and calls Close on no path.
        /// </summary>
        [HttpGet]
        [Route("api/ParameterGroup/get_max_parameter_group/{parameter_column_group}")] 
        public SingleModelResponse<string> get_max_parameter_group(string parameter_column_group)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ParameterGroupRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();

            // A denied caller gets DidError with no Model, and the method returns straight away.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");               
                return response;
            }

            // The call is synchronous, and its failure is read from the repository's DidError
            // rather than caught as an exception.
            response.Model = myRepository.Get_max_parameter_group(parameter_column_group);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;

            }
            else
            {

                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;

            }       

            return response;
        }

        #endregion
    }
}
