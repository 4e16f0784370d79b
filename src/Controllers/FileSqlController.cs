/*
 * Serves Web API endpoints that list, read, replace, partially update and insert file_sql records,
 * with each action checking an Auth permission before it touches data. Each action follows the
 * same sequence: read the login user name, build a FileSqlRepository over the shared
 * CommSBPEntities context, fill a response tagged with the controller and action names, and close
 * the repository before returning. Queries are LinqKit predicates; when Auth.IsOwner() is true, a
 * creator-equals-login-user condition is added so reads and writes are confined to rows the caller
 * created. Failures come from the repository's DidError flag or from caught exceptions, are copied
 * into the response and logged at Error level, while successful responses are logged at Warn
 * level.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller; the finer batch permissions are checked
    /// inside each action through Auth.
    /// </summary>
    [Authorize]
    public class FileSqlController : FileController
    {
        /// <summary>
        /// Rebuilt at the start of every action with that action's name, so it always refers to the
        /// repository for the action currently running.
        /// </summary>
        private FileSqlRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository the actions build, so
        /// they all work against this one context instance.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Assigned from GetLoginUserName() at the start of each action; the owner-filter lambdas
        /// read this field, so it has to be set before those predicates are evaluated.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor; the Controller field below holds the same text but
        /// is used for responses and log entries.
        /// </summary>
        private string repository_name = "FileSql";
        private string Controller = "FileSql";

        public FileSqlController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        [HttpGet]
        public async Task<ListModelResponse<file_sqlViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // Built before the try block so that the catch handler can still call Close on it.
            myRepository = new FileSqlRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_sqlViewModel> response = new ListModelResponse<file_sqlViewModel>()
            {
                Controller = Controller,
                Action = action
            };
            try
            {

                //檢查login user是否有權限
                if (!Auth.CanBatch())
                {
                    // A denied caller gets an error response before any query runs; the repository
                    // is closed here because the success block at the end is skipped once DidError
                    // is set.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Paging inputs are echoed back unchanged so the caller can tell which page the
                // counts below describe.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both starters begin unstarted with a default of true: if no And is applied, the
                // filter matches every row, and the first Or on predicateSearch replaces that
                // default instead of being combined with true.
                ExpressionStarter<file_sqlViewModel> predicateFilter = PredicateBuilder.New<file_sqlViewModel>(true);

                ExpressionStarter<file_sqlViewModel> predicateSearch = PredicateBuilder.New<file_sqlViewModel>(true);

                // Owner-level users only see the records they created.
                if (Auth.IsOwner())
                {
                    predicateFilter = predicateFilter.And(p => p.creator == loginUserName);
                }

                if (!string.IsNullOrEmpty(exec_group))
                {
                    predicateFilter = predicateFilter.And(p => p.exec_group == exec_group);
                }

                //程式查詢
                if (!string.IsNullOrEmpty(keyword))
                {
                    // TryParse leaves the value at 0 when keyword is not a whole number, so
                    // keyword "abc" makes the first clause test exec_file_seq == 0, while keyword
                    // "42" tests exec_file_seq == 42 alongside the three text matches.
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);

                    predicateSearch = predicateSearch.Or(p => p.exec_file_seq == exec_file_seq);
                    predicateSearch = predicateSearch.Or(p => p.file_keyword.Contains(keyword));
                    predicateSearch = predicateSearch.Or(p => p.note.Contains(keyword));
                    predicateSearch = predicateSearch.Or(p => p.exec_group.Contains(keyword));
                    // The OR group is ANDed onto the filter, so keyword "42" with exec_group "A"
                    // keeps only group A rows whose seq is 42 or whose file_keyword, note or
                    // exec_group contains "42".
                    predicateFilter = predicateFilter.And(predicateSearch);
                }

                // The repository also signals failure through its DidError flag, so that flag is
                // checked right after the await.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicateFilter, order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is read from the repository, while PageRows is the number of items
                // actually returned in Model.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                //此次查詢集的筆數
                if (myRepository.GetTotalRows() > 0)
                {
                    // When anything matched, the message reports both counts; otherwise a no-data
                    // message is used.
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // Exceptions become an error response instead of propagating, and the repository
                // is closed here because the trailing success block is skipped.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only a successful run reaches this close; each error branch above has already closed
            // the repository, either returning at once or leaving DidError set.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        [HttpGet]
        public async Task<SingleModelResponse<file_sqlViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileSqlRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_sqlViewModel>()
            {
                Controller = Controller,
                Action = action
            };

            //共用filter
            ExpressionStarter<file_sqlViewModel> predicateFilter = PredicateBuilder.New<file_sqlViewModel>(true);
            // The filter is built before the try block; the id match is always included, and for
            // owner-level users the creator condition means another user's record yields no model.
            predicateFilter = predicateFilter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                predicateFilter = predicateFilter.And(p => p.creator == loginUserName);
            }

            try
            {
                //檢查login user是否有權限
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A missing record is not treated as an error here; the row count checked below
                // only decides which message is returned.
                response.Model = await myRepository.SingleOrDefaultAsync(predicateFilter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Cleared explicitly so that a successful read returns an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";

                //此次查詢集的筆數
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
                // The failure message includes the requested id so the log entry identifies the
                // record.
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
        public async Task<SingleModelResponse<file_sqlViewModel>> UpdateAsync(long id, file_sqlViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before the permission check, so it is recorded
            // even for callers who are later refused.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileSqlRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_sqlViewModel>()
            {
                Controller = Controller,
                Action = action
            };

            //主鍵設定
            entity.exec_file_seq = id;

            // The route id has already overwritten the body's exec_file_seq, so the URL, not the
            // body, decides which record is replaced.
            try
            {
                //檢查login user是否有權限
                if (!Auth.CanEditBatch()) {
                    // Writes require CanEditBatch, not the CanBatch permission that the read
                    // actions check.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // found starts true, so non-owner users go straight to the update without a
                // lookup; only owner-level users first have the record looked up with both the id
                // and the creator condition.
                bool found = true;
                if (Auth.IsOwner())
                {
                    ExpressionStarter<file_sqlViewModel> ownerFilter = PredicateBuilder.New<file_sqlViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_file_seq == id);
                    ownerFilter = ownerFilter.And(p => p.creator == loginUserName);
                    found = await myRepository.SingleOrDefaultAsync(ownerFilter) != null;
                }

                // When the owner lookup finds nothing, no write happens and the failure is stored
                // on the repository, so the shared response branch below reports it like a failed
                // save.
                if (found)
                {
                    await myRepository.UpdateAsync(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                //回應
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the entity as the caller sent it with the route id applied, not a
                    // copy reloaded after saving.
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
        public async Task<SingleModelResponse<file_sqlViewModel>> PatchAsync(long id, Delta<file_sqlViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is serialized for logging before the permission check, the same as in the
            // other write actions.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileSqlRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_sqlViewModel>()
            {
                Controller = Controller,
                Action = action
            };


            //共用filter
            var filter = PredicateBuilder.New<file_sqlViewModel>(true);
            // The same filter serves both the load before patching and the reload after saving, so
            // owner-level users can only patch records they created.
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            file_sqlViewModel updateEntity = null;

            try
            {
                //檢查login user是否有權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The existing record is loaded first because a Delta carries only the changed
                // properties and has to be applied onto a full entity.
                updateEntity = await myRepository.SingleOrDefaultAsync(filter);

                if (updateEntity != null)
                {
                    // Patch copies only the properties set in the request onto the loaded record
                    // and leaves the others as stored; the patched record is then passed to
                    // UpdateAsync and saved.
                    entity.Patch(updateEntity);
                    await myRepository.UpdateAsync(updateEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // No matching record, whether it does not exist or belongs to another user
                    // under the owner filter, is reported through the repository's error fields.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again with the same filter so that the response shows the
                    // stored state after the save.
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
        public async Task<SingleModelResponse<file_sqlViewModel>> InsertAsync(file_sqlViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileSqlRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<file_sqlViewModel>()
            {
                Controller = Controller,
                Action = action
            };
            try
            {
                //檢查login user是否有權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //檢查新增資料
                if (entity != null)
                {
                    // The entity is inserted and saved in two steps; any failure in either is read
                    // back from myRepository.DidError below.
                    await myRepository.InsertAsync(entity);
                    // The save message uses whatever exec_file_seq the entity holds once
                    // InsertAsync has returned.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    // A missing body is turned into a repository error so the response branch
                    // below reports it the same way as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                //回應
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model returns the same entity object that was passed to InsertAsync.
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
                // Unlike the other actions' failure messages, this one carries no id.
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                // A successful insert logs the full response at Warn and then closes the
                // repository, the only close on that path.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
