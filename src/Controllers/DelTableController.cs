/*
 * Exposes authenticated Web API endpoints for the del_table rows: list, read, full update, partial
 * patch, insert and delete. Other endpoints return SQL text the repository generates and the
 * largest sequence values in an exec group. Each action reads the login name, builds a fresh
 * DelTableRepository over the controller's shared CommSBPEntities context, and copies the
 * controller and action names into a response envelope. It then checks an Auth permission, calls
 * the repository and maps its DidError, ErrorMessage and Message onto the response. Reads and SQL
 * generation require CanBatch, while writes and the max-sequence lookups require CanEditBatch, and
 * for owners the row filters also require creator to equal the login name. Most actions log
 * failures at Error and successes at Warn with the serialized response and close the repository on
 * the path that ends the request; the two max-sequence lookups do neither.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData;
using System.Threading.Tasks;

using SBPBatchSettingData.Models;
using System.Linq.Expressions;
using SBPBatchSettingData.Repository;
using LandeTo.Responses;
using LinqKit;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The Web API Authorize attribute turns away unauthenticated requests before any action here
    /// runs. The finer CanBatch, CanEditBatch and IsOwner checks happen inside each action.
    /// </summary>
    [Authorize]
    public class DelTableController : BaseApiController
    {
        /// <summary>
        /// Replaced by a new DelTableRepository at the start of every action, so it always refers
        /// to the repository of the action now running. After each repository call, the actions
        /// read its DidError, ErrorMessage and Message to fill the response.
        /// </summary>
        private DelTableRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// creates, so all actions run on one instance share this context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action. It is passed to the repository
        /// and is also the creator value that owner filters compare against.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every repository as its name, while Controller below is copied into each
        /// response and each log entry.
        /// </summary>
        private string repository_name = "DelTable";
        private string Controller = "DelTable";
        /// <summary>
        /// Only the context is built here, because the repository needs the login name and action
        /// name, which are known only once an action starts.
        /// </summary>
        public DelTableController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of rows, narrowed by an optional exact exec group, an optional keyword
        /// and, for owners, the creator. The result carries the page, the repository's total row
        /// count and a summary message.
        /// </summary>
        [HttpGet]

        public async Task<ListModelResponse<del_tableViewModel>> GetListsAsync(string pexec_group="", string keyword="", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name is given to the repository and copied into the response and every
            // log entry for this call.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new ListModelResponse<del_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                #region 權限
                // Listing requires CanBatch. On refusal the response is logged at Error, the
                // repository is closed, and the response goes back with no Model.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                //參數整理
                response.PageSize = pageSize;
                // Both paging values are echoed back unchanged and also passed to QueryAsync;
                // their defaults of 0 are passed through as they are.
                response.PageNumber = pageNumber;
                // The filter starts as an always-true predicate so each condition below can be
                // ANDed on whichever ones apply. With no owner role, group or keyword, every row
                // matches.
                Expression<Func<del_tableViewModel, bool>> filter = PredicateBuilder.New<del_tableViewModel>(true);
                // Keyword tests are ORed into their own starter and only then ANDed into filter,
                // so a row needs to match just one keyword test but must still meet the owner and
                // group conditions. LinqKit's starter drops its default true once the first Or is
                // added, so the OR group does not collapse to always true.
                var keyword_filter = PredicateBuilder.New<del_tableViewModel>(true);

                #region ///進銷存自訂參數區

                #region ///權限處理區
                // Owners see only rows whose creator equals their login name. Other callers get no
                // creator restriction.
                if (Auth.IsOwner()) //owner只能看到自己建立的資料
                    filter = filter.And(p => p.creator == loginUserName);
                #endregion

                // A null or empty exec group adds no condition. A value must equal exec_group
                // exactly, unlike the keyword's substring test on the same column.
                if (!String.IsNullOrEmpty(pexec_group))
                {
                    filter = filter.And(p => p.exec_group == pexec_group);
                }

                
                #endregion
                //一般參數
                if (!String.IsNullOrEmpty(keyword))
                {
                    // TryParse leaves exec_table_seq at 0 when the keyword is not a whole number.
                    // For "abc" that clause compares against 0 while the text clauses test "abc";
                    // for "42" it also matches the row whose seq is 42.
                    long exec_table_seq = 0;
                    Int64.TryParse(keyword, out exec_table_seq);
                    keyword_filter = keyword_filter.Or(p => p.exec_table_seq == exec_table_seq);
                    // tablefullname and exec_group are matched by substring, del_method_key only
                    // by exact equality.
                    keyword_filter = keyword_filter.Or(p => p.tablefullname.Contains(keyword));
                    keyword_filter = keyword_filter.Or(p => p.del_method_key == keyword);
                    keyword_filter = keyword_filter.Or(p => p.exec_group.Contains(keyword));
                    filter = filter.And(keyword_filter);
                }

                //撈取資料
                response.Model = await myRepository.QueryAsync(
                    pageSize: pageSize,
                    pageNumber: pageNumber,
                    filter: filter,
                    order_type: order_type
                    );

                //檢查Model是否具有資料
                if (myRepository.DidError)
                {
                    // The repository reports failures through DidError instead of throwing, so
                    // this branch logs the response, closes the repository and returns at once.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //成功後的訊息
                response.TotalRows = myRepository.GetTotalRows();
                // TotalRows comes from the repository's count and PageRows from the rows actually
                // returned. For example, 45 total with 20 returned gives "Total of records:
                // 45,current of records:20", while a total of 0 gives the no-data message instead.
                response.PageRows = response.Model.Count();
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
                // Any exception becomes an error response instead of propagating, with
                // GetException supplying the text. The repository is closed here, and DidError
                // being true makes the success block below skip a second Close.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only a run that ended without error reaches this with DidError false. The success
            // log at Warn level and Close therefore happen once, since every error path has
            // already closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Returns the row whose exec_table_seq equals id. For owners the creator condition means
        /// another user's row comes back as no Model, the same as a missing id.
        /// </summary>
        [HttpGet]

        public async Task<SingleModelResponse<del_tableViewModel>> GetAsync(long id)
        {
                string action = "GetAsync";
                loginUserName = GetLoginUserName();
                myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);

                SingleModelResponse<del_tableViewModel> response = new SingleModelResponse<del_tableViewModel>();
                response.Controller = Controller;
                response.Action = action;

                // The filter is built before the try and the permission check because building an
                // expression does not touch the database.
                Expression<Func<del_tableViewModel, bool>> filter = PredicateBuilder.New<del_tableViewModel>(true);

                filter = filter.And(p => p.exec_table_seq == id);
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }
                try
                {
                    #region 權限
                    // Reading a single row needs the same CanBatch permission as listing.
                    if (!Auth.CanBatch())
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                    #endregion

                    // SingleOrDefaultAsync leaves Model null when no row satisfies the filter.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);

                    //檢查Model是否具有資料
                    if (myRepository.DidError)
                    {
                        response.DidError = true;
                        response.ErrorMessage = myRepository.ErrorMessage;
                        response.Message = myRepository.Message;
                        WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }

                    // The success message comes from the repository's GetTotalRows, not from
                    // whether Model is null. For id 7 it reads 查詢7成功 when rows were counted and
                    // 查詢7無資料 otherwise.
                    response.DidError = false;
                    response.ErrorMessage = "";

                    //成功後的訊息
                    if (myRepository.GetTotalRows() > 0) response.Message = string.Format("查詢{0}成功", id);
                    else response.Message = string.Format("查詢{0}無資料", id);
                }
                catch (Exception e)
                {
                    // An exception is logged and turned into an error response, and the repository
                    // is closed here rather than in the success block.
                    response.DidError = true;
                    response.ErrorMessage = SBPUTIL.util.GetException(e);
                    response.Message = string.Format("查詢失敗");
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
        /// Writes the posted view model as the row identified by the route id, returning that
        /// entity as the Model on success.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<del_tableViewModel>> UpdateAsync(long id, del_tableViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before the permission check, so refused requests
            // still leave their payload in the log.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));

            myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);


            var response = new SingleModelResponse<del_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overrides any exec_table_seq in the body; a body carrying 5 sent to id
            // 9 is treated as row 9.
            entity.exec_table_seq = id;

            try
            {
                #region 權限
                // All writes require CanEditBatch, which is a separate permission from the
                // CanBatch used by reads.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion
                // For owners, the row must already exist with the caller as creator. A missing row
                // and another user's row both get the same refusal, and non-owners skip this
                // lookup entirely.
                if (Auth.IsOwner())
                {
                    Expression<Func<del_tableViewModel, bool>> filter = PredicateBuilder.New<del_tableViewModel>(true);
                    filter = filter.And(p => p.exec_table_seq == id && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // Update stages the change and SaveAsync commits it under a message naming the id.
                // The outcome is read from the repository's flags rather than from a return value.
                myRepository.Update(entity);

                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the posted entity with its id set, not a fresh read from the
                    // database.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("更新{0}失敗", id);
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
        /// Applies only the properties present in the Delta to the stored row, then returns the row
        /// as re-read after saving.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<del_tableViewModel>> PatchAsync(long id, Delta<del_tableViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            // The Delta object itself is serialized for the Info log before any permission check.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));


            myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<del_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter carries the owner restriction, so owners can patch only rows they
            // created.
            Expression<Func<del_tableViewModel, bool>> filter = PredicateBuilder.New<del_tableViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            del_tableViewModel data = null;

            try
            {
                #region 權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                // The current row is loaded first so the Delta has stored values to merge into.
                data = await myRepository.SingleOrDefaultAsync(filter);
                if (data != null)
                {
                    // Delta.Patch copies only the properties set in the request onto data and
                    // leaves the rest as loaded. Update and SaveAsync then persist the merged row.
                    entity.Patch(data);
                    myRepository.Update(data);

                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A row that is missing, or that belongs to another user for owners, is
                    // recorded as a repository error so it flows through the error branch below.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is re-read with the same filter, so the response reflects what was
                    // stored after saving rather than the in-memory merge.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("更新失敗");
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
        /// Adds the posted view model as a new row and returns that same object as the Model.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<del_tableViewModel>> InsertAsync(del_tableViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));


            myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);


            var response = new SingleModelResponse<del_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                #region 權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion
                // A null body is recorded as a repository error instead of throwing, so it reaches
                // the response through the same error branch as a failed save.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses the entity's exec_table_seq as it stands after
                    // InsertAsync.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_table_seq));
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
                    // Model is the same entity instance that was passed to InsertAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("新增失敗");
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
        /// Deletes the row with the given id, which owners can do only for rows they created.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<del_tableViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);


            var response = new SingleModelResponse<del_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            Expression<Func<del_tableViewModel, bool>> filter = PredicateBuilder.New<del_tableViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            try
            {
                #region 權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                // The row is loaded first because DeleteAsync is given the loaded object, not the
                // id.
                del_tableViewModel data = await myRepository.SingleOrDefaultAsync(filter);

                if (data != null)
                {
                    await myRepository.DeleteAsync(data);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));

                }
                else
                {
                    // A missing row is not an error for delete: DidError is cleared and the
                    // no-data message is set, so the call succeeds with a null Model, unlike
                    // PatchAsync's handling of the same case.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the Model holds the deleted row's values as they were loaded.
                    response.Model = data;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = "刪除失敗";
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
        /// Returns SQL text that the repository generates for the given exec_table_seq.
        /// </summary>
        [HttpGet]
        [Route("api/DelTable/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_table_seq)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            #region 權限
            // This needs only CanBatch, and no owner filter is applied to the sequence passed in.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            #endregion

            // No try/catch wraps this call, so an exception from Get_insert_sqlAsync propagates to
            // the Web API pipeline instead of becoming an error response.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_table_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                // The error path closes the repository here, and the success path closes it in the
                // block below.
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


        /// <summary>
        /// Returns SQL text that the repository generates for the given exec_table_seq, following
        /// the same steps and permission as getInsertSQLAsync.
        /// </summary>
        [HttpGet]
        [Route("api/DelTable/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_table_seq)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            #region 權限
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            #endregion
            // As with the insert SQL, an exception from this call is not caught within the action.
            response.Model = await myRepository.Get_update_sqlAsync(exec_table_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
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

        /// <summary>
        /// Returns the largest exec_table_seq the repository finds for the exec group. The nullable
        /// bounds are passed through unchanged, and null means the caller supplied no bound.
        /// </summary>
        [HttpGet]
        [Route("api/DelTable/get_max_exec_table_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_table_seqAsync(string exec_group, int? min_exec_table_seq, int? max_exec_table_seq)
        {
            string action = "get_max_exec_table_seqAsync";
            loginUserName = GetLoginUserName();

            myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<long>();
            response.Controller = Controller;
            response.Action = action;

            #region 權限
            // Although it only reads, this action requires CanEditBatch. On refusal it returns
            // without logging or closing the repository, as its other paths also do.
            if (!Auth.CanEditBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            #endregion

            response.Model = await myRepository.Get_max_exec_table_seq(exec_group, min_exec_table_seq, max_exec_table_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure both ErrorMessage and Message carry the repository's ErrorMessage.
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

        /// <summary>
        /// Returns the largest exec sequence value the repository finds for the exec group, with
        /// the same permission and response mapping as get_max_exec_table_seqAsync.
        /// </summary>
        [HttpGet]
        [Route("api/DelTable/get_max_exec_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_seqAsync(string exec_group)
        {
            string action = "get_max_exec_seqAsync";
            loginUserName = GetLoginUserName();

            myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<long>();
            response.Controller = Controller;
            response.Action = action;

            #region 權限
            if (!Auth.CanEditBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            #endregion


            // exec_group is passed as received, including null when the query string omits it.
            response.Model = await myRepository.Get_max_exec_seq(exec_group);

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


        /// <summary>
        /// Returns SQL text the repository builds from the table name, the date and format columns,
        /// the datepart, the count to keep and the delete method key. It is reached through the
        /// gen_del_table_sql route.
        /// </summary>
        [HttpGet]
        [Route("api/DelTable/gen_del_table_sql")]
        public async Task<SingleModelResponse<string>> gen_get_gen_delete_history_table_sqlAsync(string tablefullname, string date_columnname, string dateformat_columnname, string datepart, int keep_num, string del_method_key)
        {
            string action = "gen_get_gen_delete_history_table_sqlAsync";
            loginUserName = GetLoginUserName();

            myRepository = new DelTableRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            #region 權限
            // Generating the SQL needs only CanBatch, the same permission as the other SQL-text
            // endpoints.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            #endregion
            // All six arguments are forwarded unchanged, and the repository's DidError decides
            // which branch below fills the response.
            response.Model = await myRepository.gen_get_gen_delete_history_table_sqlAsync(tablefullname, date_columnname, dateformat_columnname, datepart, keep_num, del_method_key);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure the repository's ErrorMessage fills both ErrorMessage and Message.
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
