/*
 * Serves Web API requests for code records: filtered, paged lists; single lookups by code_key;
 * full updates; partial patches; single, list and copy inserts; deletes; and lookups for generated
 * SQL text and the highest code and display-order numbers. Every action follows the same sequence:
 * read the login name, build a CodeRepository over the controller's shared context, stamp
 * Controller and Action on the response, check permission through Auth, call the repository, and
 * copy the repository's DidError, ErrorMessage and Message onto the response. Filters are LinqKit
 * predicates over codeViewModel that are handed to the repository. Writes are staged first and
 * then committed with SaveAsync. Failed responses are logged at Error level and successful ones at
 * Warn level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authorize lets only authenticated callers reach any action here, and each action then adds
    /// its own check: reads call Auth.CanCode, while writes and the max-number lookups call
    /// Auth.CanEditCode.
    /// </summary>
    [Authorize]
    public class CodeController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action with a repository bound to that action's name, so
        /// no action relies on what an earlier one left here.
        /// </summary>
        private CodeRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller instance
        /// builds, so all actions on one instance share the same context.
        /// </summary>
        private SBPBatchSettingData.Models.CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository,
        /// which receives it together with the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed as the repository name argument to each CodeRepository; it is kept separate from
        /// Controller below even though both hold the same text.
        /// </summary>
        private string repository_name = "Code";
        /// <summary>
        /// Written into every response and every log entry so that entries from this controller can
        /// be told apart.
        /// </summary>
        private string Controller = "Code";
        public CodeController()
        {
            // The context is built here rather than per action, which is why each action's
            // repository shares it.
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Builds one predicate from the optional filters, then has the repository page and sort
        /// the matches. A blank filter adds no condition, so a call with no arguments goes to the
        /// repository with an always-true predicate. main_code_type and order_type are passed
        /// through unchanged.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<codeViewModel>> GetListsAsync(string code_key = "", string code_type = "",
            string code_no = "", string main_code_type = "", string keyword = "", int pageSize = 0, int pageNumber = 0,
            bool order_type = true)
        {
            // The same action string goes to the repository, the response and every log entry, so
            // all three can be matched up.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The repository is created before the permission check so that even the denied path
            // has something to close, and every exit below closes it once.
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<codeViewModel> response = new ListModelResponse<codeViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // A denied caller gets DidError set with a permission message, not an HTTP error
                // status, and returns before any filter is built or any query runs.
                if (!Auth.CanCode())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging values are echoed back exactly as received, including the default 0;
                // only the repository gives them meaning.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both builders start from an always-true default: predicate gathers the AND
                // filters, while predicateKeyword collects alternatives that are ORed together and
                // later joined as one group.
                var predicate = PredicateBuilder.New<codeViewModel>(true);
                var predicateKeyword = PredicateBuilder.New<codeViewModel>(true);

                // A comma switches from equality to a list match: "A,B" becomes the list {"A","B"}
                // and matches rows whose code_key is either value. "A" alone needs an exact match,
                // and a trailing comma, as in "A,", adds an empty string to the list.
                if (!string.IsNullOrEmpty(code_key))
                {
                    if (code_key.Contains(","))
                    {
                        var code_key_list = code_key.Split(',');
                        predicate = predicate.And(p => code_key_list.Contains(p.code_key));
                    }
                    else
                    {
                        predicate = predicate.And(p => p.code_key == code_key);
                    }
                }


                // Uses the same comma rule as code_key: "X,Y" matches either type, and a single
                // value needs an exact match. The result is ANDed with the earlier filters.
                if (!string.IsNullOrEmpty(code_type))
                {
                    if (code_type.Contains(","))
                    {
                        var code_type_list = code_type.Split(',');
                        predicate = predicate.And(p => code_type_list.Contains(p.code_type));
                    }
                    else
                    {
                        predicate = predicate.And(p => p.code_type == code_type);
                    }
                }

                // Declared here but read only in the keyword block below; it records whether the
                // keyword began with "=".
                bool exKeyword = false;
                // Works like the two filters above, so code_key, code_type and code_no must all
                // hold at once when more than one is given.
                if (!string.IsNullOrEmpty(code_no))
                {
                    if (code_no.Contains(","))
                    {
                        var code_no_list = code_no.Split(',');
                        predicate = predicate.And(p => code_no_list.Contains(p.code_no));
                    }
                    else
                    {
                        predicate = predicate.And(p => p.code_no == code_no);
                    }
                }


                // The keyword is checked against four columns at once (code_key, code_type,
                // code_no, code_desc); a row qualifies when any one of them matches.
                if (!string.IsNullOrEmpty(keyword))
                {
                    // A leading "=" asks for exact matching and is removed before use. "=AB"
                    // matches only columns equal to "AB", while "AB" matches any column that
                    // contains "AB", such as "XABY".
                    if (keyword.StartsWith("="))
                    {
                        exKeyword = true;
                        keyword = keyword.Substring(1);
                    }
                    if (!exKeyword)
                    {
                        // LinqKit's starter takes the first Or as its starting condition instead
                        // of ORing it with the true default, so this group matches only rows that
                        // hit one of the four columns.
                        predicateKeyword = predicateKeyword.Or(p => p.code_key.Contains(keyword));
                        predicateKeyword = predicateKeyword.Or(p => p.code_type.Contains(keyword));
                        predicateKeyword = predicateKeyword.Or(p => p.code_no.Contains(keyword));
                        predicateKeyword = predicateKeyword.Or(p => p.code_desc.Contains(keyword));
                    }
                    else
                    {
                        // Exact comparison on the same four columns. A keyword of just "=" becomes
                        // an empty string here, so it matches only columns equal to "".
                        predicateKeyword = predicateKeyword.Or(p => p.code_key == keyword);
                        predicateKeyword = predicateKeyword.Or(p => p.code_type == keyword);
                        predicateKeyword = predicateKeyword.Or(p => p.code_no == keyword);
                        predicateKeyword = predicateKeyword.Or(p => p.code_desc == keyword);
                    }
                    // The keyword group is ANDed as a whole with the column filters, so
                    // "code_type=T plus keyword K" means type T and K found in some column, never
                    // type T or K.
                    predicate = predicate.And(predicateKeyword);
                }

                // The repository applies the predicate, paging, main_code_type and order_type; it
                // reports failure through DidError and not by throwing, so that flag is checked
                // right after the call.
                response.Model =
                    await
                        myRepository.QueryAsync(pageSize, pageNumber, predicate, main_code_type, order_type);
                // On a repository-reported failure the response takes the repository's messages
                // and returns at once, skipping the row counts below.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository's count, while PageRows counts only the rows
                // actually returned. For example, 25 matches with 10 returned give TotalRows 25
                // and PageRows 10.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // An empty result is not an error: DidError stays false and only the message
                // changes to the no-data text. Otherwise the message reads, for example, "Total of
                // records: 25,current of records:10".
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows,
                        response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception e)
            {
                // An exception is turned into an error response with text from util.GetException
                // rather than being rethrown. The repository is closed here, and the DidError
                // check below then skips the second close.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only successful responses reach this log and close; every error path has already
            // logged at Error level and closed.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Looks up at most one row whose code_key equals id. A missing row is reported as success
        /// with no data, not as an error.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<codeViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<codeViewModel> response = new SingleModelResponse<codeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The id filter is built outside the try because it cannot fail; only the repository
            // call is guarded.
            var predicate = PredicateBuilder.New<codeViewModel>(true);
            predicate = predicate.And(p => p.code_key == id);
            try
            {
                response.Model =
                    await myRepository.SingleOrDefaultAsync(predicate);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // The message is chosen from the repository's row count and not from whether Model
                // is null, so it relies on SingleOrDefaultAsync setting that count.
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
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // PUT: api/Code/5
        [HttpPut]
        public async Task<SingleModelResponse<codeViewModel>> UpdateAsync(string id, codeViewModel entity)
        {
            // Replaces the stored row with the whole body. The id from the route is written into
            // the body's code_key first, so the route decides which row is updated.
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The raw request body is logged at Info level before the permission check, so denied
            // attempts still leave a record of what was sent.
            this.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<codeViewModel> response = new SingleModelResponse<codeViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // This runs before the permission check, so the route id overwrites any code_key in
            // the body no matter what the check decides.
            entity.code_key = id;
            if (!Auth.CanEditCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            try
            {
                // Update only stages the change; nothing is stored until SaveAsync, which receives
                // a short description of the change that includes the id.
                myRepository.Update(entity);

                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The returned model is the body as sent, with the route id applied; it is not
                    // read back from storage.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // PATCH: api/Code/5
        [HttpPatch]
        public async Task<SingleModelResponse<codeViewModel>> PatchAsync(string id, Delta<codeViewModel> entity)
        {
            // Applies only the properties present in the request to the stored row. The row is
            // loaded first, patched, saved, then read again so the response shows what was stored.
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            this.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<codeViewModel> response = new SingleModelResponse<codeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanEditCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The row is found by code_key equal to the route id; the same predicate is reused
            // below to read the row back after the save.
            var predicate = PredicateBuilder.New<codeViewModel>(true);
            predicate = predicate.And(p => p.code_key == id);
            codeViewModel dbEntity = null;
            try
            {
                // Loading first is required because Delta.Patch copies only the properties set in
                // the request onto an existing object and leaves the other properties as loaded.
                dbEntity = await myRepository.SingleOrDefaultAsync(predicate);
                if (dbEntity != null)
                {
                    // After this call dbEntity holds the stored values overlaid with the request's
                    // changed fields, and that object is what gets updated and saved.
                    entity.Patch(dbEntity);

                    myRepository.Update(dbEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is flagged on the repository itself, so the shared error
                    // branch below reports it like any repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // A second query after the save returns the row as stored, so any values
                    // filled in during the save show up in the response.
                    response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }

        // POST: api/Code
        [HttpPost]
        public async Task<SingleModelResponse<codeViewModel>> InsertAsync(codeViewModel entity)
        {
            // Adds one row from the body. A null body is reported as an error without touching
            // storage, and the repository's result message becomes the response message.
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            this.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<codeViewModel> response = new SingleModelResponse<codeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanEditCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            try
            {
                // A missing or unreadable body arrives as null; the not-found text is set on the
                // repository so the shared error branch reports it.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save description includes the new code_key so the log can tell which row
                    // was added.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.code_key));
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
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("新增失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // POST: api/Code/copy/{from_code_type}
        [System.Web.Http.Route("api/Code/copy/{from_code_type}")]
        [HttpPost]
        public async Task<SingleModelResponse<codeViewModel>> CopyAsync(codeViewModel entity, string from_code_type)
        {
            // Asks the repository to copy using the body and the source type taken from the route.
            // The save description names both the source type and the body's code_key.
            string action = "CopyAsync";
            loginUserName = GetLoginUserName();
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<codeViewModel> response = new SingleModelResponse<codeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanEditCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            try
            {
                if (entity != null)
                {
                    // Copy only stages the copied data, and SaveAsync commits it; the response
                    // echoes the body and does not list the rows created.
                    myRepository.Copy(entity, from_code_type);
                    await myRepository.SaveAsync(String.Format("複製{0}到{1}", from_code_type, entity.code_key));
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
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("複製失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // POST: api/Code/add_list
        [System.Web.Http.Route("api/Code/add_list")]
        [HttpPost]
        public async Task<ListModelResponse<codeViewModel>> Insert_listAsync(IEnumerable<codeViewModel> entity)
        {
            // Adds every row in the body with a single Insert and one SaveAsync, so the whole list
            // shares one save call and one result.
            string action = "Insert_listAsync";
            loginUserName = GetLoginUserName();
            this.WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<codeViewModel> response = new ListModelResponse<codeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanEditCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            try
            {
                if (entity != null)
                {
                    // This is the list overload of Insert, so all rows are staged before the
                    // single save below.
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format("新增"));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (!myRepository.DidError)
                {
                    // TotalRows reports how many rows were sent, for example 3 for a three-item
                    // body; an empty list gives 0 and still counts as success.
                    response.TotalRows = entity.Count();
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("新增失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // DELETE: api/Code/5
        [HttpDelete]
        public async Task<SingleModelResponse<codeViewModel>> DeleteAsync(string id)
        {
            // Deletes the row whose code_key equals id. It looks the row up first so that a
            // missing row can be answered without calling delete.
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<codeViewModel> response = new SingleModelResponse<codeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanEditCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            var predicate = PredicateBuilder.New<codeViewModel>(true);
            predicate = predicate.And(p => p.code_key == id);
            try
            {
                var entity = await myRepository.SingleOrDefaultAsync(predicate);
                if (entity != null)
                {
                    // The delete is staged and then committed by SaveAsync; both awaits must
                    // finish before the error flag is read.
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(String.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is treated as success: DidError stays false, Model stays null,
                    // and only the message says no data was found.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // ErrorMessage is copied from the repository even on success, so it carries
                    // whatever text the repository holds at that point.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("刪除{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Returns text built by the repository for the given code_key. This action and the next
        /// have no try/catch, so an exception thrown by the repository leaves the action unhandled
        /// instead of becoming an error response.
        /// </summary>
        [System.Web.Http.Route("api/Code/get_insert_sql/{code_key}")]
        [HttpGet]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string code_key)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            response.Model = await myRepository.Get_insert_sqlAsync(code_key);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure both ErrorMessage and Message take the repository's ErrorMessage,
                // unlike the list and single reads, which copy Message separately.
                response.Message = myRepository.ErrorMessage;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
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
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Same pattern as the insert-SQL lookup, using Get_update_sqlAsync; it needs only read
        /// permission (CanCode).
        /// </summary>
        [System.Web.Http.Route("api/Code/get_update_sql/{code_key}")]
        [HttpGet]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string code_key)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            response.Model = await myRepository.Get_update_sqlAsync(code_key);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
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
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Runs synchronously, unlike the other actions, and needs edit permission (CanEditCode)
        /// even though it only reads, which matches the other max-number lookup.
        /// </summary>
        [System.Web.Http.Route("api/Code/get_max_code_no/{code_key}")]
        [HttpGet]
        public SingleModelResponse<string> get_max_code_no(string code_key)
        {
            string action = "get_max_code_no";
            loginUserName = GetLoginUserName();
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanEditCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository reports failure through DidError, and on success the model is the
            // string it returns for the given code_key.
            response.Model = myRepository.Get_max_code_no(code_key);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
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
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Returns the repository's integer for the given code_key. When permission is denied,
        /// Model keeps the int default of 0, so callers must check DidError before using the
        /// number.
        /// </summary>
        [System.Web.Http.Route("api/Code/get_max_display_order_no/{code_key}")]
        [HttpGet]
        public async Task<SingleModelResponse<int>> get_max_display_order_no(string code_key)
        {
            string action = "get_max_display_order_no";
            loginUserName = GetLoginUserName();
            myRepository = new CodeRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<int> response = new SingleModelResponse<int>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanEditCode())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Both ErrorMessage and Message take the repository's error text on failure, and
            // success copies the repository's Message, as in the other lookups.
            response.Model = await myRepository.Get_max_display_order_no(code_key);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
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
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
