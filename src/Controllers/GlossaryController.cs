/*
 * Serves glossary entries over Web API. It can list them with keyword search and paging, fetch,
 * replace, partly update, insert or delete one entry by its English name, and return generated
 * insert or update SQL text for an entry. Every action builds a new GlossaryRepository on the
 * controller's single database context and checks a read or edit permission through Auth before it
 * calls the repository. It then copies the repository's DidError, ErrorMessage and Message into a
 * response tagged with the controller and action names. Failures are logged at Error level and
 * successes at Warn level, and the repository is closed before each return.
 */
using LinqKit;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using SBPBatchSettingData.Models;
using LandeTo.Responses;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;

namespace LandeTo.Controllers
{
    ///<summary>
    ///名詞管理
    ///</summary>
    [Authorize]
    public class GlossaryController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action with a repository built for that action's name.
        /// Each return path closes it exactly once.
        /// </summary>
        private GlossaryRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the
        /// repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every repository constructor together with the action name.
        /// </summary>
        private string repository_name = "Glossary";
        /// <summary>
        /// Copied into each response's Controller field and into every log entry.
        /// </summary>
        private string Controller = "Glossary";

        public GlossaryController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 全部名詞清單
        /// </summary>
        /// <param name="pageNumber">頁次</param>
        /// <param name="pageSize">每頁筆數</param>
        /// <param name="order_type">true:asc,false:desc</param>
        /// <returns></returns>
        [HttpGet]
        public async System.Threading.Tasks.Task<ListModelResponse<glossaryViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // Names this action in the repository, the response and the log entries.
            const string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new GlossaryRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<glossaryViewModel> response = new ListModelResponse<glossaryViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                // Listing needs only the read permission. On denial the method returns before any
                // query runs.
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // Echoed back exactly as received, including the default 0 when the caller gives
                // no paging values.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both starters begin unstarted. In LinqKit the first And or Or on an unstarted
                // starter simply adopts that expression. With no keyword, filter stays unstarted
                // and is handed to the repository as it is.
                var filter = PredicateBuilder.New<glossaryViewModel>();
                var search_key = PredicateBuilder.New<glossaryViewModel>();
                if (!string.IsNullOrEmpty(keyword))
                {
                    // A leading "=" asks for an exact match. For example, "=Amount" matches only
                    // rows whose English or Chinese name equals "Amount", while "Amount" also
                    // matches "TotalAmount".
                    if (keyword.StartsWith("="))
                    {
                        // The sign is removed before the lambdas below capture keyword, so they
                        // compare against the text without it. A keyword of just "=" becomes an
                        // empty string and matches only empty names.
                        keyword = keyword.Substring(1);
                        search_key = search_key.Or(p => keyword == p.eng_name);
                        search_key = search_key.Or(p => keyword == p.cht_name);
                    }
                    else
                    {
                        search_key = search_key.Or(p => p.eng_name.Contains(keyword));
                        search_key = search_key.Or(p => p.cht_name.Contains(keyword));
                    }
                    // The two name conditions are joined with Or inside search_key and then added
                    // with And. This keeps them grouped if more And conditions are added to filter
                    // later.
                    filter = filter.And(search_key);
                }

