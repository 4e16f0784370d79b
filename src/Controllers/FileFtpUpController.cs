/*
 * Exposes Web API actions that list, fetch, replace, partially update and insert
 * file_ftp_upViewModel records through FileFtpUpRepository. Each action reads the login name,
 * builds a new repository over the single database context created in the constructor, and fills a
 * response envelope tagged with the controller and action names. Reads require Auth.CanBatch and
 * writes require Auth.CanEditBatch; when Auth.IsOwner is true, record lookups are narrowed to rows
 * whose creator is the current user. Repository failures surface through its DidError,
 * ErrorMessage and Message properties and are copied into the response. Successful calls are
 * logged at Warn level, after which the repository is closed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.Http.OData;
using System.Linq.Expressions;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPUTIL;
using LandeTo.Responses;
using LinqKit;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach these actions; the batch-specific permissions are checked
    /// separately inside each action through Auth.
    /// </summary>
    [Authorize]
    public class FileFtpUpController : FileController
    {
        /// <summary>
        /// Reassigned at the start of every action to a repository bound to that action's name and
        /// the current user, so it must be created before any early-return path calls Close.
        /// </summary>
        private FileFtpUpRepository myRepository;
        /// <summary>
        /// Built once per controller instance and handed to every repository this controller
        /// creates, so all actions on one instance share the same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled at the start of each action and read by the owner-filter lambdas, so it must be
        /// set before any predicate that uses it is built.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to the repository together with the action name; the separate Controller field
        /// below tags the response envelope and each log entry.
        /// </summary>
        private string repository_name = "FileFtpUp";

        private string Controller = "FileFtpUp";

        public FileFtpUpController()
            : base()
        {
            sbpDbContext = new CommSBPEntities();

        }
        /// <summary>
        /// Returns one page of records matching optional group and keyword filters, plus the total
        /// match count and a summary message; order_type is passed straight to the repository's
        /// QueryAsync.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_ftp_upViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = false)
        {

            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();

            myRepository = new FileFtpUpRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_ftp_upViewModel> response = new ListModelResponse<file_ftp_upViewModel>();

            response.Controller = Controller;
            response.Action = action;

            try
            {

                // Without batch permission the action returns an error envelope before any query
                // runs, logging it and closing the repository first.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // Paging values are echoed back unchanged; the repository receives the same
                // pageSize and pageNumber for the actual paging.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // filter collects AND conditions and f2 collects the OR group for the keyword;
                // each starts from a true default, so with no inputs the query is unfiltered.
                var filter = PredicateBuilder.New<file_ftp_upViewModel>(true);

                var f2 = PredicateBuilder.New<file_ftp_upViewModel>(true);

               
                // Owners see only the rows they created.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }
                                                     
                if (!string.IsNullOrEmpty(exec_group))
                {   
                    // Substring match, so the input "AB" also matches a group named "XAB1".
                    filter = filter.And(p =>p.exec_group.Contains(exec_group));
                }
                if (!string.IsNullOrEmpty(keyword))
                {
                    // If the keyword is not a number, TryParse fails and leaves exec_file_seq at
                    // 0. For example, "abc" compares the sequence to 0, while "123" matches
                    // sequence 123 or any text field that contains "123".
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);
                    // With LinqKit's starter, the first Or becomes the whole expression, so the
                    // true default does not absorb the OR conditions that follow.
                    f2 = f2.Or(p => p.exec_file_seq == exec_file_seq);
                    f2 = f2.Or(p => p.file_keyword.Contains(keyword));
                    f2 = f2.Or(p => p.note.Contains(keyword));
                    f2 = f2.Or(p => p.exec_group.Contains(keyword));
                    // The OR group is ANDed into the main filter. For an owner with keyword "x",
                    // this gives creator == user AND (seq == 0 OR file_keyword, note or exec_group
                    // contains "x").
                    filter = filter.And(f2);

                }
              

                // The filtered predicate is passed to the repository, which applies paging and
                // ordering; afterward, its DidError flag must be checked before the result is
                // trusted.
                response.Model = await myRepository.QueryAsync(pageSize,pageNumber, filter, order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count of all matches; PageRows counts only the
                // items in the returned page.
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
                // This handler only fills the error envelope; it does not log or call Close, so
                // the final block below is skipped as well.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }

            // Runs only on success, so the error branches above, which already logged and closed,
            // are not repeated here.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }

        /// <summary>
        /// Fetches a single record by exec_file_seq. For an owner, a record created by someone else
        /// is treated the same as a missing one.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_ftp_upViewModel>> GetAsync( long id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();

            myRepository = new FileFtpUpRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse< file_ftp_upViewModel> response = new SingleModelResponse<file_ftp_upViewModel>();

            response.Controller = Controller;
            response.Action = action;

           
            // The key filter is built before the permission check; the owner condition is added to
            // it only after that check passes.
            var filter = PredicateBuilder.New<file_ftp_upViewModel>(true);

            filter = filter.And(p => p.exec_file_seq == id);

       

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

                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // Model may come back empty when nothing matches; that case is not an error, and
                // only the message below changes.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }


                response.DidError = false;
                
                response.ErrorMessage = "";


                // The success-or-no-data message is chosen from the repository's row count, not by
                // testing Model for null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message =  string.Format("查詢{0}成功", id);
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


        /// <summary>
        /// Replaces a whole record with the request body, keyed by the route id; owners may only
        /// replace records they created.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_ftp_upViewModel>> UpdateAsync( long id, file_ftp_upViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();

            // The incoming body is logged before the permission check, so rejected requests are
            // still recorded.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));

            myRepository = new FileFtpUpRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_ftp_upViewModel> response = new SingleModelResponse<file_ftp_upViewModel>();


            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites any sequence number sent in the body, so the update always
            // targets the record named in the URL.
            entity.exec_file_seq = id;


            try
            {

                if ( !Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // Starts as true, so non-owners skip the existence lookup and go straight to the
                // update.
                bool found = true;

                if (Auth.IsOwner())
                {
                    var filter = PredicateBuilder.New<file_ftp_upViewModel>(true);
                    filter = filter.And(p => p.exec_file_seq == id);
                    filter = filter.And(p => p.creator == loginUserName);
                    found = await myRepository.SingleOrDefaultAsync(filter) != null;
                }

                if (found)
                {
                    // The update is staged first and then persisted by SaveAsync, which receives a
                    // description string built from the id.
                    await myRepository.UpdateAsync(entity);

                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // The repository's own error flag is set, so the shared branch below reports
                    // this case like any other repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the submitted body with the route id applied, not a
                    // copy re-read from the database.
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
                response.ErrorMessage = util.GetException(ex);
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


        /// <summary>
        /// Applies only the properties present in the request body to an existing record, then
        /// returns the stored record re-read through the same filter.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_ftp_upViewModel>> PatchAsync( long id, Delta<file_ftp_upViewModel> entity)
        {

            string action = "PatchAsync";

            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));

            myRepository = new FileFtpUpRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_ftp_upViewModel> response = new SingleModelResponse<file_ftp_upViewModel>();

            response.Controller = Controller;
            response.Action = action;

            // The filter is reused for both the initial lookup and the final reload, so any owner
            // condition applies to both.
            var filter = PredicateBuilder.New<file_ftp_upViewModel>(true);

            filter = filter.And(p => p.exec_file_seq == id);

            file_ftp_upViewModel model = null;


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


                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // Unlike UpdateAsync, the record is looked up for every caller, so a missing id is
                // an error for non-owners too.
                model = await myRepository.SingleOrDefaultAsync(filter);

                if (model != null)
                {
                    // Delta copies only the properties the client set onto the loaded model; all
                    // other fields keep their stored values.
                    entity.Patch(model);

                    await myRepository.UpdateAsync(model);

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

                    // The record is re-read after saving, so the response reflects what the
                    // database now holds.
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
                response.ErrorMessage = util.GetException(ex);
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


        /// <summary>
        /// Adds a new record from the request body. No owner restriction applies here; only
        /// CanEditBatch is checked.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_ftp_upViewModel>> InsertAsync( file_ftp_upViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));

            myRepository = new FileFtpUpRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_ftp_upViewModel> response = new SingleModelResponse<file_ftp_upViewModel>();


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

                // A missing or unreadable body arrives as null and is reported as a repository
                // error instead of throwing.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message is formatted after InsertAsync, so it carries whatever
                    // exec_file_seq the entity holds at that point.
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
                    // Returns the same entity object that was passed to the repository.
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
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // As in the other actions, the Warn log and Close run here only when no branch above
            // has already logged an error.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


    }
}
