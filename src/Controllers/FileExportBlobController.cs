/*
 * Serves authorized HTTP endpoints that list, fetch, replace, partially update and insert file
 * export blob records through a FileExportBlobRepository. Each action reads the login user name,
 * builds a fresh repository over the one CommSBPEntities context this instance holds, and checks a
 * permission from Auth. When Auth.IsOwner() holds, queries are narrowed to rows whose creator
 * equals that user. Outcomes go into a response whose DidError, ErrorMessage and Message come from
 * the repository's error state or from a caught exception. Each outcome is logged as serialized
 * JSON through WriteNLog, Error on failure and Warn on success, and the repository is closed right
 * after each such log.
 */
using System;
using LinqKit;
using System.Web.Http;
using System.Linq;
using Newtonsoft.Json;
using LandeTo.Responses;
using SBPUTIL;
using System.Web.Http.OData;
using System.Threading.Tasks;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    [Authorize]
    public class FileExportBlobController : FileController
    {
        /// <summary>
        /// Replaced at the start of every action, so it refers only to the repository of the action
        /// most recently started on this instance.
        /// </summary>
        FileExportBlobRepository myRepository = null;
        /// <summary>
        /// Created once in the constructor and handed to every repository this instance builds, so
        /// all actions on one instance share this context.
        /// </summary>
        CommSBPEntities drarovioDbContext = null;
        /// <summary>
        /// Set from GetLoginUserName() at the start of each action. The owner lambdas read this
        /// field, not a local copy, so it must be set before those predicates are built and run.
        /// </summary>
        string loginUserName;

        /// <summary>
        /// Passed to each repository constructor together with the action name.
        /// </summary>
        string repository_name = "FileExportBlob";
        /// <summary>
        /// Copied into every response and used as the log category in each WriteNLog call.
        /// </summary>
        string Controller = "FileExportBlob";

        public FileExportBlobController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of records matching the optional exec_group and keyword, plus the total
        /// row count for the whole filter. pageSize, pageNumber and order_type are passed to
        /// QueryAsync unchanged, so paging, zero values and sort direction are decided there.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_export_blobViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();

            myRepository = new FileExportBlobRepository(drarovioDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_export_blobViewModel> response = new ListModelResponse<file_export_blobViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // The permission check sits inside try, so an exception from Auth is caught and
                // reported like any other failure. Early returns skip the trailing Warn block, so
                // each one closes the repository itself.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both starters begin as true. With LinqKit, the first And or Or replaces that
                // starting value, so predicateOr becomes a plain OR of the keyword tests, and an
                // untouched predicate still matches every row.
                var predicate = PredicateBuilder.New<file_export_blobViewModel>(true);
                var predicateOr = PredicateBuilder.New<file_export_blobViewModel>(true);
                if (Auth.IsOwner())
                {
                    // Owner users see only the rows they created. Other roles get no creator
                    // filter.
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                if (!string.IsNullOrEmpty(exec_group))
                {
                    predicate = predicate.And(p => p.exec_group == exec_group);
                }
                if (!string.IsNullOrEmpty(keyword))
                {
                    long exec_file_seq = 0;
                    // A non-numeric keyword leaves exec_file_seq at 0, so the sequence test
                    // compares against 0. The keyword "42" instead matches seq 42 and also any
                    // note, exec_group or tablename containing "42".
                    long.TryParse(keyword, out exec_file_seq);

                    predicateOr = predicateOr.Or(p => p.exec_file_seq == exec_file_seq);
                    predicateOr = predicateOr.Or(p => p.note.Contains(keyword));
                    predicateOr = predicateOr.Or(p => p.exec_group.Contains(keyword));
                    predicateOr = predicateOr.Or(p => p.tablename.Contains(keyword));

                    // The keyword tests are ORed together and then ANDed with the other filters.
                    // For example, an owner X with group G and keyword "42" gives creator==X AND
                    // exec_group==G AND (seq==42 OR note, exec_group or tablename contains "42").
                    predicate = predicate.And(predicateOr);
                }

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

                // The repository reports query failures through DidError rather than by throwing,
                // so the flag is checked here before the result is used.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count for the whole filter, while PageRows counts
                // only the returned page. For example, 250 matches served as a 20-row page give
                // 250 and 20.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message is chosen from the total count: a count summary when rows exist,
                // otherwise a no-data message.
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only requests that finished without error reach this point with DidError false.
            // Every failure path has already logged at Error level and closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Fetches one record by exec_file_seq. For owners the match also requires creator to equal
        /// the caller, so another user's id behaves like a missing row.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_export_blobViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileExportBlobRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_blobViewModel> response = new SingleModelResponse<file_export_blobViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var predicate = PredicateBuilder.New<file_export_blobViewModel>(true);
            predicate = predicate.And(p => p.exec_file_seq == id);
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
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Finding no row is not treated as an error. DidError stays false and only the
                // message below distinguishes found from not found.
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

                // This message depends on GetTotalRows() read after SingleOrDefaultAsync, so it
                // relies on that call updating the repository's row count.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", id);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢{0}失敗", id);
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
        /// Replaces a stored record with the request body. It requires CanEditBatch, whereas the
        /// two read actions need only CanBatch.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_export_blobViewModel>> UpdateAsync(long id, file_export_blobViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportBlobRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_blobViewModel> response = new SingleModelResponse<file_export_blobViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites any exec_file_seq in the body, so the URL alone decides
            // which row is written.
            entity.exec_file_seq = id;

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
                // For owners, the row is first looked up by id and creator. If no such row exists,
                // the update is refused with an error, so owners cannot overwrite rows they did
                // not create. Non-owners skip this lookup.
                if (Auth.IsOwner())
                {
                    var ownerFilter = PredicateBuilder.New<file_export_blobViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_file_seq == id);
                    ownerFilter = ownerFilter.And(p => p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "查無資料異常";
                        response.Message = String.Format("更新{0}失敗", id);
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                await myRepository.UpdateAsync(entity);

                // DidError is read only after SaveAsync, so a failure flagged by UpdateAsync or by
                // the save lands in the same branch below. The formatted text is the description
                // handed to the save.
                await myRepository.SaveAsync(String.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The model is the request body with the forced id, not a row reloaded after
                    // the save.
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
                response.Message = String.Format("更新{0}失敗", id);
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
        /// Applies only the properties set in the Delta to the stored row, then returns the row as
        /// re-read after saving.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_export_blobViewModel>> PatchAsync(long id, Delta<file_export_blobViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportBlobRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_blobViewModel> response = new SingleModelResponse<file_export_blobViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same filter, by id and by creator for owners, is used both for the lookup and
            // for the final reload.
            var filter = PredicateBuilder.New<file_export_blobViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            file_export_blobViewModel entityFind = null;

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
                // A missing row, or one owned by someone else for owners, gives null here. The
                // else branch then sets the repository's error state by hand so the shared error
                // branch below reports it.
                entityFind = await myRepository.SingleOrDefaultAsync(filter);

                if (entityFind != null)
                {
                    // Delta.Patch copies only the properties present in the request onto
                    // entityFind and leaves the rest as stored. The patched object is what
                    // UpdateAsync receives.
                    entity.Patch(entityFind);
                    await myRepository.UpdateAsync(entityFind);

                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The model is re-queried with the same filter after the save, so it shows
                    // what the repository returns then rather than the incoming delta.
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
                response.Message = String.Format("更新{0}失敗", id);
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
        /// Adds a new record from the request body, subject to CanEditBatch.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_export_blobViewModel>> InsertAsync(file_export_blobViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportBlobRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_blobViewModel> response = new SingleModelResponse<file_export_blobViewModel>();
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
                // A null body is converted into a repository error, so it reaches the client
                // through the same branch and log as a failed save.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);

                    // The save description uses entity.exec_file_seq as it stands after
                    // InsertAsync returns.
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_file_seq));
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
                    // The model is the submitted object itself, holding whatever InsertAsync and
                    // SaveAsync left in it.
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
                // Unlike the other actions, this failure message carries no id, since a new record
                // may not have one yet.
                response.Message = String.Format("新增失敗");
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

    }
}
