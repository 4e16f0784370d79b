/*
 * Serves ASP.NET Web API endpoints that list, read, update, patch, insert and delete parameter
 * column rows, keyed by a group and a column name, and that return generated SQL text for one row.
 * Every action follows the same path. It takes the login user name, builds a fresh
 * ParameterColumnRepository over the controller's one shared database context, and checks a
 * permission through Auth. It then runs the repository call, copies the repository's DidError,
 * ErrorMessage and Message onto a response envelope, logs that envelope as JSON and closes the
 * repository. Read actions check Auth.CanBatch and write actions check Auth.CanEditBatch.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using Newtonsoft.Json;
using LinqKit;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requires an authenticated caller before any action runs; the finer per-action permission
    /// checks through Auth happen inside each method.
    /// </summary>
    [Authorize]
    public class ParameterColumnController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so each request works with a repository built for
        /// its own user name and action label; the error branches and the closing success block of
        /// each method both use this field.
        /// </summary>
        private ParameterColumnRepository myRepository;
        /// <summary>
        /// Created once per controller instance in the constructor and passed to every repository
        /// this instance builds, so all actions run on one instance share this single context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action and handed to the repository's
        /// constructor.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository as its name label, while Controller below is the label written
        /// into every response envelope and every log entry.
        /// </summary>
        private string repository_name = "ParameterColumn";
        private string Controller = "ParameterColumn";
        /// <summary>
        /// Only the context is built here; the repository is built per action, because it needs the
        /// action name and the caller's user name.
        /// </summary>
        public ParameterColumnController()
        {
            this.drarovioDbContext = new CommSBPEntities();
        }

        [HttpGet]
        public async Task<ListModelResponse<parameter_columnViewModel>> GetListsAsync(string parameter_column_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action label goes into the repository, the response and each log entry, so log
            // lines can be matched to this endpoint.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ParameterColumnRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<parameter_columnViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                // A permission failure returns early after closing the repository. Every other
                // exit closes it either in an error branch or in the final success block, so the
                // repository is closed once per call.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging values are echoed back in the envelope unchanged and also passed to
                // the repository's query below.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both predicates start from the LinqKit default of true, which applies only if
                // nothing is added, so with no group and no keyword the query is not filtered.
                var filter = PredicateBuilder.New<parameter_columnViewModel>(true);
                var keywords = PredicateBuilder.New<parameter_columnViewModel>(true);
                if (!string.IsNullOrEmpty(parameter_column_group))
                {
                    filter = filter.And(p => p.parameter_column_group == parameter_column_group);
                }
                // Keyword matching is an OR across the column name and its value, then ANDed onto
                // the group filter. For group "A" and keyword "x", a row passes when its group is
                // "A" and either field contains "x".
                if (!string.IsNullOrEmpty(keyword))
                {
                    keywords = keywords.Or(p => p.parameter_column.Contains(keyword));
                    keywords = keywords.Or(p => p.parameter_column_value.Contains(keyword));
                    filter = filter.And(keywords);
                }
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, true);
                // The repository reports failure through its DidError flag rather than by
                // throwing, so the flag is checked after the call.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository and PageRows counts the rows actually
                // returned, so the message can show both, such as 120 in total with 20 on this
                // page.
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
            catch (Exception ex)
            {
                response.DidError = true;
                // The exception text goes into ErrorMessage through the GetException extension,
                // and a fixed failure text becomes the Message.
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only the success path reaches this block with DidError false. It logs at Warn level
            // and closes the repository, because the error paths have already closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<parameter_columnViewModel>> GetAsync(string parameter_column_group, string parameter_column)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ParameterColumnRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<parameter_columnViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The filter matches a row by both key parts with exact equality; it is built before
            // the try, so it does not depend on the permission check.
            var filter = PredicateBuilder.New<parameter_columnViewModel>(true);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);
            filter = filter.And(p => p.parameter_column == parameter_column);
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
                // Model may come back null when nothing matches. The message below is then chosen
                // by GetTotalRows: a positive count gives the success text naming group.column,
                // otherwise the no-data text.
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
                // Reached only when the repository flagged no error, so the envelope is reset to a
                // clean success state before the message is picked.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}.{1}成功", parameter_column_group, parameter_column);
                }
                else
                {
                    response.Message = string.Format("查詢{0}.{1}無資料", parameter_column_group, parameter_column);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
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

        [HttpPut]
        public async Task<SingleModelResponse<parameter_columnViewModel>> UpdateAsync(string parameter_column_group, string parameter_column, parameter_columnViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before any permission check, so each
            // update attempt is recorded even when it is refused.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ParameterColumnRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<parameter_columnViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The route values overwrite the body's key fields, so the row updated is the one
            // named in the URL, whatever keys the body carried.
            entity.parameter_column_group = parameter_column_group;
            entity.parameter_column = parameter_column;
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
                // Update is followed by SaveAsync with a description built from both keys; the
                // outcome is read from the repository's DidError flag afterwards.
                myRepository.Update(entity);
                await myRepository.SaveAsync(String.Format("更新{0}.{1}", parameter_column_group, parameter_column));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the caller's own entity, now holding the route keys, is echoed
                    // back rather than being read again.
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
                response.ErrorMessage = ex.GetException();
                // The failure message here names group.column, so the client can see which row the
                // failed update was for.
                response.Message = string.Format("更新{0}.{1}失敗", parameter_column_group, parameter_column);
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

        [HttpPatch]
        public async Task<SingleModelResponse<parameter_columnViewModel>> PatchAsync(string parameter_column_group, string parameter_column, Delta<parameter_columnViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The patch body is logged at Info level before the permission check, as with the full
            // update.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ParameterColumnRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<parameter_columnViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<parameter_columnViewModel>(true);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);
            filter = filter.And(p => p.parameter_column == parameter_column);
            // Declared outside the try, so the loaded row stays available across the branches
            // below.
            parameter_columnViewModel model = null;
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
                // The current row is loaded first, because the Delta is applied onto an existing
                // object rather than saved on its own.
                model = await myRepository.SingleOrDefaultAsync(filter);
                if (model != null)
                {
                    // Patch copies only the properties the client set onto the loaded row and
                    // leaves the rest as stored; the patched row is then updated and saved.
                    entity.Patch(model);
                    myRepository.Update(model);
                    await myRepository.SaveAsync(String.Format("更新{0}.{1}", parameter_column_group, parameter_column));
                }
                else
                {
                    // A missing row is turned into a repository error here, so the shared branch
                    // below reports it like any failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response model is read again with the same filter after saving, so the
                    // client gets the row as the repository now returns it rather than the patched
                    // in-memory object.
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
                response.ErrorMessage = ex.GetException();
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

        [HttpPost]
        public async Task<SingleModelResponse<parameter_columnViewModel>> InsertAsync(parameter_columnViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The body is logged before the null check, so a request with no body still leaves an
            // Info entry.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ParameterColumnRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<parameter_columnViewModel>();
            response.Controller = this.Controller;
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
                // Insert has no route keys, so both keys are read from the body to build the save
                // description. A null body is recorded as a repository error instead of being
                // dereferenced.
                if (entity != null)
                {
                    var parameter_column_group = entity.parameter_column_group;
                    var parameter_column = entity.parameter_column;
                    // InsertAsync adds the row, then SaveAsync runs with a description naming
                    // group.column; the result is read from DidError below.
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(String.Format("新增{0}.{1}", parameter_column_group, parameter_column));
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
                    // The inserted entity is echoed back as the client sent it.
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
                response.ErrorMessage = ex.GetException();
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

        [HttpDelete]
        public async Task<SingleModelResponse<parameter_columnViewModel>> DeleteAsync(string parameter_column_group, string parameter_column)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ParameterColumnRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<parameter_columnViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<parameter_columnViewModel>(true);
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);
            filter = filter.And(p => p.parameter_column == parameter_column);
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
                // The row is looked up first, so it can be passed to DeleteAsync and then returned
                // in the response as the deleted record.
                var model = await myRepository.SingleOrDefaultAsync(filter);
                if (model != null)
                {
                    await myRepository.DeleteAsync(model);
                    await myRepository.SaveAsync(String.Format("刪除{0}.{1}", parameter_column_group, parameter_column));
                }
                else
                {
                    // A missing row counts as success with a no-data message, so deleting an
                    // absent key returns DidError false and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // For a real delete this is the row as it was loaded before removal; for a
                    // missing key it is null.
                    response.Model = model;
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
                response.ErrorMessage = ex.GetException();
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
        /// Explicit routes give the two SQL generators their own URLs, next to the conventional
        /// routes used by the actions above.
        /// </summary>
        [HttpGet]
        [Route("api/ParameterColumn/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string parameter_column_group, string parameter_column)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ParameterColumnRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;
            // The permission check follows the same pattern as the read actions, closing the
            // repository and returning the envelope with DidError set.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository produces the SQL text for the row named by the two keys. Only that
            // string goes back to the client, together with the repository's Message.
            response.Model = await myRepository.Get_insert_sqlAsync(parameter_column_group, parameter_column);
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
            response.Message = myRepository.Message;
            // DidError was set to false just above, so this block runs on every path that gets
            // here; it logs the result at Warn level and closes the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        [HttpGet]
        [Route("api/ParameterColumn/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string parameter_column_group, string parameter_column)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ParameterColumnRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Same flow as the insert generator, except that the repository's update-SQL builder
            // supplies the text for the row named by the two keys.
            response.Model = await myRepository.Get_update_sqlAsync(parameter_column_group, parameter_column);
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
            response.Message = myRepository.Message;
            // As in the insert generator, DidError is false here, so this block runs on every path
            // that gets here, logging at Warn level and closing the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
