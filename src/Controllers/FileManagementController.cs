/*
 * Exposes authorized Web API actions that list, read, replace, partially update and insert file
 * management records through FileManagementRepository, wrapping each result in a list or single
 * response object that carries DidError, ErrorMessage and Message. Every action follows the same
 * path: read the login user name, build a new repository over the controller's shared
 * CommSBPEntities context, and check the Auth permission (CanBatch for reads, CanEditBatch for
 * writes). Reads, updates and patches are then narrowed to the caller's own rows when
 * Auth.IsOwner() holds, before the repository is called and its DidError state is copied into the
 * response. Failures are logged at Error level and successful responses at Warn level, and each
 * exit path closes the repository.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http.OData;
using LinqKit;
using Newtonsoft.Json;
using LandeTo.Responses;
using SBPUTIL;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 檔案管理與附件檔案功能之API
    /// </summary>
    [Authorize]
    public class FileManagementController : FileController
    {
        /// <summary>
        /// Reassigned at the start of every action, with that action's name, so its DidError,
        /// ErrorMessage and Message belong only to the current call.
        /// </summary>
        private FileManagementRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds, so all actions of one instance work through the same context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName() in each action. The owner filters capture this field
        /// inside their lambdas, so it must be set before the predicates are built and evaluated.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Used as the repository's name. The Controller field below is copied into every response
        /// and every log entry.
        /// </summary>
        private string repository_name = "FileManagement";
        private string Controller = "FileManagement";
        public FileManagementController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        // GET: api/FileManagement/GetLists
        //取得所有資料(處理分頁)
        [HttpGet]
        public async Task<ListModelResponse<file_managementViewModel>>
            GetListsAsync(string exec_group = "", string keyword = "", bool is_directory = false, int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileManagementRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new ListModelResponse<file_managementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Read permission gate. Without CanBatch the caller gets a DidError response
                // before any query runs, and the repository is closed here because this return
                // skips the closing code at the end of the method.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // Paging inputs are echoed back unchanged and passed on to QueryAsync exactly as
                // given, including the default of 0.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both builders start from true. With LinqKit, a starter that receives its first
                // And or Or takes that expression as is, so predicate becomes the AND of the
                // filters below and predicate1 the OR of the keyword tests. If no filter is added,
                // a starter stays true and every row matches.
                var predicate = PredicateBuilder.New<file_managementViewModel>(true);
                var predicate1 = PredicateBuilder.New<file_managementViewModel>(true);

                // Splits rows by whether file_proc_key begins with the fixed prefix.
                // is_directory=true keeps only keys with that prefix and false (the default) keeps
                // only keys without it, so one call never returns both kinds.
                predicate = predicate.And(p => p.file_proc_key.StartsWith("076") == is_directory);

                // Owners see only records they created; other callers with CanBatch see every
                // creator's rows.
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                if (!string.IsNullOrEmpty(exec_group))
                {
                    predicate = predicate.And(p => p.exec_group == exec_group);
                }
                if (!string.IsNullOrEmpty(keyword))
                {
                    // If keyword is not a whole number, TryParse leaves exec_file_seq at 0. So
                    // keyword "log" searches sequence 0 plus the three text columns, while "42"
                    // matches sequence 42 or any row whose text columns contain "42".
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);
                    predicate1 = predicate1.Or(p => p.exec_file_seq == exec_file_seq);
                    predicate1 = predicate1.Or(p => p.file_keyword.Contains(keyword));
                    predicate1 = predicate1.Or(p => p.note.Contains(keyword));
                    predicate1 = predicate1.Or(p => p.exec_group.Contains(keyword));

                    // The OR group is ANDed in as one unit, so a keyword match never bypasses the
                    // directory, owner or group filters.
                    predicate = predicate.And(predicate1);
                }

                // Repository failures surfaced through DidError are copied into the response and
                // end the action right after this call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // TotalRows comes from the repository and PageRows is the number of items in the
                // returned Model. With values 57 and 10 the message reads "Total of records:
                // 57,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",
                    response.TotalRows, response.PageRows);
                    // 正常結束否則出現例外
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the try become a DidError response carrying the text
                // from util.GetException, so those callers receive a response object rather than
                // an HTTP error.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            };

            // Only the success path reaches this close; every error path above has already closed
            // the repository and returned or set DidError.
            if (!response.DidError)
            {
                // 查詢結果正確回應
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // GET: api/FileManagement/Get/5
        //取得單筆資料
        [HttpGet]
        public async Task<SingleModelResponse<file_managementViewModel>>
            GetAsync(long id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileManagementRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_managementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The id filter is built before the try. The owner filter is added ahead of the
            // permission check, but that order only shapes the predicate and does not change who
            // is refused.
            var predicate = PredicateBuilder.New<file_managementViewModel>(true);
            predicate = predicate.And(p => p.exec_file_seq == id);
            try
            {
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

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

                // Error fields are reset explicitly so a successful response carries DidError
                // false and an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                // 查詢結果正確回應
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
                response.Message = string.Format("查詢{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            };

            if (!response.DidError)
            {
                // 查詢結果正確回應
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // PUT: api/FileManagement/5
        //更新單筆資料
        [HttpPut]
        public async Task<SingleModelResponse<file_managementViewModel>>
            UpdateAsync(long id, [FromBody] file_managementViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();
            // The request body is logged at Info level before permissions are checked, so refused
            // calls still leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileManagementRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_managementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overrides any exec_file_seq in the body, so the update always targets
            // the row named in the URL.
            entity.exec_file_seq = id;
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

                // Non-owners skip the lookup and may update any id. Owners must first be shown to
                // have created that row; otherwise the repository is flagged with DidError and
                // nothing is written.
                bool found = true;
                if (Auth.IsOwner())
                {
                    var predicate = PredicateBuilder.New<file_managementViewModel>(true);
                    predicate = predicate.And(p => p.exec_file_seq == id);
                    predicate = predicate.And(p => p.creator == loginUserName);
                    found = await myRepository.SingleOrDefaultAsync(predicate) != null;
                }

                if (found)
                {
                    // Update is followed by a save whose message names the id. The outcome is then
                    // read from the repository's DidError below.
                    await myRepository.UpdateAsync(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity object as sent, with its id replaced by the
                    // route id, rather than a reloaded copy.
                    response.Model = entity;
                    // 正常結束否則出現例外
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
            };

            if (!response.DidError)
            {
                // 查詢結果正確回應
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // PATCH: api/FileManagement/5
        //更新單筆資料
        [HttpPatch]
        public async Task<SingleModelResponse<file_managementViewModel>>
            PatchAsync(long id, Delta<file_managementViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            // The Delta itself is logged at Info level before any permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileManagementRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_managementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same predicate, including the owner filter when it applies, is used both to load
            // the row before patching and to reload it for the response.
            var predicate = PredicateBuilder.New<file_managementViewModel>(true);
            predicate = predicate.And(p => p.exec_file_seq == id);
            file_managementViewModel tmpEntity = null;

            try
            {
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // For owners, a row they did not create matches nothing, so it is reported the
                // same way as a missing id.
                tmpEntity = await myRepository.SingleOrDefaultAsync(predicate);
                if (tmpEntity != null)
                {
                    // Delta.Patch copies only the properties present in the request onto the
                    // loaded row, leaving the other values as stored, before the whole row is
                    // passed to UpdateAsync and saved.
                    entity.Patch(tmpEntity);
                    await myRepository.UpdateAsync(tmpEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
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
                    // The row is reloaded after saving so the response shows the merged values
                    // instead of the partial request.
                    response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                    // 正常結束否則出現例外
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
            };

            if (!response.DidError)
            {
                // 查詢結果正確回應
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // POST: api/FileManagement
        //新增單筆資料
        [HttpPost]
        public async Task<SingleModelResponse<file_managementViewModel>>
            InsertAsync([FromBody] file_managementViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            // The posted entity is logged at Info level before the permission check, matching the
            // other write actions.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileManagementRepository(drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_managementViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Inserts check only CanEditBatch; no owner filter applies, so any caller with
                // that permission can create records.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // A null body flags DidError with a message instead of throwing, and nothing is
                // inserted.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses entity.exec_file_seq as it reads after InsertAsync has
                    // returned.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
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
                    // The response returns the posted object itself rather than a reload from the
                    // repository.
                    response.Model = entity;

                    // 正常結束否則出現例外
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
                // Unlike the other actions, the failure message here names no id, since the entity
                // may be null.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            };

            if (!response.DidError)
            {
                // 查詢結果正確回應
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
