/*
 * Serves HTTP endpoints that list, read, update, insert (one or many) and delete event data log
 * records, each returning a response envelope with an error flag, messages and the data. Each
 * action reads the login user name, builds a fresh EventDataLogRepository over the controller's
 * database context, checks an Auth permission, runs the repository call, copies the repository's
 * DidError, ErrorMessage and Message into the response, logs it and closes the repository. Reads
 * require Auth.CanBatch and writes require Auth.CanEditBatch. When Auth.IsOwner is true, listing,
 * reading, updating and deleting are narrowed to rows whose creator is the logged-in user.
 * Failures inside each try block come back as a response with DidError set and are logged at Error
 * level, while successful responses are logged at Warn level.
 */
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Xml.Serialization;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 事件Log
    /// </summary>
    [Authorize]
    public class EventDataLogController : BaseApiController
    {
        /// <summary>
        /// Rebuilt at the start of every action with that action's name, so the repository in use
        /// always belongs to the current call.
        /// </summary>
        private EventDataLogRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository the actions create.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Passed to the repository constructor as its name, unlike Controller below, which is
        /// stamped on responses and log entries.
        /// </summary>
        private string repository_name = "EventDataLog";
        /// <summary>
        /// Set from GetLoginUserName at the start of each action. The owner filters' lambdas read
        /// this field rather than a copy, so its value when the query runs decides which creator
        /// matches.
        /// </summary>
        private string loginUserName;
        private string Controller = "EventDataLog";

        public EventDataLogController() : base()
        {
            drarovioDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// 取得列表
        /// </summary>
        /// <param name="pageSize">Page的Size</param>
        /// <param name="pageNumber">第幾Page</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<event_data_logViewModel>> GetListsAsync(string event_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();

            myRepository = new EventDataLogRepository(drarovioDbContext, loginUserName, this.repository_name, action);

            ListModelResponse<event_data_logViewModel> response = new ListModelResponse<event_data_logViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                // Checked before any query runs, so a denied caller gets an error response without
                // data being touched. The repository is closed here because this early return
                // skips the shared close at the end.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both predicates start as LinqKit starters that default to true. With no filters
                // applied the query matches every row, and each And narrows it.
                var predicate = LinqKit.PredicateBuilder.New<event_data_logViewModel>(true);
                var subPredicate = LinqKit.PredicateBuilder.New<event_data_logViewModel>(true);

                //只看自己的
                if (Auth.IsOwner())
                {
                    // Owner-level users see only rows they created, while other callers who pass
                    // CanBatch see rows from all creators.
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                //群組
                if (!string.IsNullOrEmpty(event_group))
                {
                    predicate = predicate.And(p => p.event_group == event_group);
                }
                //關鍵字
                if (!string.IsNullOrEmpty(keyword))
                {
                    // The sub-predicate has not been started yet, so this Or replaces its default
                    // true instead of OR-ing with it, leaving just the keyword test. That test is
                    // then ANDed into the main filter. For example, event_group "A" and keyword
                    // "x" give group == "A" && event_data contains "x".
                    subPredicate = subPredicate.Or(p => p.event_data.Contains(keyword));

                    predicate = predicate.And(subPredicate);
                }

                // pageSize, pageNumber and order_type are passed through unchanged. The repository
                // also records DidError and the total row count that the following lines read.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                
                // Repository failures arrive through its DidError flag rather than as exceptions.
                // The response copies its error text and returns early after closing.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    // TotalRows comes from the repository after the query, while PageRows counts
                    // only the items returned in Model.
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();

                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    }
                    else
                    {
                        // An empty result is not an error: DidError stays false and only the
                        // message changes.
                        response.Message = $"查詢無資料";
                    }
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                // The exception text is reported in place of any partial result. Because DidError
                // is now true, the closing block below is skipped, so the close here is not
                // repeated.
                response.ErrorMessage = util.GetException(e);
                response.Message = $"查詢失敗";
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only successful responses reach this close, because every failure branch above
            // closed the repository itself.
            if (!response.DidError)
            {
                // Successful calls are logged at Warn level with the full serialized response,
                // including the returned records.
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 取得一筆
        /// </summary>
        /// <param name="event_log_seq">流水號碼</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<event_data_logViewModel>> GetAsync(long event_log_seq)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();

            myRepository = new EventDataLogRepository(drarovioDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<event_data_logViewModel> response = new SingleModelResponse<event_data_logViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            // The filter is built before the try block and before the permission check. For
            // owner-level users it also requires the creator to match, so asking for another
            // user's seq behaves like a missing row.
            var predicate = LinqKit.PredicateBuilder.New<event_data_logViewModel>(true);
            predicate = predicate.And(p => p.event_log_seq == event_log_seq);
            //只看自己的
            if (Auth.IsOwner())
            {
                predicate = predicate.And(p => p.creator == loginUserName);
            }

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null result, meaning no row matched the seq and owner filter, is not treated
                // as an error.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    response.DidError = false;
                    response.ErrorMessage = "";

                    // The message chooses between found and not found from the repository's row
                    // count after the lookup, not from whether Model is null.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = $"查詢{event_log_seq}成功";
                    }
                    else
                    {
                        response.Message = $"查詢{event_log_seq}無資料";
                    }
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = $"查詢失敗";
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 編輯
        /// </summary>
        /// <param name="event_log_seq">傳入ID，做為辨識</param>
        /// <param name="entity">資料本體</param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<event_data_logViewModel>> UpdateAsync(long event_log_seq, event_data_logViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();

            // The incoming body is logged before any permission check, so a denied request still
            // leaves a record of what was sent.
            this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new EventDataLogRepository(drarovioDbContext, loginUserName, this.repository_name, action);

            // The seq from the request parameter overwrites any seq in the body, so the body's own
            // seq value is ignored.
            entity.event_log_seq = event_log_seq;

            SingleModelResponse<event_data_logViewModel> response = new SingleModelResponse<event_data_logViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                // Writes require CanEditBatch, a separate permission from the CanBatch check used
                // by the reads.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //只能改自己的
                if (Auth.IsOwner())
                {
                    // For owner-level users, the row must exist and belong to them before the
                    // update; a miss returns an error without calling Update. Callers who are not
                    // owners skip this lookup and go straight to Update.
                    var ownPredicate = LinqKit.PredicateBuilder.New<event_data_logViewModel>(true);
                    ownPredicate = ownPredicate.And(p => p.event_log_seq == event_log_seq);
                    ownPredicate = ownPredicate.And(p => p.creator == loginUserName);

                    var existing = await myRepository.SingleOrDefaultAsync(ownPredicate);
                    if (existing == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "查無資料";
                        response.Message = $"更新{event_log_seq}失敗";
                        this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // The change goes through Update followed by SaveAsync with a label text. The
                // outcome is then read from the repository's DidError and messages.
                myRepository.Update(entity);
                
                await myRepository.SaveAsync($"更新{event_log_seq}");

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The returned model is the submitted entity carrying the overwritten seq, not
                    // a row reloaded from the database.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = $"更新{event_log_seq}失敗";
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        /// <summary>
        /// 新增一筆
        /// </summary>
        /// <param name="entity">資料本體</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<event_data_logViewModel>> InsertAsync(event_data_logViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();

            this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new EventDataLogRepository(drarovioDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<event_data_logViewModel> response = new SingleModelResponse<event_data_logViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is turned into a repository error, so the shared error branch below
                // reports it like any other failure.
                if (entity != null)
                {
                    // The single insert makes no separate SaveAsync call here, so the outcome is
                    // read from the repository state that InsertAsync leaves.
                    await myRepository.InsertAsync(entity);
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
                    // The response echoes the submitted entity object.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = $"新增失敗";
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 新增複數筆
        /// </summary>
        /// <param name="entity">資料本體</param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/EventDataLog/AddList")]
        public async Task<ListModelResponse<event_data_logViewModel>> InsertListAsync(IEnumerable<event_data_logViewModel> entity)
        {
            // The action label is "AddList", matching the route segment rather than the method
            // name, so logs and responses show AddList.
            string action = "AddList";

            loginUserName = GetLoginUserName();

            this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new EventDataLogRepository(drarovioDbContext, loginUserName, this.repository_name, action);

            ListModelResponse<event_data_logViewModel> response = new ListModelResponse<event_data_logViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Only a null list is rejected; an empty list passes through to InsertList and
                // SaveAsync.
                if (entity != null)
                {
                    // All items are added first and then committed with one SaveAsync call, so the
                    // result reflects a single save of the whole list.
                    myRepository.InsertList(entity);
                    await myRepository.SaveAsync($"新增");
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
                    // Model echoes the input list as received.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = $"新增失敗";
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 刪除一筆
        /// </summary>
        /// <param name="event_log_seq">流水號碼</param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<event_data_logViewModel>> DeleteAsync(long event_log_seq)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();

            myRepository = new EventDataLogRepository(drarovioDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<event_data_logViewModel> response = new SingleModelResponse<event_data_logViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            // This uses the same seq-plus-owner filter as GetAsync, so owners can find, and
            // therefore delete, only rows they created.
            var predicate = LinqKit.PredicateBuilder.New<event_data_logViewModel>(true);
            predicate = predicate.And(p => p.event_log_seq == event_log_seq);
            //只能刪自己的
            if (Auth.IsOwner())
            {
                predicate = predicate.And(p => p.creator == loginUserName);
            }

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //撈一筆出來
                var single = await myRepository.SingleOrDefaultAsync(predicate);
                // The row is loaded first, so the delete is given that object and the response can
                // return the deleted data.
                if (single != null)
                {
                    await myRepository.DeleteAsync(single);
                    await myRepository.SaveAsync($"刪除{event_log_seq}");
                }
                else
                {
                    // A missing row is reported as success with a "no data" message and a null
                    // Model. For example, when an owner asks to delete seq 42 created by another
                    // user, the filter finds nothing and the response still has DidError false.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // After a successful delete, the response returns the row as it was loaded
                    // before deletion.
                    response.Model = single;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = $"刪除失敗";
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
