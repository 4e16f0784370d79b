/*
 * A Web API controller that lists, reads, fully updates, partially patches and inserts
 * sch_week_time schedule records, keyed by the string sch_no. Each action builds a fresh
 * repository on the controller's shared context with the caller's login name and the action name.
 * Reads require Auth.CanSch and writes require Auth.CanEditSch. Callers for whom Auth.IsLineOwner
 * is true are confined to rows whose creator is their own login name. Inside each try/catch, every
 * error branch logs the serialized response at Error level and closes the repository before
 * returning. A successful run logs the response at Warn level and closes the repository at the
 * end, so each of these paths closes it once.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using LinqKit;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authenticated callers are required; per-action permission is then decided by Auth.CanSch or
    /// Auth.CanEditSch.
    /// </summary>
    [Authorize]
    public class SchWeekTimeController : SchController
    {
        /// <summary>
        /// Replaced in each action; the field only refers to the repository of the request being
        /// served.
        /// </summary>
        private SchWeekTimeRepository myRepository;
        /// <summary>
        /// Opened once in the constructor and shared by every repository built during this
        /// controller instance's lifetime.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        private string loginUserName;
        /// <summary>
        /// Stored with a leading space; that exact text is passed to the repository.
        /// </summary>
        private string repository_name = " SchWeekTime";

        /// <summary>
        /// Stored with a leading space; it goes as is into response.Controller and every WriteNLog
        /// call, so log searches must match it.
        /// </summary>
        private string Controller = " SchWeekTime";

        public SchWeekTimeController()
        {

            drarovioDbContext = new CommSBPEntities();
        }

        // GET: api/Lists
        [HttpGet]
        public async Task<ListModelResponse<sch_week_timeViewModel>> GetListsAsync(string keyword = "", string sch_name = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new SchWeekTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<sch_week_timeViewModel>();
            // Controller and Action are stamped on the response so that the serialized copy
            // written to the log identifies its source.
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Listing only needs read permission; the edit permission is checked by the write
                // actions.
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    // Logs the rejected response and closes the repository before the early
                    // return; the end-of-method close is reached only on success.
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                var filter = PredicateBuilder.New<sch_week_timeViewModel>(true);


                // Line owners only see rows they created; the same creator clause is applied in
                // GetAsync, UpdateAsync and PatchAsync.
                if (Auth.IsLineOwner())
                { filter = filter.And(p => p.creator == loginUserName); }

                if (!string.IsNullOrEmpty(sch_name)) //當真
                {
                    filter = filter.And(p => p.sch_name.Contains(sch_name));//同時成立
                }
                // In LinqKit the true seed is only used if no clause is ever added; the first Or
                // replaces it, so filter1 becomes "sch_name contains keyword or creator contains
                // keyword" rather than always true.
                var filter1 = PredicateBuilder.New<sch_week_timeViewModel>(true);

                if (!string.IsNullOrEmpty(keyword))
                { filter1 = filter1.Or(p => p.sch_name.Contains(keyword)); }

                if (!string.IsNullOrEmpty(keyword))
                { filter1 = filter1.Or(p => p.creator.Contains(keyword)); }

                // The keyword group is ANDed with the other clauses; for example sch_name "A" with
                // keyword "bob" keeps rows whose sch_name contains "A" and whose sch_name or
                // creator contains "bob".
                if (!string.IsNullOrEmpty(keyword)) { filter = filter.And(filter1); }

                // order_type is passed straight to the repository, which decides the sort it
                // selects.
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
                response.TotalRows = myRepository.GetTotalRows();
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // After the catch, DidError is true, so the success block below is skipped and the
                // repository is not closed a second time.
                myRepository.Close();
            }

            // Successful runs are logged at Warn level with the full serialized response, model
            // included.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

        // GET: api/Class/{id}
        [HttpGet]
        public async Task<SingleModelResponse<sch_week_timeViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new SchWeekTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sch_week_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<sch_week_timeViewModel>(true);
            // The string id is compared with sch_no.
            filter = filter.And(p => p.sch_no == id);

            try
            {
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // For a line owner, a record created by someone else simply fails to match, so the
                // caller gets the no-data message rather than a permission error.
                if (Auth.IsLineOwner())
                { filter = filter.And(p => p.creator == loginUserName); }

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
                // The message follows the repository's row total, not whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);
                }
                else
                {

                    response.Message = string.Format("查詢{0}無資料", id);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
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
        public async Task<SingleModelResponse<sch_week_timeViewModel>> UpdateAsync(string id, sch_week_timeViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();
            // The incoming payload is logged before the permission check, so requests that are
            // later denied still leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchWeekTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sch_week_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any sch_no in the body, so the update always targets the row
            // named in the URL; a null body throws here, outside the try.
            entity.sch_no = id;

            try
            {
                if (!Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Line owners must prove the target row exists and is theirs before writing; other
                // callers with edit permission skip this lookup and go straight to Update.
                if (Auth.IsLineOwner())
                {
                    var filter = PredicateBuilder.New<sch_week_timeViewModel>(true);
                    filter = filter.And(p => p.sch_no == id && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                myRepository.Update(entity);
                // SaveAsync is the step that sets DidError and Message; the text passed in names
                // the record being updated.
                await myRepository.SaveAsync(string.Format("更新{0}", entity.sch_name));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the submitted entity as sent, not a copy read back from
                    // the store.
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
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
        public async Task<SingleModelResponse<sch_week_timeViewModel>> PatchAsync(string id, System.Web.Http.OData.Delta<sch_week_timeViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchWeekTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sch_week_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Built before the try and used twice: once to load the row and once to read it back
            // after saving. For line owners it includes the creator clause, so another user's row
            // is never loaded.
            var filter = PredicateBuilder.New<sch_week_timeViewModel>(true);
            filter = filter.And(p => p.sch_no == id);
            if (Auth.IsLineOwner())
            { filter = filter.And(p => p.creator == loginUserName); }

            sch_week_timeViewModel efEntity = null;
            try
            {
                if (!Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                efEntity = await myRepository.SingleOrDefaultAsync(filter);

                if (efEntity != null)
                {
                    // Delta.Patch copies only the changed properties onto the loaded record, which
                    // is then written through the same Update and SaveAsync path as a full update.
                    entity.Patch(efEntity);
                    myRepository.Update(efEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}", efEntity.sch_name));
                }
                else
                {
                    // A missing or foreign row is recorded on the repository's error flag so that
                    // the shared failure branch below reports it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";

                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving so that the response reflects what is now
                    // stored, not the client's partial payload.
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
                response.ErrorMessage = util.GetException(ex);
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
        public async Task<SingleModelResponse<sch_week_timeViewModel>> InsertAsync(sch_week_timeViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            // The payload is logged at Info level before the permission check, just like the other
            // write actions.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchWeekTimeRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<sch_week_timeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Inserting needs edit permission; unlike update and patch, there is no line-owner
                // restriction.
                if (!Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body is turned into a repository error instead of an exception, so it
                // goes through the same failure branch as a failed save.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync($"新增{entity.sch_name}");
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
                    // Model is the entity instance passed to Insert.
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // DidError is false only after a successful save, so this is the single close on the
            // success path.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

    }
}
