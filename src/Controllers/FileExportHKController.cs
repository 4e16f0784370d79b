/*
 * Serves a Web API for file_export_hk records, with actions to list, get by id, replace, patch and
 * insert. Each action reads the login name and builds a new FileExportHKRepository on the shared
 * context. It then checks a permission through Auth, runs a filtered query or a write, and fills a
 * response envelope with DidError, ErrorMessage and Message. Users for whom Auth.IsOwner() is true
 * are limited to rows whose creator equals their login name, using LinqKit predicates. Failures
 * are logged at Error level and successes at Warn level, both as the serialized response, and the
 * repository is closed before returning.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using SBPUTIL;
using LandeTo.Responses;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LinqKit;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http.OData;
using Newtonsoft.Json;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Callers must be authenticated to reach any action; each action also runs its own Auth check
    /// before touching data.
    /// </summary>
    [Authorize]
    public class FileExportHKController : FileController
    {
        /// <summary>
        /// Set again at the start of every action, so it only holds the repository for the call in
        /// progress.
        /// </summary>
        private FileExportHKRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller instance
        /// builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action; it is passed to the repository
        /// and also used in the owner filter on creator.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor together with the action name.
        /// </summary>
        private string repository_name = "FileExportHK";
        /// <summary>
        /// Written into every response and log entry so that they can be traced back to this
        /// controller.
        /// </summary>
        private string Controller = "FileExportHK";

        public FileExportHKController() : base()
        {
            sbpDbContext = new CommSBPEntities();
        }

        [HttpGet]
        /// <summary>
        /// Get專案清單
        /// </summary>
        /// <param name="exec_group">過濾條件</param>
        /// <param name="keyword">關鍵字索引</param>
        /// <param name="pageSize">每頁資料數</param>
        /// <param name="pageNumber">頁數</param>
        /// <remarks>
        /// GET api/FileExportHK?pageSize=5&amp;pageNumber=1
        /// </remarks>
        /// <returns>ListModelResponse<file_export_hkViewModel></returns>
        public async Task<ListModelResponse<file_export_hkViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportHKRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<file_export_hkViewModel> response = new ListModelResponse<file_export_hkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Reads need only CanBatch. On denial the method logs the envelope, closes the
                // repository and returns before any query runs.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging inputs are echoed back unchanged; how the repository treats the
                // default 0 values is decided inside QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting from true means that with no exec_group, no keyword and a non-owner
                // caller, the filter matches every row.
                var filters = PredicateBuilder.New<file_export_hkViewModel>(true);

                // In LinqKit the starter's default true is replaced by the first condition added,
                // so the Or calls below form a pure OR of the keyword tests rather than true OR ….
                var keyworders = PredicateBuilder.New<file_export_hkViewModel>(true);
                if (Auth.IsOwner()){ filters = filters.And(p => p.creator == loginUserName); }
                if (!string.IsNullOrEmpty(exec_group)) { filters = filters.And(p => p.exec_group == exec_group); }

                if (!string.IsNullOrEmpty(keyword))
                {
                    // A keyword that is not a number leaves exec_file_seq at 0, so "abc" also
                    // tests exec_file_seq == 0. A keyword such as "42" matches sequence 42 and any
                    // of the four text columns that contain "42".
                    long exec_file_seq = 0;  long.TryParse(keyword, out exec_file_seq);
                    keyworders = keyworders.Or(p => p.exec_file_seq == exec_file_seq);
                    // The substring tests are ORed with each other and the whole group is ANDed
                    // into filters. For example, exec_group "A" with keyword "x" returns rows in
                    // group A where any one of the four columns contains "x".
                    keyworders = keyworders.Or(p => p.note.Contains(keyword));
                    keyworders = keyworders.Or(p => p.exec_group.Contains(keyword));
                    keyworders = keyworders.Or(p => p.filename.Contains(keyword));
                    keyworders = keyworders.Or(p => p.tablename.Contains(keyword));
                    filters = filters.And(keyworders);
                }
                

                // order_type is passed straight through; the repository decides how it sorts.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filters, order_type);
                // The repository signals query problems through DidError and ErrorMessage instead
                // of throwing, so they must be checked after each call.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count for the whole filter and PageRows is the
                // size of the returned page. For example, 23 matches with pageSize 5 gives 23 and
                // 5.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                
                // The choice between the count message and the no-data message is made on the
                // repository total, not on the page.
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
                // Because DidError is set here, the success block below is skipped, so the
                // repository is closed only once on this path.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only a successful request reaches this point. It logs at Warn level and closes the
            // repository, because none of the earlier branches did.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Get專案清單by ID
        /// </summary>
        /// <param name="id">專案流水號</param>
        /// <remarks>
        /// GET api/FileExportHK?id={id}
        /// </remarks>
        /// <returns>SingleModelResponse<file_export_hkViewModel></returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_export_hkViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportHKRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_hkViewModel> response = new SingleModelResponse<file_export_hkViewModel>();

            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the permission check. For an owner it also requires
            // creator to match, so asking for someone else's id returns no row rather than an
            // access error.
            var filter = PredicateBuilder.New<file_export_hkViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner()) { filter = filter.And(p => p.creator == loginUserName); }
            try
            {
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The result is null when no row passes the filter.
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

                // The message relies on the row count the repository records for this lookup, not
                // on whether Model is null.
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

        [HttpPut]
        // PUT api/FileExportHK?id={id}
        /// <summary>
        /// 更新專案對應查詢權限資料
        /// </summary>
        /// <param name="id">專案流水號</param>
        /// <param name="entity">file_export_hkViewModel資料模型</param>
        /// <remarks>
        /// PUT api/FileExportHK?id={id}
        /// </remarks>
        /// <returns>SingleModelResponse<file_export_hkViewModel></returns>
        public async Task<SingleModelResponse<file_export_hkViewModel>> UpdateAsync(long id, file_export_hkViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the permission check, so rejected
            // requests are also recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportHKRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_hkViewModel> response = new SingleModelResponse<file_export_hkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The id from the URL overwrites any exec_file_seq in the body, so the update always
            // targets the record named in the request.
            entity.exec_file_seq = id;
            try
            {
                // Writes need CanEditBatch, which is a separate permission from the CanBatch check
                // on reads.
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // found stays true for non-owners, so their update goes ahead without an existence
                // check. Owners must first find the row with their own creator value.
                bool found = true;
                if (Auth.IsOwner())
                {
                    var filter = PredicateBuilder.New<file_export_hkViewModel>(true);
                    filter = filter.And(p => p.exec_file_seq == id);
                    filter = filter.And(p => p.creator == loginUserName);
                    found = await myRepository.SingleOrDefaultAsync(filter) != null;
                }
                if (found)
                {
                    await myRepository.UpdateAsync(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // The error is set on the repository so that the shared branch below turns it
                    // into the error response and closes the repository.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as it was submitted, with the id applied,
                    // not a copy read back from the database.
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
        // PATCH api/FileExportHK?id={id}
        /// <summary>
        /// 更新專案對應查詢權限資料
        /// </summary>
        /// <param name="id">專案流水號</param>
        /// <param name="entity">file_export_hkViewModel資料模型</param>
        /// <remarks>
        /// PATCH api/FileExportHK?id={id}
        /// </remarks>
        /// <returns>SingleModelResponse<file_export_hkViewModel></returns>
        public async Task<SingleModelResponse<file_export_hkViewModel>> PatchAsync(long id, Delta<file_export_hkViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta wrapper is what gets serialized here, not a plain view model.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportHKRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_hkViewModel> response = new SingleModelResponse<file_export_hkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<file_export_hkViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            // The same owner restriction is used both to load the row before patching and to read
            // it back afterwards.
            if (Auth.IsOwner()) { filter = filter.And(p => p.creator == loginUserName); }

            file_export_hkViewModel current = null;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The stored row is loaded first because Delta can only apply its changed
                // properties onto an existing object.
                current = await myRepository.SingleOrDefaultAsync(filter);
                if (current != null)
                {
                    // Only the properties present in the request are copied onto current; every
                    // other column keeps its stored value.
                    entity.Patch(current);
                    await myRepository.UpdateAsync(current);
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
                    // The row is read again after saving, so the response shows what is stored
                    // rather than the submitted delta.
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

        [HttpPost]
        // POST api/FileExportHK
        /// <summary>
        /// 新增專案對應查詢權限資料
        /// </summary>
        /// <param name="entity">file_export_hkViewModel資料模型</param>
        /// <remarks>
        /// POST api/FileExportHK
        /// </remarks>
        /// <returns>SingleModelResponse<file_export_hkViewModel></returns>
        public async Task<SingleModelResponse<file_export_hkViewModel>> InsertAsync(file_export_hkViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportHKRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_export_hkViewModel> response = new SingleModelResponse<file_export_hkViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A body that did not bind arrives as null and is reported as an error instead of
                // being inserted.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses exec_file_seq as it stands after InsertAsync returns.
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
                    // The response returns the same entity object that was passed to InsertAsync.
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
                // Unlike the other actions, the failure message carries no id, since one may not
                // exist for a failed insert.
                response.Message = string.Format("新增失敗");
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
