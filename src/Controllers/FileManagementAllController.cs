/*
 * Exposes a Web API resource for file-management records. It supports listing with paging and
 * keyword search, fetching one record by sequence number, full update, partial patch and insert.
 * Each action builds a fresh FileManagementAllRepository over the controller's database context
 * and checks the caller's batch rights through Auth. For owner-scoped users, every lookup is
 * narrowed to rows whose creator is the login user. The repository reports failures through its
 * DidError, ErrorMessage and Message properties, which the action copies into a response envelope
 * that also carries the controller and action names. Each outcome is serialized and logged, and
 * the repository is closed before returning.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using LinqKit;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;
using Newtonsoft.Json;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requires an authenticated caller before any action runs; the finer batch and edit rights are
    /// checked inside each action through Auth.
    /// </summary>
    [Authorize]
    public class FileManagementAllController : FileController    {
       
        /// <summary>
        /// Recreated at the start of every action with the current user and action name, so it only
        /// serves the request in progress; each return path closes it.
        /// </summary>
        private FileManagementAllRepository myRepository;
        /// <summary>
        /// Created when the controller is constructed and handed to every repository the actions
        /// build.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Kept in a field because the creator filters below read it when the repository evaluates
        /// them, not when the lambda is written, so it must be set before any query runs.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository, while Controller is copied into every response and log entry.
        /// </summary>
        private string repository_name = "FileManagementAll";
        private string Controller = "FileManagementAll";

        public FileManagementAllController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        // GET: api/FileManagementAll?pageSize&pageNumber&keyword&order_type...
        [HttpGet]
        public async Task<ListModelResponse<file_management_allViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // Labels the repository, the response and the log entries for this action.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileManagementAllRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_management_allViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //檢查權限
                if (!Auth.CanBatch())
                {
                    // A rejected call still gets a full envelope and an Error log entry, and the
                    // repository built above is closed before returning.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Paging values are echoed back as given; QueryAsync receives the same values
                // along with the order_type flag.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // filter1 holds conditions that must all hold; filter2 collects the keyword
                // alternatives, which are ORed together and then ANDed into filter1 as one group.
                ExpressionStarter<file_management_allViewModel> filter1 = PredicateBuilder.New<file_management_allViewModel>(true);
                ExpressionStarter<file_management_allViewModel> filter2 = PredicateBuilder.New<file_management_allViewModel>(true);

                // Owner-scoped users see only records they created.
                if (Auth.IsOwner())
                {
                    filter1 = filter1.And(p => p.creator == loginUserName);
                }
                // An empty or null exec_group adds no condition; a given value must match exactly.
                if (!string.IsNullOrEmpty(exec_group))
                {
                    filter1 = filter1.And(p => p.exec_group == exec_group);
                }
                if (!string.IsNullOrEmpty(keyword))
                {
                    // A keyword that is not a number leaves exec_file_seq at 0, because TryParse
                    // writes 0 on failure. So "abc" also matches sequence 0, while "123" matches
                    // sequence 123 or any record whose text fields contain "123".
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);
                    // The starter has not started yet, so LinqKit makes this first Or replace the
                    // default true instead of ORing with it; otherwise every row would match.
                    filter2 = filter2.Or(p => p.exec_file_seq == exec_file_seq);
                    filter2 = filter2.Or(p => p.file_keyword.Contains(keyword));
                    filter2 = filter2.Or(p => p.note.Contains(keyword));
                    filter2 = filter2.Or(p => p.exec_group.Contains(keyword));
                    // Example: exec_group "G1" with keyword "x" yields exec_group == "G1" AND (seq
                    // == 0 OR file_keyword, note or exec_group contains "x"), plus the creator
                    // condition for owners.
                    filter1 = filter1.And(filter2);
                }
                
                // The repository reports failures through DidError rather than by throwing, so the
                // flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter1, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the count across all pages, while PageRows is only what this page
                // returned.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A query that matches nothing still counts as a success; only the message changes
                // to the no-data text.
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
                // Any exception is reported in the envelope instead of propagating, and the
                // repository is closed here. Setting DidError keeps the block below from closing
                // it a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Reached with DidError false only on success, because every failure path above has
            // already logged and closed. This logs the whole response at Warn and does the one
            // remaining close.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }
        // GET: api/FileManagementAll/5
        [HttpGet]
        public async Task<SingleModelResponse<file_management_allViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileManagementAllRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_management_allViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Built before the try so the owner condition can be added after the permission check;
            // id is matched against exec_file_seq.
            ExpressionStarter<file_management_allViewModel> filter = PredicateBuilder.New<file_management_allViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                //檢查權限
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }
                // Yields null when no row matches. For owner-scoped users, a record created by
                // someone else ends up the same way, so the caller cannot tell the two apart.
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
                // The found or not-found message is chosen from the repository's row count rather
                // than from Model being null.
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
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        // PUT: api/FileManagementAll/5
        [HttpPut]
        public async Task<SingleModelResponse<file_management_allViewModel>> UpdateAsync(long id, file_management_allViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // Logs the incoming body first, so a request rejected for permission still leaves its
            // payload in the log.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileManagementAllRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_management_allViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overrides any sequence number in the body, so the update targets the
            // record named in the URL.
            entity.exec_file_seq = id;

            try
            {
                //檢查權限
                if (!Auth.CanEditBatch())
                {
                    // Writes check CanEditBatch, while the two GET actions check CanBatch.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Owner-scoped users must own the record, so a lookup by id and creator runs
                // first. A miss is marked as a repository error, which skips the update below.
                // Other users update without this existence check.
                if (Auth.IsOwner())
                {
                    ExpressionStarter<file_management_allViewModel> filter = PredicateBuilder.New<file_management_allViewModel>(true);
                    filter = filter.And(p => p.exec_file_seq == id);
                    filter = filter.And(p => p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        myRepository.DidError = true;
                        myRepository.ErrorMessage = "查無資料異常";
                    }
                }
                if (!myRepository.DidError)
                {
                    // Sends every property of the submitted entity to the repository, then commits
                    // with a message naming the id.
                    await myRepository.UpdateAsync(entity);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }

                if (!myRepository.DidError)
                {
                    //更新成功
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Returns the entity as submitted, not as reread from the database.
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
        // Patch: api/FileManagementAll/5
        [HttpPatch]
        public async Task<SingleModelResponse<file_management_allViewModel>> PatchAsync(long id, Delta<file_management_allViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileManagementAllRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_management_allViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // One filter serves both the load before patching and the reread afterwards, so owner
            // scoping applies to both.
            ExpressionStarter<file_management_allViewModel> filter = PredicateBuilder.New<file_management_allViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            file_management_allViewModel modelEntity = null;

            try
            {
                //檢查權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }
                modelEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (modelEntity != null)
                {
                    // Delta copies only the properties the client actually sent onto the loaded
                    // record, so omitted fields keep their stored values; UpdateAsync, by
                    // contrast, writes the whole entity.
                    entity.Patch(modelEntity);
                    await myRepository.UpdateAsync(modelEntity);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }//end modelEntity!=null
                else
                {
                    // A missing or not-owned record becomes a repository error so the shared error
                    // branch below reports it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";

                }
                if (!myRepository.DidError)
                {
                    //更新成功
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Rereads the record after saving so the response shows the stored state,
                    // including fields the patch left untouched.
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
        // POST: api/FileManagementAll
        [HttpPost]
        public async Task<SingleModelResponse<file_management_allViewModel>> InsertAsync(file_management_allViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The body is logged at Info before the permission check, as in the other write
            // actions.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileManagementAllRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_management_allViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //檢查權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing body arrives as null. It is turned into a repository error instead of
                // being passed to InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The message is formatted before SaveAsync runs, so it holds exec_file_seq as
                    // it stands on the entity at that point.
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
                    // Returns the same object that was passed to InsertAsync rather than rereading
                    // it.
                    response.Model = entity;

                }//end if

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
            // Only success reaches this close; every error path has already closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
