/*
 * Exposes authenticated Web API actions that list, read, update, patch, insert and delete
 * config_col_index_loop records, and three more that ask the repository for generated insert SQL,
 * update SQL, or the highest table_index_seq of a table. Every action follows the same path: read
 * the login user name, build a fresh repository over the controller's one shared CommSBPEntities
 * context, stamp the response with controller and action names, check a batch permission, call the
 * repository, and copy its DidError, ErrorMessage and Message flags into the response. Reads and
 * the two SQL getters need Auth.CanBatch, while writes and the max-sequence lookup need
 * Auth.CanEditBatch. Failures are logged at Error level on the spot; on success the serialized
 * response is logged at Warn level, and the repository is closed after either outcome.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The attribute applies to every action, so an unauthenticated caller never reaches the
    /// Auth.CanBatch or Auth.CanEditBatch checks inside the methods.
    /// </summary>
    [Authorize]
    public class ConfigColIndexLoopController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so its DidError, ErrorMessage and Message
        /// belong to the current call only; it must be built before any branch that calls Close on
        /// it.
        /// </summary>
        SBPBatchSettingData.Repository.ConfigColIndexLoopRepository myRepository;
        /// <summary>
        /// One context per controller instance, handed to each repository built by the actions of
        /// that instance.
        /// </summary>
        SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository
        /// together with the action name.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to each repository constructor alongside the user and action names.
        /// </summary>
        string repository_name = "ConfigColIndexLoop";
        /// <summary>
        /// Copied into every response's Controller property and used as the controller name in each
        /// WriteNLog call.
        /// </summary>
        string Controller = "ConfigColIndexLoop";

        public ConfigColIndexLoopController()
        {
            // Created here rather than per action, so every repository built by this instance's
            // actions shares this one context.
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }

        /// <summary>
        /// 資料列表
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<config_col_index_loopViewModel>> GetListsAsync(
                    string schemaname, string tablename, string columnname, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name is reused for the repository, the response and every log entry
            // written by this call.
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ConfigColIndexLoopRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new ListModelResponse<config_col_index_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {

                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both starters are created with a default of true; LinqKit keeps that default
                // only while nothing has been added, and the first And or Or replaces it with the
                // given expression rather than combining with it.
                ExpressionStarter<config_col_index_loopViewModel> filter1 = PredicateBuilder.New<config_col_index_loopViewModel>(true);
                // Kept separate so the keyword conditions are ORed among themselves before being
                // ANDed as one group onto filter1.
                ExpressionStarter<config_col_index_loopViewModel> filter2 = PredicateBuilder.New<config_col_index_loopViewModel>(true);

                // The schema, table and column conditions are exact matches and are always
                // applied, so a list is scoped to one column's loop settings.
                filter1 = filter1.And(p => p.schemaname == schemaname);
                filter1 = filter1.And(p => p.tablename == tablename);
                filter1 = filter1.And(p => p.columnname == columnname);

                // With an empty or null keyword, filter2 is never used and only the three exact
                // matches apply.
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Because filter2 has not started yet, this first Or replaces its default
                    // true, so the group does not match every row. With keyword "abc" the final
                    // filter is schema, table and column equal to the arguments AND (job01, job02
                    // or job03 contains "abc").
                    filter2 = filter2.Or(p => p.job01.Contains(keyword));
                    filter2 = filter2.Or(p => p.job02.Contains(keyword));
                    filter2 = filter2.Or(p => p.job03.Contains(keyword));
                    filter1 = filter1.And(filter2);
                }

                // Paging values and order_type go to the repository unchanged, including the
                // defaults of 0 and true; the response's PageSize and PageNumber echo them back as
                // received.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter1, order_type);

                // The repository records query failures in its DidError flag rather than throwing,
                // so this flag has to be checked before the model is counted.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                // TotalRows comes from the repository's count for the whole filter, while PageRows
                // counts only the rows returned; for example 42 matching rows with 10 returned
                // gives "Total of records: 42,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A zero total picks the no-data message, and the response is still reported as a
                // success.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = $"Total of records: {response.TotalRows},current of records:{response.PageRows}";
                }
                else
                {
                    response.Message = $"查詢無資料";
                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = exp.GetException();
                response.Message = "查詢失敗";
            }

            // The success log and Close run only when DidError is false; on the error branches of
            // this action neither is reached.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }

        /// <summary>
        /// 取得單筆
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<config_col_index_loopViewModel>> GetAsync(string id)
        {
            var action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ConfigColIndexLoopRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<config_col_index_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try block and matches on the table_index_seq key
            // passed as id.
            ExpressionStarter<config_col_index_loopViewModel> filter = PredicateBuilder.New<config_col_index_loopViewModel>(true);
            filter = filter.And(p => p.table_index_seq == id);
            try
            {
                // A denied caller gets an error response that is logged and the repository is
                // closed before returning, so the final success block is never reached.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync yields null when nothing matches, and the response model
                // then carries that null.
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

                // Reset explicitly so a successful lookup always reports an empty error message.
                response.DidError = false;
                response.ErrorMessage = "";

                // Found versus not found is decided by the repository's row count after the
                // lookup, not by checking whether the model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = $"查詢{id}成功";
                }
                else
                {
                    response.Message = $"查詢{id}無資料";
                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = exp.GetException();
                response.Message = "查詢失敗";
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
        /// 更新資料
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<config_col_index_loopViewModel>> UpdateAsync(string id, config_col_index_loopViewModel entity)
        {
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before any permission check, so denied and
            // failed attempts still leave a record of the payload.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.ConfigColIndexLoopRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<config_col_index_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The id from the URL overwrites any key in the body, so the row updated is always the
            // one named in the route.
            entity.table_index_seq = id;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only marks the entity in the repository; nothing is written until
                // SaveAsync runs, and the label passed to it names the id being updated.
                myRepository.Update(entity);
                await myRepository.SaveAsync($"更新{id}");
                // SaveAsync reports its outcome through DidError instead of throwing, so the
                // result is read from the repository.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as it was sent, with the route id applied,
                    // not a copy reloaded from the database.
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
                response.ErrorMessage = exp.GetException();
                response.Message = $"更新{id}失敗";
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
        /// 不常用，除了測試之外，請勿使用，因為動態性較低
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<config_col_index_loopViewModel>> PatchAsync(string id, Delta<config_col_index_loopViewModel> entity)
        {
            var action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.ConfigColIndexLoopRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<config_col_index_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Like GetAsync, the filter matches only on the table_index_seq key.
            ExpressionStarter<config_col_index_loopViewModel> filter = PredicateBuilder.New<config_col_index_loopViewModel>(true);
            filter = filter.And(p => p.table_index_seq == id);

            config_col_index_loopViewModel model = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }



                // The stored row is loaded first so the Delta can be applied on top of it.
                model = await myRepository.SingleOrDefaultAsync(filter);
                if (model != null)
                {
                    // Delta.Patch copies onto the loaded model only the properties the client
                    // actually sent; every other column keeps its stored value.
                    entity.Patch(model);
                    myRepository.Update(model);
                    await myRepository.SaveAsync($"更新{id}");
                }
                else
                {
                    // A missing row is turned into a repository error so it follows the same
                    // failure branch as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is queried again after saving so the response shows what is now
                    // stored rather than the in-memory patched model.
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
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = exp.GetException();
                // The message here does not include the id, unlike the save label used above.
                response.Message = "更新失敗";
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
        /// 新增單筆
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<config_col_index_loopViewModel>> InsertAsync(config_col_index_loopViewModel entity)
        {
            var action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.ConfigColIndexLoopRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<config_col_index_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // A null body skips the insert and is recorded as a repository error, which sends
                // it to the failure branch below.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save label is built from the entity's column name, since a new record
                    // has no id in the route.
                    await myRepository.SaveAsync($"新增{entity.columnname}");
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
                    // The entity as posted is returned; any values filled in by the save are
                    // visible only if the repository sets them on this same object.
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
                response.ErrorMessage = exp.GetException();
                response.Message = "新增失敗";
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
        [HttpDelete]
        public async Task<SingleModelResponse<config_col_index_loopViewModel>> DeleteAsync(string id)
        {
            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ConfigColIndexLoopRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<config_col_index_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            ExpressionStarter<config_col_index_loopViewModel> filter = PredicateBuilder.New<config_col_index_loopViewModel>(true);
            filter = filter.And(p => p.table_index_seq == id);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The row is loaded first so the repository deletes the tracked entity rather than
                // one built from the id.
                var entity = await myRepository.SingleOrDefaultAsync(filter);

                if (entity != null)
                {
                    // DeleteAsync stages the removal; SaveAsync below commits it under a label
                    // naming the id.
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync($"刪除{id}");
                }
                else
                {
                    // Deleting a row that does not exist counts as success: DidError stays false,
                    // the message reports no data, and the response model is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response carries the deleted row as it was loaded before
                    // removal.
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
                response.ErrorMessage = exp.GetException();
                response.Message = "刪除失敗";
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
        /// The attribute route puts the key in the URL path, e.g.
        /// api/ConfigColIndexLoop/get_insert_sql/5, instead of using the conventional route the
        /// CRUD actions rely on.
        /// </summary>
        [HttpGet]
        [Route("api/ConfigColIndexLoop/get_insert_sql/{table_index_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string table_index_seq)
        {
            var action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ConfigColIndexLoopRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // This check runs without a surrounding try block, so an exception from the repository
            // call below leaves the action without the logging or Close that the other actions do
            // in their catch.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The generated SQL text is produced by the repository for the given key and returned
            // as the response model.
            response.Model = await myRepository.Get_insert_sqlAsync(table_index_seq);

            // Failure is read from the repository flag, and its message is passed through
            // unchanged on both branches.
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

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Mirrors the insert-SQL action, except that the repository builds update SQL for the key.
        /// </summary>
        [HttpGet]
        [Route("api/ConfigColIndexLoop/get_update_sql/{table_index_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string table_index_seq)
        {
            var action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ConfigColIndexLoopRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Reading generated SQL needs only the read permission, the same as listing records.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository returns the update statement text for the given table_index_seq.
            response.Model = await myRepository.Get_update_sqlAsync(table_index_seq);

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

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Schema and table arrive as query-string values, since this route has no path parameters.
        /// </summary>
        [HttpGet]
        [Route("api/ConfigColIndexLoop/Get_max_table_index_seq")]
        public async Task<SingleModelResponse<string>> Get_max_table_index_seq(string schemaname, string tablename)
        {
            var action = "Get_max_table_index_seq";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ConfigColIndexLoopRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Unlike the two SQL getters, this lookup needs the edit permission.
            if (!Auth.CanEditBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The highest table_index_seq for the given schema and table comes back as a string.
            response.Model = await myRepository.Get_max_table_index_seq(schemaname, tablename);


            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure the message field repeats the repository's error message instead of
                // its Message, unlike the other actions.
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

            // Reached with DidError false only after the else branch, so the success log and Close
            // run once and the failure branch above is not closed a second time.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

    }
}