                // The repository reports failure through its DidError flag rather than by
                // throwing, so the flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is taken from the repository after the query, and PageRows counts the
                // rows actually returned. If the repository reports 25 and returns 10 rows, the
                // message reads "Total of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A zero count still ends as a success, with only the message changed to the
                // no-data text.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = $"Total of records: {response.TotalRows},current of records:{response.PageRows}";
                }
                else
                {
                    response.Message = $"查詢無資料";
                }

            }
            catch (Exception e)
            {
                // Exceptions become an error response instead of propagating. Because DidError is
                // set here, the success block below skips a second Close.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format($"查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches this block with the repository still open. Each error
            // path has already logged and closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }

        /// <summary>
        /// 查詢明細
        /// </summary>
        /// <param name="id">編號</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<glossaryViewModel>> GetAsync(string id)
        {
            const string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new GlossaryRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<glossaryViewModel> response = new SingleModelResponse<glossaryViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // The id is matched against eng_name, so the English name is the lookup key for get,
            // patch and delete.
            ExpressionStarter<glossaryViewModel> filter = PredicateBuilder.New<glossaryViewModel>();
            filter = filter.And(p => p.eng_name == id);

            try
            {
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Model is null when no row matches. The repository's DidError is checked
                // separately from that.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Error fields are cleared explicitly so a success always returns an empty
                // ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                // The message is chosen from the repository's row count, not from whether Model is
                // null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"查詢成功");
                }
                else
                {
                    response.Message = $"查詢無資料";
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                // The failure message carries the requested id, unlike the list action's generic
                // text.
                response.Message = string.Format($"查詢{id}失敗");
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
        /// 更新
        /// </summary>
        /// <param name="id">編號</param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<glossaryViewModel>> UpdateAsync(string id, glossaryViewModel entity)
        {
            const string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged before the permission check, so denied requests are
            // recorded too.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new GlossaryRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<glossaryViewModel> response = new SingleModelResponse<glossaryViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The route id overwrites the body's eng_name. The row is therefore always chosen by
            // the URL, whatever key the body carries.
            entity.eng_name = id;
            try
            {
                // Writes need the edit permission, which is a different check from the read
                // permission used by the queries.
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update stages the whole entity, and SaveAsync commits it. The text passed to
                // SaveAsync describes the operation for the repository.
                myRepository.Update(entity);
                await myRepository.SaveAsync($"更新{id}");

                // On success the response returns the entity as sent, not a fresh read from the
                // database.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // The repository's ErrorMessage is copied even on success, so it may carry
                    // whatever text the repository left there.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format($"更新{id}失敗");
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
        /// 更新(ODATA)
        /// </summary>
        /// <param name="id">編號</param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<glossaryViewModel>> PatchAsync(string id, Delta<glossaryViewModel> entity)
        {
            const string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is logged as received before any permission check or lookup.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new GlossaryRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<glossaryViewModel> response = new SingleModelResponse<glossaryViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            ExpressionStarter<glossaryViewModel> filter = PredicateBuilder.New<glossaryViewModel>();
            filter = filter.And(p => p.eng_name == id);
            glossaryViewModel model = null;
            try
            {
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The stored row is loaded first, so only the fields present in the Delta change
                // while the rest keep their database values.
                model = await myRepository.SingleOrDefaultAsync(filter);
                if (model != null)
                {
                    // Delta.Patch copies only the properties the client set onto the loaded model.
                    entity.Patch(model);
                    myRepository.Update(model);
                    await myRepository.SaveAsync($"更新{id}");
                }
                else
                {
                    // A missing row is recorded on the repository's flag so the shared branch
                    // below reports it as an error without a separate return.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving so the response shows the stored values
                    // rather than the in-memory model.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);//取得db中資料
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format($"更新{id}失敗");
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
        /// 新增
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<glossaryViewModel>> InsertAsync(glossaryViewModel entity)
        {
            const string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The new entity is logged on arrival, before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new GlossaryRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<glossaryViewModel> response = new SingleModelResponse<glossaryViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A missing request body is turned into a repository error instead of a call to
                // Insert. The branch below then reports it.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save description includes the new row's English name.
                    await myRepository.SaveAsync($"新增{entity.eng_name}");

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
                    // The response returns the entity object that was passed to Insert.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format($"新增失敗");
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
        /// 刪除明細
        /// </summary>
        /// <param name="id">編號</param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<glossaryViewModel>> DeleteAsync(string id)
        {
            const string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new GlossaryRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<glossaryViewModel> response = new SingleModelResponse<glossaryViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            ExpressionStarter<glossaryViewModel> filter = PredicateBuilder.New<glossaryViewModel>();
            filter = filter.And(p => p.eng_name == id);
            try
            {
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row must be loaded first because DeleteAsync takes the entity, not the key.
                var row = await myRepository.SingleOrDefaultAsync(filter);
                if (row != null)
                {
                    await myRepository.DeleteAsync(row);
                    await myRepository.SaveAsync($"刪除{id}");
                }
                else
                {
                    // Deleting a row that does not exist counts as success. The response has
                    // DidError false, a no-data message and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // On a real delete, Model carries the removed row's last values.
                    response.Model = row;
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format($"刪除{id}失敗");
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
        /// 查詢Insert SQL
        /// </summary>
        /// <param name="eng_name">英文名</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/Glossary/get_insert_sql/{eng_name}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string eng_name)
        {
            const string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new GlossaryRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;

            // Generating SQL text needs only the read permission. Unlike the other actions, this
            // check and the repository call sit outside any try block.
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository builds the insert SQL text for the given English name and reports
            // problems through DidError.
            response.Model = await myRepository.Get_insert_sqlAsync(eng_name);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure Message is filled from ErrorMessage, so both fields carry the same
                // text.
                response.Message = myRepository.ErrorMessage;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // The repository is closed only here on success, because the error branch above has
            // already closed it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 查詢Update SQL
        /// </summary>
        /// <param name="eng_name">英文名</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/Glossary/get_update_sql/{eng_name}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string eng_name)
        {
            const string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new GlossaryRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;

            // Same read permission as the insert SQL action, and the check is likewise not wrapped
            // in try.
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Returns the update SQL text the repository builds for this English name. Its errors
            // follow the same flag pattern as the insert version.
            response.Model = await myRepository.Get_update_sqlAsync(eng_name);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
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
