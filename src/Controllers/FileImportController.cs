/*
 * Web API endpoints list, search, fetch, replace, partially update and create file-import records
 * through FileImportRepository, and report each outcome in a ListModelResponse or
 * SingleModelResponse rather than throwing. Every action runs the same sequence: read the login
 * user, build a repository over the controller's shared CommSBPEntities context, check an Auth
 * permission, run the query or write, copy the repository's DidError, ErrorMessage and Message
 * onto the response, log it through WriteNLog and call Close. Reads need Auth.CanBatch and writes
 * need Auth.CanEditBatch. When Auth.IsOwner is true, GetListsAsync, GetAsync, UpdateAsync and
 * PatchAsync only reach rows whose creator is the login user. Filters are LinqKit predicates over
 * file_importViewModel, and the repository applies them together with paging and ordering.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Web.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http.OData;
using System.Net.Http;
using System.Web;
using System.Dynamic;

namespace LandeTo.Controllers
{
    [Authorize]
    public class FileImportController : FileController
    {
        /// <summary>
        /// Each action assigns this field before using it. Every return path shown closes it
        /// through Close.
        /// </summary>
        FileImportRepository myRepository = null;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller builds.
        /// GetSelectListsAsync also queries it directly for dependency rows.
        /// </summary>
        CommSBPEntities drarovioDbContext = null;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action. The creator filters capture
        /// this field, so it must be set before any predicate is built.
        /// </summary>
        string loginUserName = null;
        /// <summary>
        /// Passed to every FileImportRepository together with the action name.
        /// </summary>
        string repository_name = "FileImport";
        /// <summary>
        /// Copied into each response's Controller property and passed to every WriteNLog call as
        /// the controller name.
        /// </summary>
        string Controller = "FileImport";

        public FileImportController()
        {
            // All actions of this instance use this one context.
            this.drarovioDbContext = new CommSBPEntities();
        }


        /// <summary>
        /// Returns one page of records, optionally narrowed by exec_group and by a free-text
        /// keyword. The result is the owner filter AND the group filter AND (the OR of the keyword
        /// clauses), and any filter whose argument is empty is left out.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_importViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The repository is built before the permission check because the denial path also
            // calls Close on it.
            myRepository = new FileImportRepository(drarovioDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_importViewModel> response = new ListModelResponse<file_importViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                // A denied caller gets DidError with a no-permission message. This is logged at
                // Error level and returned without querying.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The paging values are echoed back unchanged. How 0 is treated is left to
                // QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both starters default to true. A LinqKit ExpressionStarter only uses that
                // default while no clause has been added, so an empty search matches every row.
                ExpressionStarter<file_importViewModel> wherePredicate1 = PredicateBuilder.New<file_importViewModel>(true);
                ExpressionStarter<file_importViewModel> wherePredicate2 = PredicateBuilder.New<file_importViewModel>(true);
                // Owners only see rows they created. Other roles skip this clause.
                if (Auth.IsOwner())
                {
                    wherePredicate1 = wherePredicate1.And(p => p.creator == loginUserName);
                }
                if (!String.IsNullOrEmpty(exec_group))
                {
                    wherePredicate1 = wherePredicate1.And(p => p.exec_group == exec_group);
                }
                if (!String.IsNullOrEmpty(keyword))
                {
                    // A keyword that does not parse leaves exec_file_seq at 0. For example, "abc"
                    // yields the clause exec_file_seq == 0 beside the three text matches, while
                    // "123" also matches the row whose sequence is 123.
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);
                    // The first Or replaces the unused true default of wherePredicate2, so the
                    // keyword group becomes exactly the OR of the four clauses.
                    wherePredicate2 = wherePredicate2.Or(p => p.exec_file_seq == exec_file_seq);

                    wherePredicate2 = wherePredicate2.Or(p => p.file_keyword.Contains(keyword));
                    wherePredicate2 = wherePredicate2.Or(p => p.note.Contains(keyword));
                    wherePredicate2 = wherePredicate2.Or(p => p.exec_group.Contains(keyword));
                    // The keyword group is ANDed as one unit, so a keyword match can never bypass
                    // the owner or group restriction.
                    wherePredicate1 = wherePredicate1.And(wherePredicate2);
                }
                // QueryAsync receives the combined predicate with paging and order_type. Errors
                // come back through myRepository.DidError rather than as exceptions.
                response.Model = await myRepository
                    .QueryAsync(pageSize, pageNumber,
                   wherePredicate1, order_type);

                // A repository-reported failure is copied onto the response and returned
                // immediately, so TotalRows and PageRows stay unset.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count, and PageRows counts only the rows
                // returned in this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // An empty result is not an error: DidError stays false and only the message
                // changes.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // Any exception becomes an error response. Because DidError is now true, the
                // success block below neither logs nor closes again.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format($"查詢失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only successful calls reach here. They are logged at Warn level, and that closes the
            // repository on the success path.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Lists records in exec_group that are candidates to become dependencies of exec_file_seq.
        /// It excludes the file itself and every file already recorded as its dependency. Unlike
        /// GetListsAsync, no owner filter is applied.
        /// </summary>
        [HttpGet]
        [Route("api/FileImport/Select")]
        public async Task<ListModelResponse<file_importViewModel>> GetSelectListsAsync(string exec_group, long exec_file_seq, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = false)
        {
            string action = "GetSelectListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportRepository(drarovioDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_importViewModel> response = new ListModelResponse<file_importViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Reads the existing dependencies straight from tb_file_depend_set. For example,
                // if file 5 depends on 7 and 9, the list becomes {7, 9}, and after the next line
                // it is {7, 9, 5}.
                List<long> exec_file_seq_list = (from p in drarovioDbContext.tb_file_depend_set where p.exec_file_seq == exec_file_seq select p.exec_file_depend_seq).ToList();
                // Adding the file's own sequence keeps it out of its own candidate list.
                exec_file_seq_list.Add(exec_file_seq);

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                ExpressionStarter<file_importViewModel> wherePredicate1 = PredicateBuilder.New<file_importViewModel>(true);
                ExpressionStarter<file_importViewModel> wherePredicate2 = PredicateBuilder.New<file_importViewModel>(true);

                // exec_group is required here and always filters by equality, even when it is null
                // or empty.
                wherePredicate1 = wherePredicate1.And(p => p.exec_group == exec_group);
                // The list is captured by the predicate and checked against each row's
                // exec_file_seq, so rows in the list are dropped.
                wherePredicate1 = wherePredicate1.And(p => exec_file_seq_list.Contains(p.exec_file_seq) == false);

                if (!String.IsNullOrEmpty(keyword))
                {
                    // keyword_file_seq is parsed separately so it does not shadow the
                    // exec_file_seq parameter, which the exclusion list already used. An
                    // unparsable keyword leaves 0.
                    long keyword_file_seq = 0;
                    long.TryParse(keyword, out keyword_file_seq);
                    wherePredicate2 = wherePredicate2.Or(p => p.exec_file_seq == keyword_file_seq);
                    wherePredicate2 = wherePredicate2.Or(p => p.file_keyword.Contains(keyword));
                    wherePredicate2 = wherePredicate2.Or(p => p.note.Contains(keyword));
                    wherePredicate2 = wherePredicate2.Or(p => p.exec_group.Contains(keyword));
                    // The keyword group is ANDed after the group and exclusion clauses, so it only
                    // narrows the candidate set.
                    wherePredicate1 = wherePredicate1.And(wherePredicate2);
                }

                // order_type defaults to false here, unlike GetListsAsync where it defaults to
                // true.
                response.Model = await myRepository
                    .QueryAsync(pageSize, pageNumber,
                   wherePredicate1, order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The counts and message follow the same rules as GetListsAsync.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format($"查詢失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Fetches one record by exec_file_seq. Owners only get it if they are its creator.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_importViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportRepository(drarovioDbContext, loginUserName,
            	repository_name, action);
            SingleModelResponse<file_importViewModel> response = new SingleModelResponse<file_importViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The filter is built before the try block. Only the permission check and the lookup
            // inside it are guarded.
            ExpressionStarter<file_importViewModel> filter = PredicateBuilder.New<file_importViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A missing record (or one the owner does not own) is not treated as an error. The
                // repository's row count decides which message is returned.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // These are reset explicitly so a successful lookup always returns an empty
                // ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"查詢{id}成功");
                }
                else
                {
                	response.Message = string.Format($"查詢{id}無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format($"查詢{id}失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,  Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Replaces a whole record with the submitted entity. The id from the request wins over any
        /// exec_file_seq in the body.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_importViewModel>> UpdateAsync(long id, file_importViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before any permission check, so denied
            // requests are recorded too.
            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_importViewModel> response = new SingleModelResponse<file_importViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // Forcing the key from the route makes UpdateAsync target the record named by id.
            entity.exec_file_seq = id;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Owners must prove they created the record before it is replaced. Non-owners with
                // CanEditBatch go straight to the update.
                if (Auth.IsOwner())
                {
                    ExpressionStarter<file_importViewModel> filter = PredicateBuilder.New<file_importViewModel>(true);
                    filter = filter.And(p => p.exec_file_seq == id && p.creator == loginUserName);
                    // The owner check loads the row only to confirm it exists under this creator.
                    // A null result is reported as a permission failure.
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format($"執行失敗");
                        this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                // The update and save share the repository. Any failure shows up on
                // myRepository.DidError, which is checked after both calls.
                await myRepository.UpdateAsync(entity);
                await myRepository.SaveAsync(string.Format($"更新{id}"));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the submitted entity, not a reload from the database.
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format($"更新{id}失敗");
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
        /// Applies only the properties present in the Delta to the stored record, so fields the
        /// client omitted keep their current values.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_importViewModel>> PatchAsync(long id, Delta<file_importViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, this.Controller, action,  JsonConvert.SerializeObject(entity));
            myRepository = new FileImportRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_importViewModel> response = new SingleModelResponse<file_importViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The same filter serves two purposes: it finds the original row and it reloads the
            // result after saving. Owners therefore cannot patch or see rows they did not create.
            ExpressionStarter<file_importViewModel> filter = PredicateBuilder.New<file_importViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            file_importViewModel myOrig = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Loads the current row so the delta can be merged onto it.
                myOrig = await myRepository.SingleOrDefaultAsync(filter);
                if (myOrig != null)
                {
                    // Delta.Patch copies the changed properties onto myOrig, and the whole merged
                    // object is then passed to UpdateAsync.
                    entity.Patch(myOrig);
                    await myRepository.UpdateAsync(myOrig);
                    await myRepository.SaveAsync(string.Format($"更新{id}"));
                }
                else
                {
                    // A missing or non-owned row is reported through the repository's error
                    // fields, so the shared error branch below handles it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The model is read back through the same filter, so the response shows the
                    // stored state after the save.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format($"更新{id}失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Creates a new record from the request body. Only CanEditBatch is checked, and no creator
        /// restriction applies.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_importViewModel>> InsertAsync(file_importViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, this.Controller, action,  JsonConvert.SerializeObject(entity));
            myRepository = new FileImportRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_importViewModel> response = new SingleModelResponse<file_importViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body, such as an empty or unbindable request, is turned into a repository
                // error instead of an exception.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message is formatted before SaveAsync runs, so it contains whatever
                    // exec_file_seq the incoming entity carries at that point.
                    await myRepository.SaveAsync(string.Format($"新增{entity.exec_file_seq}"));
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
                    // The response returns the entity object that was passed to InsertAsync.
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // Unlike the other write actions, this failure message carries no id, because a
                // new record may not have one yet.
                response.Message = string.Format($"新增失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
