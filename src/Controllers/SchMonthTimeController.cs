/*
 * Serves list, single-record, full-update, partial-patch and insert actions for month-time
 * schedule records over Web API, with every result wrapped in a response envelope. Each action
 * first sets the login user name and builds a new SchMonthTimeRepository on the shared context. It
 * then checks an Auth permission and builds LinqKit predicates, which for line owners also require
 * the record's creator to equal the login user. It calls the repository and copies the
 * repository's DidError, ErrorMessage and Message into the response. Errors are logged at Error
 * level and successes at Warn level, and the repository is closed once on whichever path the
 * action ends.
 */
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using LinqKit;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API's Authorize attribute turns away unauthenticated requests before any action runs;
    /// the per-action permission checks through Auth come after that.
    /// </summary>
    [Authorize]
    public class SchMonthTimeController : SchController
    {
        /// <summary>
        /// Replaced at the start of every action by a repository tied to that action's name and
        /// user, so its DidError and Message reflect only the current action.
        /// </summary>
        private SchMonthTimeRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to each repository the actions create.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set by every action before its predicates are built; the owner lambdas read this field
        /// rather than a local.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each repository and, like Controller below, stamped on every response and log
        /// entry so entries can be traced to their source.
        /// </summary>
        private string repository_name = "SchMonthTime";
        private string Controller = "SchMonthTime";


        public SchMonthTimeController() : base()
        {
                sbpDbContext = new CommSBPEntities();
        }

        [HttpGet]
        public async Task<ListModelResponse<sch_month_timeViewModel>> GetListsAsync(string keyword = "",
                string sch_name = "",
                int pageSize = 0, int pageNumber = 0,
                bool order_type = true)
        {
            // The action name flows into the repository, the response and every log line written
            // by this call.
            String action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SchMonthTimeRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new ListModelResponse<sch_month_timeViewModel>();
            response.Controller = Controller; response.Action = action;
            try
            {
                // The permission check comes before any query, so a denied caller gets an error
                // envelope and the repository is closed without touching data.
                if (!Auth.CanSch())
                {
                    response.DidError = true; response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                };

                // Paging values are echoed back unchanged, including the default zeros, and passed
                // as given to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // A LinqKit starter with default true matches every row until a condition is
                // added; each And below narrows it.
                var filter = PredicateBuilder.New<sch_month_timeViewModel>(true);

                //　搜尋表單名稱
                if (!string.IsNullOrEmpty(sch_name))
                {
                    // Matches any record whose schedule name contains the given text, not only
                    // exact names.
                    filter = filter.And(p => p.sch_name.Contains(sch_name));
                }

                // Line owners see only records they created; other permitted users see all records
                // matching the remaining filters.
                if (Auth.IsLineOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // The keyword conditions live in a separate predicate so they can be ORed together
                // and then ANDed onto the main filter as one group.
                var filterKeyword = PredicateBuilder.New<sch_month_timeViewModel>(true);
                if (!string.IsNullOrEmpty(keyword))
                {
                    // On an unstarted LinqKit starter the first Or replaces the default true, so
                    // the group becomes name-contains OR creator-contains; keyword "A" matches a
                    // row whose name or creator holds "A".
                    filterKeyword = filterKeyword.Or(p => p.sch_name.Contains(keyword));
                    filterKeyword = filterKeyword.Or(p => p.creator.Contains(keyword));
                    filter = filter.And(filterKeyword);
                }

                // order_type is handed straight to the repository, which decides what true and
                // false mean for sorting.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber,
                    filter, order_type);

                // Repository failures arrive as the DidError flag rather than as exceptions, so
                // they are checked explicitly and returned early.
                if (myRepository.DidError)
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                };

                // TotalRows comes from the repository while PageRows counts the rows actually in
                // Model; with 25 total and a page of 10 the message reads "Total of records:
                // 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // Zero or fewer total rows is reported as a no-data message, not as an error.
                if (myRepository.GetTotalRows() <= 0)
                {
                    response.Message = string.Format("查詢無資料");
                }
                else
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",
                        response.TotalRows, response.PageRows);
                }
            }
            catch (Exception Ex)
            {
                // Any exception becomes an error envelope; since DidError is now true, the closing
                // block at the end is skipped and Close runs only once.
                response.DidError = true;
                response.ErrorMessage = util.GetException(Ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches here, and it logs the full response at Warn level
            // before closing.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            };

            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<sch_month_timeViewModel>> GetAsync(String id)
        {
            String action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SchMonthTimeRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<sch_month_timeViewModel>();
            response.Controller = Controller; response.Action = action;
            // The key filter is built before the try block, and the id is copied into a local so
            // the lambda captures a fixed value.
            var filter = PredicateBuilder.New<sch_month_timeViewModel>(true);
            string sch_no = id;
            filter = filter.And(p => p.sch_no == sch_no);

            try
            {
                if (!Auth.CanSch())
                {
                    response.DidError = true; response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // For line owners the creator condition makes another user's record look the same
                // as a missing one.
                if (Auth.IsLineOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // A record that is not found is not flagged as an error; the message below reports
                // it from GetTotalRows instead.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError)
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Explicitly clears the error fields so a successful lookup always returns
                // DidError false and an empty ErrorMessage.
                response.DidError = false; response.ErrorMessage = "";
                if (myRepository.GetTotalRows() <= 0)
                {
                    response.Message = string.Format("查詢{0}無資料", sch_no);
                }
                else
                {
                    response.Message = string.Format("查詢{0}成功", sch_no);
                }

            }

            catch (Exception Ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(Ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            };

            return response;
        }

        [HttpPut]
        public async Task<SingleModelResponse<sch_month_timeViewModel>> UpdateAsync([FromUri]string id,
            [FromBody]sch_month_timeViewModel entity)
        {
            String action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchMonthTimeRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<sch_month_timeViewModel>();
            response.Controller = Controller; response.Action = action;

            // The key from the URI overrides any sch_no in the body, so the update always targets
            // the addressed record.
            entity.sch_no = id;
            try
            {
                if (!Auth.CanEditSch())
                {
                    response.DidError = true; response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Line owners must own the record before a full update; the lookup only checks
                // existence and ownership, and its result is not used for the update itself.
                if (Auth.IsLineOwner())
                {
                    var ownerFilter = PredicateBuilder.New<sch_month_timeViewModel>(true);
                    string owned_sch_no = id;
                    ownerFilter = ownerFilter.And(p => p.sch_no == owned_sch_no);
                    ownerFilter = ownerFilter.And(p => p.creator == loginUserName);
                    var current = await myRepository.SingleOrDefaultAsync(ownerFilter);
                    // Missing and not-owned records take the same error path, so no update is
                    // attempted.
                    if (current == null)
                    {
                        response.DidError = true; response.ErrorMessage = "查無資料異常";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // The whole submitted entity replaces the stored one; SaveAsync receives a
                // description built from the schedule name and reports through DidError.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", entity.sch_name));
                if (!myRepository.DidError)
                {
                    response.DidError = false; response.ErrorMessage = myRepository.ErrorMessage;
                    // The returned model is the entity as submitted, not a reload from the store.
                    response.Message = myRepository.Message; response.Model = entity;
                }
                else
                {
                    // This path closes the repository itself, and the final block is skipped
                    // because DidError is set.
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

            }
            catch (Exception Ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(Ex);
                response.Message = string.Format("更新{0}失敗", entity.sch_name);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            };


            return response;
        }

        [HttpPatch]
        public async Task<SingleModelResponse<sch_month_timeViewModel>> PatchAsync([FromUri]string id,
                                    [FromBody]Delta<
                                        sch_month_timeViewModel> entity)
        {
            String action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchMonthTimeRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<sch_month_timeViewModel>();
            response.Controller = Controller; response.Action = action;

            // One filter serves both the lookup before patching and the reload after saving, so
            // both read the same record.
            var filter = PredicateBuilder.New<sch_month_timeViewModel>(true);
            string sch_no = id;
            filter = filter.And(p => p.sch_no == sch_no);
            
            sch_month_timeViewModel current = null;
            try
            {
                if (!Auth.CanEditSch())
                {
                    response.DidError = true; response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                };

                if (Auth.IsLineOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // The stored record is loaded first because the delta is applied onto it rather
                // than onto a new object.
                current = await myRepository.SingleOrDefaultAsync(filter);

                if (current != null)
                {
                    // Delta.Patch copies only the properties present in the request body; a body
                    // of {"sch_name":"X"} changes sch_name and leaves every other field as stored.
                    entity.Patch(current);
                    
                    myRepository.Update(current);
                    await myRepository.SaveAsync(string.Format("更新{0}", current.sch_name));

                }
                else
                {
                    // A missing record is marked on the repository so that the shared
                    // success/error branch below handles it like any other repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false; response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After saving, the record is read again with the same filter so the response
                    // shows the stored state rather than the patched object.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }

            catch (Exception Ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(Ex);
                // The catch also covers exceptions from applying the delta, the save and the
                // reload.
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            };


            return response;
        }
        [HttpPost]
        public async Task<SingleModelResponse<sch_month_timeViewModel>> InsertAsync([FromBody]sch_month_timeViewModel entity)
        {
            String action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchMonthTimeRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<sch_month_timeViewModel>();
            response.Controller = Controller; response.Action = action;

            try
            {
                // Insert requires the same edit permission as update and patch but has no owner
                // check, since no existing record is involved.
                if (!Auth.CanEditSch())
                {
                    response.DidError = true; response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body, such as an empty or unparsable request, is flagged as an error
                // instead of being passed to Insert.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save description is built from the new record's schedule name, like the
                    // update description, but with the insert wording.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.sch_name));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false; response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response echoes the entity object that was passed to Insert and
                    // SaveAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception Ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(Ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                // As in the other actions, a successful insert is logged at Warn level with the
                // full response, and the repository is closed here.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            };

            return response;
        }
    }
}
