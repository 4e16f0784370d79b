/*
 * Exposes Web API endpoints to list, fetch, fully update, partially update and insert file_zip_src
 * records, and reports every outcome through a ListModelResponse or SingleModelResponse envelope
 * whose DidError, ErrorMessage and Message fields carry the result. Each action follows the same
 * sequence: read the login user name, build a new FileZipSrcRepository over the controller's
 * shared CommSBPEntities context, check a permission through Auth, run the query or write, copy
 * the repository's error and message fields into the response, log, and close the repository.
 * Reads require Auth.CanBatch and writes require Auth.CanEditBatch. Failures are logged at Error
 * level with the serialized response and successes at Warn level, and the three write actions
 * first log their incoming body at Info level.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData;
using LinqKit;
using Newtonsoft.Json;
using System.Web;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach these actions; the Auth checks inside each action add a
    /// batch permission on top of that.
    /// </summary>
    [Authorize]
    public class FileZipSrcController : FileController
    {
        /// <summary>
        /// A new repository replaces this at the start of each action, so it holds only the
        /// instance for the running request; the actions close it before returning.
        /// </summary>
        FileZipSrcRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository the actions build, so all
        /// repositories of one controller instance share this context.
        /// </summary>
        CommSBPEntities drarovioDbContext;

        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the
        /// repository.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to the repository constructor as its name, while Controller below is the name
        /// written into every response and log entry.
        /// </summary>
        string repository_name = "FileZipSrc";
        string Controller = "FileZipSrc";

        public FileZipSrcController() : base()
        {
            // Only the context is created here, because the repository also needs the login user
            // and the action name, which are known only inside an action.
            drarovioDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// Returns one page of records filtered by an optional exact exec_group and an optional
        /// keyword; pageSize, pageNumber and order_type are passed unchanged to QueryAsync, and an
        /// empty exec_group or keyword adds no condition.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_zip_srcViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = false)
        {
            #region 客製變數
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileZipSrcRepository(drarovioDbContext, loginUserName, repository_name, action);
            #endregion 客製變數

            ListModelResponse<file_zip_srcViewModel> response = new ListModelResponse<file_zip_srcViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // This permission check sits outside the try block, so it returns before any query
            // runs and closes the repository itself.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            try
            {
                #region 客製內容
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both builders start from LinqKit's default of true, which applies only while no
                // condition has been added: with no exec_group and no keyword the filter matches
                // every row, and the first Or on keyfilter replaces the default instead of being
                // ORed with true, so the keyword conditions really narrow the result.
                var filter = PredicateBuilder.New<file_zip_srcViewModel>(true);
                var keyfilter = PredicateBuilder.New<file_zip_srcViewModel>(true);
                if (!string.IsNullOrEmpty(exec_group))
                {
                    filter = filter.And(p => p.exec_group == exec_group);
                }
                if (!string.IsNullOrEmpty(keyword))
                {
                    // TryParse leaves exec_file_seq at 0 when the keyword is not a number, so
                    // keyword "abc" matches rows whose sequence is 0 or whose file_keyword, note
                    // or exec_group contains "abc", while keyword "42" matches sequence 42 or any
                    // of those fields containing "42".
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);
                    keyfilter = keyfilter.Or(p => p.exec_file_seq == exec_file_seq);
                    keyfilter = keyfilter.Or(p => p.file_keyword.Contains(keyword));
                    keyfilter = keyfilter.Or(p => p.note.Contains(keyword));
                    keyfilter = keyfilter.Or(p => p.exec_group.Contains(keyword));
                    // The OR group is ANDed onto the exec_group condition, so exec_group A with
                    // keyword x returns only rows of group A that match x in one of the four ways.
                    filter = filter.And(keyfilter);
                }
                // Paging and ordering happen in the repository; the controller supplies only the
                // combined predicate.
                response.Model = await myRepository.QueryAsync(pageSize,pageNumber,filter, order_type);
                #endregion 客製內容
                // Repository failures are read from DidError, so this check is needed after the
                // query, and the repository's own messages are passed through unchanged.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository and PageRows from counting the rows actually
                // returned, so the message can show both, for example 53 in total with 20 on this
                // page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The no-data message is chosen from the repository total, not from the page
                // count.
                if(myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception exp)
            {
                // Setting DidError here makes the trailing success block skip, so the repository
                // is closed only once on this path.
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                #region log
                // Successful calls are logged at Warn level with the whole serialized response,
                // including the returned rows.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                #endregion log
            }
            return response;
        }

        /// <summary>
        /// Looks up one record by exec_file_seq; an unknown id is not treated as an error, so the
        /// response keeps DidError false with a no-data message and whatever SingleOrDefaultAsync
        /// returned as the model.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_zip_srcViewModel>> GetAsync(long id)
        {
            #region 客製變數
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileZipSrcRepository(drarovioDbContext, loginUserName, repository_name, action);
            #endregion 客製變數

            SingleModelResponse<file_zip_srcViewModel> response = new SingleModelResponse<file_zip_srcViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #region 查詢資料

            var filter = PredicateBuilder.New<file_zip_srcViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            #endregion 查詢資料
            try
            {
                // Unlike GetListsAsync, the permission check here is inside the try block and runs
                // after the filter is built.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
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
                // The found or no-data message depends on the repository's total row count after
                // SingleOrDefaultAsync, not on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }
                #region 客製內容

                #endregion 客製內容
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = string.Format("查詢{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                #region log
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                #endregion log
            }
            return response;
        }

        /// <summary>
        /// Overwrites the record named by id with the posted entity, then saves it and returns the
        /// posted data.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_zip_srcViewModel>> UpdateAsync(long id, [FromBody] file_zip_srcViewModel entity)
        {
            #region 客製變數
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The request body is logged before the repository is created or permission is
            // checked, so even refused updates leave an Info entry.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileZipSrcRepository(drarovioDbContext, loginUserName, repository_name, action);
            #endregion 客製變數

            SingleModelResponse<file_zip_srcViewModel> response = new SingleModelResponse<file_zip_srcViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any exec_file_seq in the body, so the record updated is the
            // one named in the URL.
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
                //呼叫repository中相對應的方法
                await myRepository.UpdateAsync(entity);
                // SaveAsync receives a description naming the id, and its outcome is read back
                // from DidError below.
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the submitted entity carrying the route id, not a fresh read from
                    // the database as in PatchAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #region 客製內容

                #endregion 客製內容
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                #region log
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                #endregion log
            }
            return response;
        }

        /// <summary>
        /// Applies a partial update: Delta holds only the properties present in the request body,
        /// and Patch copies just those onto the stored record before it is saved.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_zip_srcViewModel>> PatchAsync(long id, [FromBody]Delta<file_zip_srcViewModel> entity)
        {
            #region 客製變數
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileZipSrcRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_zip_srcViewModel> response = new SingleModelResponse<file_zip_srcViewModel>();
            response.Controller = Controller;
            response.Action = action;

            #region 查詢資料
            file_zip_srcViewModel file_zip_src = null;
            var filter = PredicateBuilder.New<file_zip_srcViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            #endregion 查詢資料
            #endregion 客製變數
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
                // The current record is loaded first so that properties absent from the request
                // keep their stored values.
                file_zip_src = await myRepository.SingleOrDefaultAsync(filter);
                //如果有找到資料就更新
                if (file_zip_src != null)
                {
                    entity.Patch(file_zip_src);
                    
                    //呼叫repository中相對應的方法
                    await myRepository.UpdateAsync(file_zip_src);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    //沒找到資料
                    myRepository.DidError = true;
                    // A missing record is reported by setting the repository's own error fields,
                    // so the shared DidError check below handles it the same way as a failed save.
                    myRepository.ErrorMessage = "查無資料異常";
                }
                #region 客製內容

                #endregion 客製內容
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again after saving, so the response shows the stored
                    // state, including fields the request did not set.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                #region log
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                #endregion log
            }
            return response;
        }
        /// <summary>
        /// Creates a record from the posted entity; a null body produces an error response through
        /// the repository's error fields.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_zip_srcViewModel>> InsertAsync([FromBody] file_zip_srcViewModel entity)
        {
            #region 客製變數
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileZipSrcRepository(drarovioDbContext, loginUserName, repository_name, action);
            #endregion 客製變數

            SingleModelResponse<file_zip_srcViewModel> response = new SingleModelResponse<file_zip_srcViewModel>();
            response.Controller = Controller;
            response.Action = action;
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
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save description uses the value of entity.exec_file_seq as it stands
                    // after InsertAsync has run.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage="查無資料來源資料";
                }
                #region 客製內容

                #endregion 客製內容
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
                    return response;
                }
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                // Unlike the other actions, this failure message names no id.
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                #region log
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                #endregion log
            }
            return response;
        }
    }
}
