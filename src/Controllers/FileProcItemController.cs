/*
 * Exposes FileProcItem rows over Web API through eight actions: a filtered, paged list; a
 * single-row fetch by the exec_file_seq and text1 pair; full update; partial patch; insert;
 * delete; and two GET actions that return the insert or update SQL text the repository produces
 * for a row. Every action follows the same path. It reads the login name, builds a fresh
 * FileProcItemRepository over the one CommSBPEntities context made in the constructor, and stamps
 * Controller and Action on the response. It then checks a permission, calls the repository, and
 * copies the repository's DidError, ErrorMessage and Message into the response. Read actions
 * require Auth.CanBatch and write actions require Auth.CanEditBatch. Every handled outcome ends
 * with an NLog entry of the serialized response followed by a Close call on that repository.
 */
using Newtonsoft.Json;  //載入Newtonsoft.Json 套件 namespage

using System;
using System.Text; //文字編碼
using System.Net; //Web存取Class
using System.Threading.Tasks;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.Description;
using System.Web.SessionState;

using NLog;

using SBPUTIL;

using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;

using LandeTo.Responses;

namespace LandeTo.Controllers
{
    /// <summary>
    /// FileProcItem CRUD 控制器
    /// </summary>
    [System.Web.Http.Authorize]
    public class FileProcItemController : BaseApiController
    {
        /// <summary>
        /// Replaced by a new repository at the start of every action. The field only carries it
        /// between the steps of that one call, so the error and success branches close the instance
        /// the current action created.
        /// </summary>
        private FileProcItemRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this controller
        /// builds, so all repositories made by one instance share this context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the top of each action, before the repository is
        /// built, because the repository receives it through its constructor.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed only to the repository constructor, together with the action name; it holds the
        /// same text as Controller below.
        /// </summary>
        private string repository_name = "FileProcItem";
        /// <summary>
        /// Copied into response.Controller and passed as the controller name to every WriteNLog
        /// call.
        /// </summary>
        private string Controller = "FileProcItem";

        /// <summary>
        /// 建構子
        /// </summary>
        public FileProcItemController()
        {
            // Repositories are not created here because each one needs the login name and the
            // action name, which are known only once an action runs.
            sbpDbContext = new CommSBPEntities();

        }

