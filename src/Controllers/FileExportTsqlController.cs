/*
 * A Web API controller that lists, reads, fully updates, partially updates and inserts
 * file_export_tsql view-model rows through a FileExportTsqlRepository. Every action follows the
 * same steps. It stores the login user name, builds a new repository on the shared context, and
 * checks a permission through Auth. It then narrows the query with LinqKit predicates, adding a
 * creator filter when Auth.IsOwner() is true. It copies the repository's DidError, ErrorMessage
 * and Message into a response object. Failures are logged at Error level and successes at Warn
 * level, and the repository is closed exactly once on each path before the response is returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using LinqKit;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated requests reach these actions; the finer checks are the Auth.CanBatch and
    /// Auth.CanEditBatch calls inside each action.
    /// </summary>
    [Authorize]
    public class FileExportTsqlController : FileController
    {
        /// <summary>
        /// Reassigned at the start of every action, before the try block, so that every exit path,
        /// including the catch block, can call Close on it. Its DidError, ErrorMessage and Message
        /// fields are read after each repository call instead of relying on exceptions.
        /// </summary>
        private SBPBatchSettingData.Repository.FileExportTsqlRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds.
        /// </summary>
        private SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action; the creator predicates capture
        /// it, so it must be set before any predicate runs.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each repository constructor along with the user name and action name.
        /// </summary>
        private string repository_name = "FileExportTsql";
        /// <summary>
        /// Copied into every response and every log entry to identify the source.
        /// </summary>
        private string Controller = "FileExportTsql";

        public FileExportTsqlController()
        {
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }

        // GET 
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The same action name goes into the repository, the response and the log calls.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileExportTsqlRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // When the permission check fails, the response returns with DidError set and no
                // Model, and the repository is closed here because this return skips the closing
                // code at the end.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging values are echoed back as received; what 0 means for pageSize or
                // pageNumber is decided inside QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both builders start with a true default, which LinqKit keeps only while no
                // condition has been added. predicate collects AND conditions and predicate2
                // collects the keyword OR conditions. Without that rule, the first Or on
                // predicate2 would give true OR ... and match every row.
                var predicate = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>(true);
                var predicate2 = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>(true);

                //添加訪問限制 這個表都是認為自己創建的
                if (Auth.IsOwner())
                {
                    // Owner-level users only see rows whose creator is their own login name.
                    predicate = predicate.And(p => p.creator == loginUserName);
                }

                //添加過濾條件
                if (!string.IsNullOrEmpty(exec_group))
                {
                    //添加訪問分組
                    predicate = predicate.And(p => p.exec_group == exec_group);
                }

                // The keyword is tested against the sequence number and four text columns, and the
                // OR group is ANDed onto the rest. For example, keyword "123" matches
                // exec_file_seq 123 or any note, exec_group, filename or tablename containing
                // "123". A non-numeric keyword such as "abc" fails to parse, leaving exec_file_seq
                // at 0, so rows with sequence 0 also match.
                if (!string.IsNullOrEmpty(keyword))
                {
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);
                    predicate2 = predicate2.Or(p => p.exec_file_seq == exec_file_seq);
                    predicate2 = predicate2.Or(p => p.note.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.exec_group.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.filename.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.tablename.Contains(keyword));
                    predicate = predicate.And(predicate2);
                }

                // QueryAsync receives the combined filter, the paging values and order_type, and
                // reports failure through myRepository.DidError.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository, while PageRows counts the rows actually
                // returned. For example, with 45 total rows and a page of 20, the message reads
                // "Total of records: 45,current of records:20".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    // An empty result is not treated as an error; DidError stays false and only
                    // the message changes.
                    response.Message = string.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // Any exception becomes an error response with text from
                // SBPUTIL.util.GetException, and the repository is closed here.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches this Close; every error path has already closed the
            // repository and set DidError, so the guard prevents a second Close.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // GET /
        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.FileExportTsqlRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The id filter is built before the try block; for owners, the creator condition is
            // ANDed onto it below.
            var predicate = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>(true);
            predicate = predicate.And(p => p.exec_file_seq == id);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //添加訪問限制 這個表都是認為自己創建的
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }

                // Model is null when no row matches the id, or when the row belongs to another
                // creator under the owner restriction.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The error fields are reset explicitly, so a successful lookup always reports
                // DidError false with an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";

                // The message is chosen from the repository's row count, not from whether Model is
                // null.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢{0}失敗", id);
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

        //PUT /
        [HttpPut]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>> UpdateAsync(long id, SBPBatchSettingData.ViewModel.file_export_tsqlViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged at Info level before any permission check, so rejected
            // requests are also recorded.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileExportTsqlRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites any exec_file_seq in the body, so the update always targets
            // the row named in the URL.
            entity.exec_file_seq = id;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //添加訪問限制 這個表都是認為自己創建的
                if (Auth.IsOwner())
                {
                    // Owner-level users must already own the row: the lookup needs both the id and
                    // their login name as creator. A miss sets the repository's error fields so
                    // that the shared DidError checks below skip the update and report the
                    // failure.
                    var owned = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>(true);
                    owned = owned.And(p => p.exec_file_seq == id);
                    owned = owned.And(p => p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(owned) == null)
                    {
                        myRepository.DidError = true;
                        myRepository.ErrorMessage = "查無資料異常";
                    }
                }

                if (!myRepository.DidError)
                {
                    // UpdateAsync stages the change and SaveAsync commits it with a message naming
                    // the id; either one can set DidError.
                    await myRepository.UpdateAsync(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the submitted entity as sent, with its id forced,
                    // rather than re-reading the saved row.
                    response.Model = entity;

                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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

        // PATCH /
        [HttpPatch]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>> PatchAsync(long id, Delta<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileExportTsqlRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same filter locates the row for patching and re-reads it afterwards; for owners
            // it also carries the creator condition.
            var filter = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            SBPBatchSettingData.ViewModel.file_export_tsqlViewModel file = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //添加訪問限制 這個表都是認為自己創建的
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // A null result means the row is missing or not visible to this user, and that is
                // reported as an error without touching the database.
                file = await myRepository.SingleOrDefaultAsync(filter);
                if (file != null)
                {
                    // Delta.Patch copies only the properties present in the request body onto the
                    // loaded row; all other columns keep their stored values.
                    entity.Patch(file);
                    await myRepository.UpdateAsync(file);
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
                    // Unlike UpdateAsync, the returned Model is read back from the repository
                    // after saving.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);

                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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

        // POST /
        [HttpPost]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>> InsertAsync(SBPBatchSettingData.ViewModel.file_export_tsqlViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.FileExportTsqlRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_export_tsqlViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A missing body leaves entity null, which is turned into a repository error
                // instead of an exception.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses entity.exec_file_seq as it stands after InsertAsync
                    // returns.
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
                    // The response returns the same entity object that was passed to InsertAsync
                    // and SaveAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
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
    }
}
