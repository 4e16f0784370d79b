/*
 * Exposes HTTP endpoints to list, read, replace, partially update and insert sch_subday_period
 * records, each built the same way: read the login name, create a repository on the shared
 * context, check the caller's rights through Auth, run the query or save, and fill a response
 * envelope from the repository's DidError, ErrorMessage and Message. Line owners
 * (Auth.IsLineOwner) are limited to rows whose creator equals their login name, added as an extra
 * predicate term or an ownership lookup. Each path closes the repository once: error branches
 * close it and set DidError, so the closing block at the end of each action runs only on success.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.Results;
using LinqKit;
using System.Linq.Expressions;
using Newtonsoft.Json;
using LandeTo.Responses;
using LandeTo;

using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach these actions; finer rights (CanSch for reads, CanEditSch
    /// for writes) are checked inside each action after the repository is created.
    /// </summary>
    [Authorize]
    public class SchSubDayPeriodController : SchController
    {
        /// <summary>
        /// Recreated at the start of every action with that action's name, so it is only valid
        /// within the current call and must be closed before returning.
        /// </summary>
        private SchSubDayPeriodRepository myRepository;
        /// <summary>
        /// One context is created per controller instance and handed to every repository this
        /// controller builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action; the owner predicates read this
        /// field through their lambdas, so it must be assigned before any query runs.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor, while Controller is stamped on every response and
        /// log entry.
        /// </summary>
        private string repository_name = " SchSubDayPeriod";
        private string Controller = " SchSubDayPeriod";
        public SchSubDayPeriodController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>> GetListsAsync(string keyword = "", String sch_name = "",
            int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name travels into the repository, the response and every log entry, so
            // logs for one call can be matched.
            String action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SchSubDayPeriodRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>();

            response.Controller = Controller;
            response.Action = action;
            try
            {
                // The permission check sits inside the try so a throwing Auth call is still
                // reported through the catch branch instead of escaping the action.
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Paging inputs are echoed back unchanged; QueryAsync receives the same values to
                // select the page.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // A starter created with true matches every row until terms are added with And, so
                // with no filters and no keyword the whole table is queried.
                ExpressionStarter<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> predicate = PredicateBuilder.New<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>(true);

                if (Auth.IsLineOwner())
                {
                    // Line owners see only their own schedules; this term is ANDed with all other
                    // filters, so a keyword cannot widen the result past the owner's rows.
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                if (!string.IsNullOrEmpty(sch_name))
                {
                    predicate = predicate.And(p => p.sch_name.Contains(sch_name));
                }
                // Kept as a separate builder so the keyword terms are ORed together first and then
                // ANDed onto the main predicate as one group.
                ExpressionStarter<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> predicateKeyword = PredicateBuilder.New<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>(true);
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Because this starter has no expression yet, LinqKit replaces the default
                    // with the first Or term rather than ORing it with true; keyword "abc"
                    // therefore matches rows whose sch_name or creator contains "abc", not every
                    // row.
                    predicateKeyword = predicateKeyword.Or(p => p.sch_name.Contains(keyword));
                    predicateKeyword = predicateKeyword.Or(p => p.creator.Contains(keyword));
                    predicate = predicate.And(predicateKeyword);
                }
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate);
                // The repository reports failures through its flags instead of throwing, so they
                // must be checked after every call to it.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count for the whole query while PageRows counts
                // only the returned page; e.g. 45 matches with pageSize 20 on the last page give
                // TotalRows 45 and PageRows 5.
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
                // The exception is turned into text and returned to the caller, and the repository
                // is closed here because DidError skips the closing block below.
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Successful responses are logged at Warn and failures at Error, so a normal call
            // still leaves a log entry of the full response.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>> GetAsync(string id)
        {
            String action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SchSubDayPeriodRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The predicate is built before the try, so the id and owner terms are fixed before
            // the permission check runs.
            ExpressionStarter<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> predicate = PredicateBuilder.New<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>(true);
            // Copying id into a local gives the lambda a plain string to compare against sch_no.
            string sch_no = id;
            predicate = predicate.And(p => p.sch_no == sch_no);
            if (Auth.IsLineOwner())
            {
                predicate = predicate.And(p => p.creator == loginUserName);
            }
            try
            {
                if (!Auth.CanSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync gives null both when no row matches and when a line owner
                // asks for another user's row, so the caller cannot tell those cases apart from
                // the model.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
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
                // The success message branches on the repository's row count rather than on
                // whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", sch_no);
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", sch_no);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");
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
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>> UpdateAsync(string id,
             SBPBatchSettingData.ViewModel.sch_subday_periodViewModel entity)
        {
            String action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before any permission check, so rejected
            // requests are still recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchSubDayPeriodRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>();
            response.Controller = Controller;
            response.Action = action;
            string sch_no = id;
            // The route id overwrites any sch_no in the body, so the record replaced is always the
            // one named in the URL.
            entity.sch_no = sch_no;
            try
            {
                if (!Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update has no owner predicate of its own, so for line owners the row is looked
                // up first by sch_no and creator; a missing or foreign row ends the call with the
                // no-permission response.
                if (Auth.IsLineOwner())
                {
                    ExpressionStarter<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> owned = PredicateBuilder.New<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>(true);
                    owned = owned.And(p => p.sch_no == sch_no && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(owned) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = String.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                // The whole entity from the body is written through Update, so fields left out of
                // the body are sent as their default values rather than kept.
                myRepository.Update(entity);
                await myRepository.SaveAsync(String.Format("更新{0}", entity.sch_name));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response returns the body as submitted, not a fresh read from
                    // the database.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("更新{0}失敗", sch_no);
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
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>> PatchAsync(string id,
             Delta<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> entity)
        {
            String action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchSubDayPeriodRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter combines the id with the owner term, so a line owner patching another
            // user's row finds no current entity and gets the no-data error.
            ExpressionStarter<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>(true);
            string sch_no = id;
            filter = filter.And(p => p.sch_no == sch_no);
            if (Auth.IsLineOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            SBPBatchSettingData.ViewModel.sch_subday_periodViewModel currentEntity = null;
            try
            {
                if (!Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                currentEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (currentEntity != null)
                {
                    // Delta.Patch copies only the properties present in the request onto the
                    // loaded entity, leaving all others at their stored values before the full
                    // entity is saved.
                    entity.Patch(currentEntity);
                    myRepository.Update(currentEntity);
                    await myRepository.SaveAsync(String.Format("更新{0}", currentEntity.sch_name));
                }
                else
                {
                    // The missing-row case is written into the repository's own flags so it falls
                    // through the same error branch as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After saving, the row is read again with the same filter so the response
                    // carries the stored values rather than the patched object.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("更新失敗");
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
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>> InsertAsync(
            SBPBatchSettingData.ViewModel.sch_subday_periodViewModel entity)
        {
            String action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SchSubDayPeriodRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.sch_subday_periodViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body, as when the request body cannot be bound, is reported through the
                // repository's flags instead of calling Insert.
                if (entity != null)
                {
                    // Unlike Update and Patch, Insert adds no creator or ownership check here;
                    // whatever the body holds is passed to the repository.
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.sch_name));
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
                    // The response returns the posted entity; any values set during the save
                    // appear only if the repository writes them back onto this object.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Reached only when no branch above set DidError, which also means the repository has
            // not been closed yet.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

    }
}