        /// <summary>
        /// 取得FileProcItem-資料查詢
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="text1"></param>
        /// <param name="text2"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <returns>ListModelResponse <file_proc_itemViewModel></returns>
        // GET api/FileProcItem?exec_file_seq=-1&text1=0&pageSize=&pageNumber=
        [System.Web.Http.HttpGet]
        public async Task<ListModelResponse<file_proc_itemViewModel>> GetListsAsync(Int64? exec_file_seq = null, string text1 = "", string text2 = "", int pageSize = 0, int pageNumber = 0)
        {

            // The action name goes to the repository constructor, the response and every log
            // entry, so all records of this call carry the same tag.
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileProcItemRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<file_proc_itemViewModel> response = new ListModelResponse<file_proc_itemViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                // A denied caller gets DidError with no Model. The method logs, closes the
                // repository and returns here, so the success block at the end never runs for it.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Page size and page number are echoed back unchanged. The defaults of 0 go
                // straight to QueryAsync, and how 0 is handled is left to the repository.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting from an always-true predicate lets each optional filter be ANDed on
                // independently, and with no filters the query matches every row. For
                // exec_file_seq=5 and text1=ab the result is exec_file_seq == 5 &&
                // text1.Contains("ab").
                var predExpr = LinqKit.PredicateBuilder.New<file_proc_itemViewModel>(true);

                // A null exec_file_seq, the default, adds no sequence condition at all; it does
                // not mean matching rows whose sequence is null.
                if (exec_file_seq != null)
                {
                    predExpr = predExpr.And(p => p.exec_file_seq == exec_file_seq);
                }

                // An empty or missing text1 adds no condition. Otherwise this is a substring
                // match, whereas the single-row actions compare text1 by equality.
                if (!string.IsNullOrEmpty(text1))
                {
                    predExpr = predExpr.And(p => p.text1.Contains(text1));
                }

                if (!string.IsNullOrEmpty(text2))
                {
                    predExpr = predExpr.And(p => p.text2.Contains(text2));
                }


                // The combined predicate, page size and page number go to the repository. Failures
                // it reports come back through its DidError flag, which is checked before any
                // count is read.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predExpr);


                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // TotalRows is whatever GetTotalRows reports after the query, while PageRows
                // counts only the rows in this page. With 12 matches and 10 rows returned, the
                // message reads Total of records: 12,current of records:10.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A zero total is not an error: DidError stays false and only the message changes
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
                // util.GetException turns the exception into the error text. The response is still
                // returned normally, so callers see the failure only through DidError.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //將錯誤訊息寫到LOG                
            if (!response.DidError)   //若是成功時才寫，避免因為前面錯誤，此動作也會發生錯誤
            {
                // Successful responses are logged at Warn level with the whole serialized
                // response, including the returned page of rows.
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 取得FileProcItem-
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="text1"></param>
        /// <returns>SingleModelResponse<file_proc_itemViewModel></returns>
        // GET: api/FileProcItem/GetAsync?exec_file_seq=rowid&text1=""
        [System.Web.Http.HttpGet]
        public async Task<SingleModelResponse<file_proc_itemViewModel>> GetAsync(Int64 exec_file_seq, string text1)
        {

            var action = "GetAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileProcItemRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_proc_itemViewModel> response = new SingleModelResponse<file_proc_itemViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            // The filter is built before the try block and pins both key parts by equality, so
            // only an exact exec_file_seq and text1 pair matches.
            var predExpr = LinqKit.PredicateBuilder.New<file_proc_itemViewModel>(true);
            predExpr = predExpr.And(p => p.exec_file_seq == exec_file_seq);
            predExpr = predExpr.And(p => p.text1 == text1);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null Model is not treated as an error here. Only the repository's DidError
                // flag sends the call down the error branch.
                response.Model = await myRepository.SingleOrDefaultAsync(predExpr);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The success fields are set explicitly so the response never carries leftover
                // error values into the Warn log.
                response.DidError = false;
                response.ErrorMessage = "";

                // Whether the message reports found or no data is decided by GetTotalRows, not by
                // testing Model for null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }


            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            //將錯誤訊息寫到LOG                
            if (!response.DidError)   //若是成功時才寫，避免因為前面錯誤，此動作也會發生錯誤
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 更新FileProcItem
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="text1"></param>
        /// <param name="entity"></param>
        /// <returns>SingleModelResponse<file_proc_itemViewModel></returns>
        [System.Web.Http.HttpPut]
        public async Task<SingleModelResponse<file_proc_itemViewModel>> UpdateAsync(Int64 exec_file_seq, string text1, file_proc_itemViewModel entity)
        {

            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();

            // The incoming body is logged at Info level before the permission check, so denied
            // requests are recorded as well.
            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileProcItemRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_proc_itemViewModel> response = new SingleModelResponse<file_proc_itemViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            // The key values from the URL overwrite any keys in the body, so the route, not the
            // payload, decides which row Update targets.
            entity.exec_file_seq = exec_file_seq;
            entity.text1 = text1;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Nothing is saved until SaveAsync runs. For exec_file_seq 5 and text1 ab its
                // argument is 更新5-ab.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}-{1}", exec_file_seq, text1));

                // On success, Model is the entity as received with the route keys applied, not a
                // fresh read of the row. ErrorMessage is copied from the repository even on this
                // branch.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // This failure message names both keys, unlike the generic failure texts of the
                // other actions.
                response.Message = string.Format("更新{0}-{1}失敗", exec_file_seq, text1);

                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //將錯誤訊息寫到LOG                
            if (!response.DidError)   //若是成功時才寫，避免因為前面錯誤，此動作也會發生錯誤
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 修改FileProcItem
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="text1"></param>
        /// <param name="entity"></param>
        /// <returns>SingleModelResponse<file_proc_itemViewModel></returns>
        [System.Web.Http.HttpPatch]
        public async Task<SingleModelResponse<file_proc_itemViewModel>> PatchAsync(Int64 exec_file_seq, string text1, Delta<file_proc_itemViewModel> entity)
        {

            var action = "PatchAsync";
            loginUserName = GetLoginUserName();

            // The Delta is logged before any check, just as the full body is in UpdateAsync.
            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileProcItemRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_proc_itemViewModel> response = new SingleModelResponse<file_proc_itemViewModel>();

            response.Controller = this.Controller;
            response.Action = action;


            // The same exact-key filter is used twice: once to load the row before patching and
            // once to reread it after saving.
            var filter = LinqKit.PredicateBuilder.New<file_proc_itemViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.text1 == text1);


            // Declared outside the try block; it stays null when no row matches the filter.
            file_proc_itemViewModel dbEntity = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The current row is read first because a Delta carries only the properties the
                // client sent, and those are applied onto this complete row.
                dbEntity = await myRepository.SingleOrDefaultAsync(filter);

                if (dbEntity != null)
                {
                    // Patch copies only the changed properties into dbEntity and leaves the other
                    // columns as loaded. The merged row is then passed to Update and saved.
                    entity.Patch(dbEntity);
                    myRepository.Update(dbEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}", exec_file_seq, text1));
                }
                else
                {
                    // A missing row is recorded as a repository error so it follows the same error
                    // branch, and produces the same log entry, as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;

                    // On success the row is read again with the same filter, so the response holds
                    // what the repository returns after the save rather than the Delta.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }


            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");

                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //將錯誤訊息寫到LOG                
            if (!response.DidError)   //若是成功時才寫，避免因為前面錯誤，此動作也會發生錯誤
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 新增FileProcItem
        /// </summary>
        /// <param name="entity"></param>
        /// <returns>SingleModelResponse<file_proc_itemViewModel></returns>
        [System.Web.Http.HttpPost]
        public async Task<SingleModelResponse<file_proc_itemViewModel>> InsertAsync(file_proc_itemViewModel entity)
        {

            var action = "InsertAsync";
            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileProcItemRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_proc_itemViewModel> response = new SingleModelResponse<file_proc_itemViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            try
            {
                // Inserting needs the edit permission, the same one required by update, patch and
                // delete.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // A null body is recorded as a repository error rather than being passed to the
                // repository.
                if (entity != null)
                {
                    // Insert and save are two awaited calls. The save text names only
                    // exec_file_seq, for example 新增5 for sequence 5.
                    await myRepository.InsertAsync(entity);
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
                    // Model echoes the same entity object that was handed to the repository.
                    response.Model = entity;

                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");

                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //將錯誤訊息寫到LOG                
            if (!response.DidError)   //若是成功時才寫，避免因為前面錯誤，此動作也會發生錯誤
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 刪除FileProcItem
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="text1"></param>
        /// <returns>SingleModelResponse<file_proc_itemViewModel></returns>
        // DELETE: api/FileProcItem/DeleteAsync?exec_file_seq=rowid&text1=
        [System.Web.Http.HttpDelete]
        public async Task<SingleModelResponse<file_proc_itemViewModel>> DeleteAsync(Int64 exec_file_seq, string text1)
        {

            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileProcItemRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_proc_itemViewModel> response = new SingleModelResponse<file_proc_itemViewModel>();

            response.Controller = this.Controller;
            response.Action = action;

            // Both key parts must match exactly, so a delete never removes rows that share only
            // exec_file_seq.
            var filter = LinqKit.PredicateBuilder.New<file_proc_itemViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.text1 == text1);


            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is fetched first because DeleteAsync takes an entity, not key values.
                var entity = await myRepository.SingleOrDefaultAsync(filter);

                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}", exec_file_seq, text1));
                }
                else
                {
                    // Deleting a row that does not exist counts as success. DidError stays false,
                    // Message becomes 查無資料 and Model is null, so repeating a delete does not fail.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success, Model holds the entity as it was read before the delete.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

            }
            catch (Exception ex)
            {

                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");

                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //將錯誤訊息寫到LOG                
            if (!response.DidError)   //若是成功時才寫，避免因為前面錯誤，此動作也會發生錯誤
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }

        /// <summary>
        /// 合成新增語法
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="text1"></param>
        /// <returns></returns>
        //GET api/FileProcItem/get_insert_sql?exec_file_seq=&text1=
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/FileProcItem/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(Int64 exec_file_seq, string text1)
        {

            var action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            // Unlike the CRUD actions, this method has no try/catch. An exception from the
            // permission check or from the repository call leaves the method without a DidError
            // response, a log entry or a Close.
            myRepository = new FileProcItemRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();

            response.Controller = this.Controller;
            response.Action = action;


            // Producing SQL text needs only the read permission, CanBatch, not CanEditBatch.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            // The string from Get_insert_sqlAsync is returned as Model. This method does not run
            // it.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, text1);


            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }
            else
            {
                // On success ErrorMessage is cleared while Message is taken from the repository,
                // so the repository decides the success text.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            //將錯誤訊息寫到LOG                
            if (!response.DidError)   //若是成功時才寫，避免因為前面錯誤，此動作也會發生錯誤
            {
                // This is the only Close on the success path; the error branch above has already
                // closed the repository and skips this block.
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 合成修改語法
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="text1"></param>
        /// <returns></returns>
        //GET api/FileProcItem/get_update_sql?exec_file_seq=&text1=
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/FileProcItem/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(Int64 exec_file_seq, string text1)
        {

            var action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            // The flow matches getInsertSQLAsync step for step, except that Get_update_sqlAsync is
            // called, and it also has no try/catch.
            myRepository = new FileProcItemRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();

            response.Controller = this.Controller;
            response.Action = action;

            // Again only CanBatch is checked, because the action returns text and changes no rows.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            // The returned string becomes Model before DidError is checked, so on a repository
            // error Model keeps whatever the call returned.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, text1);


            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }
            else
            {
                // ErrorMessage is cleared and Message is copied, matching the insert-SQL action,
                // so callers can treat the two responses alike.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            //將錯誤訊息寫到LOG                
            if (!response.DidError)   //若是成功時才寫，避免因為前面錯誤，此動作也會發生錯誤
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                // This closes the repository only when the call succeeded. Failed calls were
                // already closed inside the error branch.
                myRepository.Close();
            }

            return response;
        }





    }
}
